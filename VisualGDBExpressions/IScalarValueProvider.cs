namespace VisualGDBExpressions
{
	public interface IScalarValueProvider
	{
		ScalarValue GetScalarValue(out string suffix);
	}
}
