/*
 * Builds command-line strings for the install and register modes; App matches the register form
 * through RegisterOption.
 */
using SICO = System.Collections.Generic;

public static class PipeArguments
{
	public const string RegisterSwitch = "--register";
	public const string InstallSwitch = "--install";

	public const string RegisterOption = "--register";
	public const string LogSwitch = "--log";

	public static string RegisterArguments(string jobDefinitionPath, string exePath)
	{
		return $@"{RegisterSwitch} ""{jobDefinitionPath}"" ""{exePath}""";
	}

	public static string InstallArguments(string jobDefinitionPath, string logFile, bool registerToo)
	{
		// For example, ("j.txt", null, true) gives --install "j.txt" --register.
		var r = $@"{InstallSwitch} ""{jobDefinitionPath}""";
		if (logFile != null)
			r += $@" {LogSwitch} ""{logFile}""";
		if (registerToo)
			r += $" {RegisterSwitch}";
		return r;
	}
}
