/*
 * Defaults for the terminal mode: a completion-triggers object, bash as the shell, three flags on,
 * and a semicolon-separated list of file extensions.
 */
namespace ManagedLibSSH2.Settings
{
  public class VirtualTerminalSettings
  {
    public VirtualTerminalMode DefaultMode { get; set; }
    public AutoCompletionTriggers CompletionTriggers { get; set; } = new AutoCompletionTriggers();
    public string DefaultShell { get; set; } = "bash";
    public bool InteractiveModeWrapper { get; set; } = true;
    public bool ShowFileExplorer { get; set; } = true;
    public string AutoLinkExtensions { get; set; } = ".c;.cpp;.h;.sh;.txt;.js";
  }
}
