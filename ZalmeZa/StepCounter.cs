using System;

public struct StepCounter
{
	public double Extent, StepSize;
	public readonly int Kind;

	public StepCounter(double extent, double stepSize, int kind)
	{
		Extent = extent;
		StepSize = stepSize;
		Kind = kind;
	}

	/// <summary>
	/// Example: Extent 10, StepSize 3, start 1 gives floor(9 / 3) = 3 steps.
	/// </summary>
	public int CountSteps(int start = 0)
	{
		// A start at or past Extent gives no steps.
		if (start >= Extent)
			return 0;
		return (int)Math.Floor((Extent - start) / StepSize);	//(int) truncates towards zero while Math.Floor = truncation towards -inf
	}
}
