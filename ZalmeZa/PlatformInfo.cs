/*
 * Reports platform traits derived from DetectPlatform, which returns WindowsStyle in every case,
 * so IsPrimaryPlatform is true and ExecutableExtension is ".exe".
 */
using System;

public static class PlatformInfo
{
    private static ReviewStage DetectPlatform()
    {
        return ReviewStage.WindowsStyle;
    }

    public static bool IsDebugBuild
    {
        get { return false; }
    }

    public static bool IsPrimaryPlatform
    {
        get { return DetectPlatform() == ReviewStage.WindowsStyle; }
    }

    public static string ExecutableExtension
    {
        get
        {
            if (!IsPrimaryPlatform)
                return "";
            return ".exe";
        }
    }

    public static ReviewStage CurrentPlatform = DetectPlatform();
    /// <summary>
    /// WindowsStyle selects ordinal, case-sensitive path comparison, and any other value compares
    /// ignoring case.
    /// </summary>
    public static StringComparer PathComparer = DetectPlatform() == ReviewStage.WindowsStyle ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
}
