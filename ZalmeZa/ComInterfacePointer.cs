/*
 * Holds a COM interface pointer made for a managed object and releases that one reference on
 * Dispose.
 */
using System;
using System.Runtime.InteropServices;

public class ComInterfacePointer : IDisposable
{
	public IntPtr comPointer = IntPtr.Zero;
	public ComInterfacePointer()
	{
	}
	public ComInterfacePointer(object o, Type interfaceType)
	{
		comPointer = Marshal.GetComInterfaceForObject(o, interfaceType);
	}

	public void Dispose()
	{
		if (comPointer != IntPtr.Zero)
		{
			Marshal.Release(comPointer);
			// Zeroed so a second Dispose does nothing.
			comPointer = IntPtr.Zero;
		}
	}
}
