/*
 * Builds tool names by wrapping a base name in a prefix and an extension; for example "x-" and
 * ".exe" turn "gcc" into "x-gcc.exe".
 */
namespace ZalmeZa.Toolchains
{
	public struct DetectedToolchainPrefix
	{
		public string Prefix, Extension;
		public DetectedToolchainPrefix(string p, string e)
		{
			Prefix = p;
			Extension = e;
		}
		/// <summary>
		/// Only Prefix is checked; a null Extension adds nothing.
		/// </summary>
		public bool IsValid { get { return null != Prefix; } }
		public string FormatToolName(string baseName)
		{
			return Prefix + baseName + Extension;
		}
	}
}
