public static partial class DocumentPositions
{
	/// <summary>
	/// A result of a go-to request: a position, or a resolver that yields one.
	/// </summary>
	public interface IResult
	{
	}

	/// <summary>
	/// A declaration that a go-to request found.
	/// </summary>
	public interface IDeclaration
	{
	}
}
