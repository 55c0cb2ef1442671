/// <summary>
/// Compares the lexer states that tokenizers hand from one line to the next; a null state is the
/// default state.
/// </summary>
static class LexerStates
{
	public static bool AreEquivalent(IMatchableNode state, IMatchableNode other)
	{
		if (state == null || other == null)
			return state == other;
		return state.Matches(other);
	}
}
