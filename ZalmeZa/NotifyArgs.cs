/*
 * Provides an empty event argument type with a nested subtype.
 */
using System;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Interfaces;

public class NotifyArgs : EventArgs
{
	public class NotifyArgsDetail : NotifyArgs
	{
	}
}
