/// <summary>
/// Renders a request tree as indented text. It writes one tagged line per tracepoint request,
/// document request, symbol request and location, each level nested one indent deeper than its
/// parent, and prints the bound node beneath each resolved location.
/// </summary>
public static class RequestTreeDumper
{
	public static string DumpRequests(TracepointRequest[] requests)
	{
		JsonWriter cc = new JsonWriter();
		foreach (var tr in requests)
		{
			cc.WriteLine(string.Format("[L] {0}", tr));
			using (cc.IndentScope())
			{
				foreach (var doc in tr.Documents)
				{
					cc.WriteLine(string.Format("[A] {0}", doc));
					using (cc.IndentScope())
					{
						foreach (var model in doc.Symbols)
						{
							cc.WriteLine(string.Format("[P] {0}", model));
							using (cc.IndentScope())
							{
								foreach (var loc in model.Locations)
								{
									cc.WriteLine(string.Format("[D] {0} ({1}, {2})", loc.Document, loc.Position.Line + 1, loc.Position.CharOffset + 1));
									if (loc.IsResolved)
									{
										using (cc.IndentScope())
										{
											cc.WriteLine(string.Format("[S] {0}", loc.Binding.Node));
										}
									}
								}
							}
						}
					}
				}
			}
		}
		return cc.ToText();
	}
}
