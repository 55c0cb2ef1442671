/*
 * Thrown when live evaluation is requested before any evaluator is set.
 */
using System;

public class EngineNotInitializedException : Exception
{
    public EngineNotInitializedException()
        : base("Live Memory Engine has not been initialized yet")
    {
    }
}
