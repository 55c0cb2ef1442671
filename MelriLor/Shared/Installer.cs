/*
 * Defines the product data used for installer registration: name, version, URL, main executable,
 * ProgID and associated file extensions.
 */
using System.Windows;

namespace MelriLor.Shared
{
    public struct InstallableProductSummary
    {
        public string ProductName;
        public string ProductVersion;
        public string ProductURL;
        public string MainExeName;
        public string ShellProgID;
        public string ExeSymlinkName;
        /// <summary>
        /// Each entry is associated through ShellProgID; the entries are ignored when that ProgID
        /// is null.
        /// </summary>
        public AssociatedFileExtension[] FileExtensions;
    }
    public struct AssociatedFileExtension
    { public string Extension, Description; }
}
