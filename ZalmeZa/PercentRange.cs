/*
 * Scales values by Percent using a long product; 250 at 40 gives 100.
 */
using ZalmeZa.Documents;

public struct PercentRange
{
    public int Minimum;
    public int Maximum;
    public int Percent;
    public int ApplyPercent(int valueInPercents)
    {
        return (int)((long)valueInPercents * Percent / 100);
    }
}
