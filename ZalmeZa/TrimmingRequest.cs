/*
 * Pairs code trimming settings with a context cell, both fixed at construction.
 */
using ZalmeZa.Parsing.SemanticOutline;

public struct TrimmingRequest
{
	public readonly CodeTrimmingSettings Settings;
	public readonly Cell Context;

	public TrimmingRequest(CodeTrimmingSettings settings, Cell context)
	{
		Settings = settings;
		Context = context;
	}
}
