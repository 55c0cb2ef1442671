using System;
using Dravidor.ObjectSystem.CollectionValues;
using ZalmeZa.Documents;
using ZalmeZa.EditableDocuments;
using ZalmeZa.Editor.Interfaces;
using ZalmeZa.Tools.Logging;
using ZalmeZa.Win32;
using ZalmeZa.Win32.Properties;

/// <summary>
/// Detail subclass adds nothing beyond its type.
/// </summary>
public class NotifyArgs : EventArgs
{
	public class NotifyArgsDetail : NotifyArgs
	{
	}
}
