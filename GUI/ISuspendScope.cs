using System;

public interface ISuspendScope : IDisposable
{
	ILayoutElementSource Suspend();
}
