/*
 * Status report that holds text, a report type, a progress fraction and an optional details
 * provider. The exception constructor marks the message as an error and takes its text from the
 * exception after TargetInvocationException layers are peeled off. It also defers building a
 * details string, with the assembly name, the version and every inner and loader exception, until
 * Details is read. A progress of -1 means indeterminate, and the count constructor divides done by
 * total. AreEqual compares only text and type.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Diagnostics;

public class StatusMessage
{
    Func<string> detailsProvider;
    public readonly Exception Exception;
    readonly string statusText;
    readonly double progressValue;
    /// <summary>
    /// Progress is the default; only the exception constructor and the explicit-type constructor
    /// set another type.
    /// </summary>
    readonly MeldeTia.StatusReportType messageType = MeldeTia.StatusReportType.Progress;

    public StatusMessage(Exception ex)
    {
        // Unwrapping affects only the short text, and Exception keeps the original wrapper for the
        // details.
        statusText = UnwrapTargetException(ex).Message;
        this.messageType = MeldeTia.StatusReportType.Error;
        Exception = ex;
        // The details text is rebuilt on every read of Details and is not cached.
        this.detailsProvider = () =>
        {
            return BuildDetails(Exception, GetVersionHeader());
        };
    }

    private static string GetVersionHeader()
    {
        var n = Assembly.GetExecutingAssembly().GetName();
        // Names the executing assembly, the one that contains this class.
        return string.Format("{0} {1}", n.Name,  n.Version);
    }

    public StatusMessage (MeldeTia.StatusReportType mt, string text, Func<string> details = null)
    {
        this.messageType = mt;
        this.statusText = text;
        this.detailsProvider = details;
    }

    /// <summary>
    /// The default of -1 makes the message indeterminate.
    /// </summary>
    public StatusMessage(string text, double progress = -1)
    {
        statusText = text;
        progressValue = progress;
    }

    public StatusMessage(string text, long v, long total)
    {
        this.statusText = text;
        // A zero or negative total gives indeterminate instead of a division; 25 of 100 gives
        // 0.25.
        if (total <= 0)
            this.progressValue = -1;
        else
            this.progressValue = (double)v / total;
    }

    public MeldeTia.StatusReportType MessageType { get { return messageType; } }
    public string Text { get { return statusText; } }
    public double Progress { get { return progressValue; } }
    public bool IsIndeterminate { get { return Progress < 0; } }
    public bool HasDetails { get { return detailsProvider != null; } }
    public string Details { get { return detailsProvider?.Invoke(); } }

    /// <summary>
    /// Progress and details are ignored, so two messages with the same text and type but different
    /// fractions are equal; two nulls are also equal.
    /// </summary>
    public static bool AreEqual(StatusMessage first, StatusMessage second)
    {
        if (first == second)
            return true;
        if (first == null || second == null)
            return false;
        return first.Text == second.Text && first.MessageType == second.MessageType;
    }

    public static string BuildDetails(Exception exception, string header)  
    {
        var r = new StringBuilder();
        if (header != null)
            r.AppendLine(header);

        // Walks the InnerException chain from outer to inner, putting each exception under a
        // banner with its type's full name; a ReflectionTypeLoadException also lists each of its
        // loader exceptions.
        for (Exception f = exception; f != null; f = f.InnerException)
        {
            if (f != exception)
                r.AppendLine("------------------ Inner exception ------------------ ");
            r.AppendLine("------------------ " + f.GetType().FullName + " ------------------");
            r.AppendLine(FormatWithStackTrace(f));

            var rtlex = f as ReflectionTypeLoadException;
            if (rtlex?.LoaderExceptions != null)
            {
                foreach (var lex in rtlex.LoaderExceptions)
                {
                    r.AppendLine("------------------ Loader exception ------------------");
                    r.AppendLine(FormatWithStackTrace(lex));
                }
            }
        }
        return r.ToString();
    }

    /// <summary>
    /// Appends a compact frame list in the form DeclaringType.Method:ILoffset; any exception while
    /// building it falls back to plain ToString.
    /// </summary>
    static string FormatWithStackTrace(Exception ee)
    {
        try
        {
            var st = new StackTrace(ee);
            var q = string.Join(", ", st.GetFrames()
                        .Select(x => string.Format("{0}.{1}:{2}",
                                                   x.GetMethod().DeclaringType.FullName,
                                                   x.GetMethod().Name,
                                                   x.GetILOffset()))
                        .ToArray());
            return ee.ToString() + "\r\n   trace=[" + q + "]";

        }
        catch
        {
            return ee.ToString();
        }
    }

    /// <summary>
    /// Peels nested TargetInvocationException layers; if the chain ends in a null inner exception,
    /// the original e is returned instead of null.
    /// </summary>
    public static Exception UnwrapTargetException(Exception e)
    {
        Exception a = e;
        while (a is TargetInvocationException)
            a = (a as TargetInvocationException)?.InnerException;
        return a ?? e;
    }
}
