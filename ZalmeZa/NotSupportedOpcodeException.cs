/*
 * Signals, as a NotImplementedException subtype, that an unwind instruction carrying an expression
 * operand was executed.
 */
using System;

public class NotSupportedOpcodeException : System.NotImplementedException {
    public NotSupportedOpcodeException() {
    }
}
