internal class NativeConstants
{
    public const int Code16 = -16;

    public const int Code18 = -18;

    public const int Code19 = -19;

    public const int Code37 = -37;

    public const int Code43 = -43;
}
