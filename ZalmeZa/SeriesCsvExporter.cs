/*
 * Writes several row sources side by side into one CSV file: a "Time" column, then one column per
 * source. It walks a shared position x upward through the union of all the sources' heights. At
 * each position every source reports its latest value at or before x, or an empty cell if it has
 * not started yet. GetSampleAt does this lookup and also reports the source's next height, and
 * WriteCsv moves x to the smallest of those until none is left.
 */
using ZalmeZa.Debugging;
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Text;

public class SeriesCsvExporter
{
    private IRowSourceEx[] series;
    private readonly PortableValueFormattingOptions formattingOptions;
    private readonly IDelayPolicy delayPolicy;

    public SeriesCsvExporter(IRowSourceEx[] series, PortableValueFormattingOptions formattingOptions, IDelayPolicy delayPolicy = null)
    {
        this.series = series;
        this.formattingOptions = formattingOptions;
        this.delayPolicy = delayPolicy;
    }

    private struct LabeledSeries
    {
        public readonly string Label;
        public readonly IRowSourceEx Series;
        public readonly int Count;

        public LabeledSeries(string label, IRowSourceEx series)
        {
            Label = label;
            Series = series;
            Count = series.RowCount;
        }
    }

    private struct SamplePosition
    {
        public readonly double X;
        public readonly string Text;
        public readonly double NextX;

        public SamplePosition(double x, string text, double nextX)
        {
            X = x;
            Text = text;
            NextX = nextX;
        }
    }

    /// <summary>
    /// index is a per-source cursor kept across calls that only moves forward, which relies on
    /// heights ascending and x never decreasing. With heights 0 and 2, x = 1 leaves index at 0 and
    /// returns value 0 with next position 2. x = 2 then moves index to 1 and, being last, returns
    /// double.MaxValue.
    /// </summary>
    private static SamplePosition GetSampleAt(IRowSourceEx source, int count, ref int index, double x, PortableValueFormattingOptions options)
    {
        // An empty source gives no text and double.MaxValue, so it neither fills a cell nor holds
        // back the next position.
        if (count == 0)
        {
            return new SamplePosition(x, null, double.MaxValue);
        }

        while (index < count - 1 && source.GetHeight(index + 1) <= x)
        {
            index = index + 1;
        }

        double currentX = source.GetHeight(index);
        double nextX;
        // When x is before the first height there is no text, and that height is reported as the
        // next position so the export stops there.
        if (x < currentX)
        {
            nextX = currentX;
        }
        else if (index < count - 1)
        {
            nextX = source.GetHeight(index + 1);
        }
        else
        {
            nextX = double.MaxValue;
        }

        if (x < currentX)
        {
            return new SamplePosition(currentX, null, nextX);
        }

        string value = source.GetRowValue(index)?.FormatValue(options);
        if (value == null)
        {
            value = SeriesExtensions.ValueAt(source, index).Y.ToString();
        }

        string text = value;
        return new SamplePosition(currentX, text, nextX);
    }

    public void WriteCsv(string path, double? minX = null, double? maxX = null)
    {
        List<LabeledSeries> entries = new List<LabeledSeries>();
        foreach (IRowSourceEx source in series)
        {
            if (source != null)
            {
                IRowSourceEx current = source;
                IHasName named = source as IHasName;
                string label = named != null ? named.Name : "???";
                entries.Add(new LabeledSeries(label, current));
            }
        }

        if (entries.Count == 0)
        {
            return;
        }

        using (CsvWriter writer = new CsvWriter(path, CSVSeparatorType.Auto))
        {
            writer.WriteRow("Time", entries.Select(e => e.Label));
            // Stepping starts at 0, so samples at negative heights only show up through the value
            // held at x = 0.
            double x = 0;

            int[] indices = new int[entries.Count];
            string[] cells = new string[entries.Count];

            while (true)
            {
                double nextX = double.MaxValue;
                int nonEmpty = 0;
                for (int i = 0; i < entries.Count; i++)
                {
                    var sample = GetSampleAt(entries[i].Series, entries[i].Count, ref indices[i], x, formattingOptions);
                    cells[i] = sample.Text ?? "";
                    if (cells[i] != "")
                    {
                        nonEmpty++;
                    }

                    if (sample.NextX < nextX)
                    {
                        nextX = sample.NextX;
                    }
                }

                // Out-of-range positions still advance the cursors and the next position; they are
                // only kept out of the file.
                if (minX.HasValue && x < minX.Value)
                {
                    nonEmpty = 0;
                }

                if (maxX.HasValue && x > maxX.Value)
                {
                    nonEmpty = 0;
                }

                if (nonEmpty > 0)
                {
                    string timeText;
                    if (delayPolicy != null)
                    {
                        TimeSpan? delay = delayPolicy.GetDelay(x);
                        // When a delay policy returns a value, the time column holds its whole
                        // milliseconds, truncated by the cast; otherwise it holds x itself.
                        timeText = delay.HasValue ? ((long)delay.Value.TotalMilliseconds).ToString() : x.ToString();
                    }
                    else
                    {
                        timeText = x.ToString();
                    }

                    writer.WriteRow(timeText, cells);
                }

                if (nextX == double.MaxValue)
                {
                    break;
                }

                // A next position that does not move forward would repeat the same x forever, so
                // the export stops here; returning inside the using block still disposes the
                // writer.
                if (nextX <= x)
                {
                    return;
                }

                x = nextX;
            }
        }
    }
}
