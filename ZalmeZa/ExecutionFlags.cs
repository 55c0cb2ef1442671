public class ExecutionFlags
{
    public bool Enabled;
}
