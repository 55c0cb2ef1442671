/*
 * Supplies fixed directory paths for application entries: the system-wide applications folder, and
 * the applications and Desktop folders under the current user's profile.
 */
using System;
using System.IO;

static class AppDirectories
{
    public static string UsrShareApplicationsPath { get { return "/usr/share/applications"; } }
    public static string LocalApplicationsPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local/share/applications"); } }
    public static string DesktopPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop"); } }
}
