public static class RequestTreeDumper
{
	/// <summary>
	/// Writes one line per node, indented by depth: [L] request, [A] document, [P] symbol, [D]
	/// location, [S] bound node (only when resolved).
	/// </summary>
	public static string DumpRequests(TracepointRequest[] requests)
	{
		JsonWriter cc = new JsonWriter();
		foreach (var tr in requests)
		{
			cc.SmartConcatenateItem(string.Format("[L] {0}", tr));
			using (cc.PlusTabIndentedFrame())
			{
				foreach (var doc in tr.Documents)
				{
					cc.SmartConcatenateItem(string.Format("[A] {0}", doc));
					using (cc.PlusTabIndentedFrame())
					{
						foreach (var model in doc.Symbols)
						{
							cc.SmartConcatenateItem(string.Format("[P] {0}", model));
							using (cc.PlusTabIndentedFrame())
							{
								foreach (var loc in model.Locations)
								{
									cc.SmartConcatenateItem(string.Format("[D] {0} ({1}, {2})", loc.Document, loc.Position.Line + 1, loc.Position.CharOffset + 1));
									if (loc.IsResolved)
									{
										using (cc.PlusTabIndentedFrame())
										{
											cc.SmartConcatenateItem(string.Format("[S] {0}", loc.Binding.Node));
										}
									}
								}
							}
						}
					}
				}
			}
		}
		// Returns the text and empties the writer, so each call starts from a new instance.
		return cc.CollectAndClear();
	}
}
