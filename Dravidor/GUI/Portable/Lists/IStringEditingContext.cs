/*
 * Disposable batch scope exposing the edited string as a settable Text.
 */
using System;

namespace Dravidor.GUI.Portable.Lists
{
	public interface IStringEditingContext : IBatchScope, IDisposable
	{
		string Text { get; set; }
	}

}
