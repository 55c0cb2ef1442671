/// <summary>
/// Base of the drivers of languages with no code model behind them.
/// </summary>
public abstract class AbstractPlainTextDriver
{
}
