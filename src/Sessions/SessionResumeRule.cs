namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>
/// Whether a command-line agent can still pick up an earlier conversation here.
/// </summary>
public static class SessionResumeRule
{
  /// <summary>
  /// How long an unused conversation stays worth resuming. Older ones start over.
  /// </summary>
  public const int MaxAgeDays = 30;

  /// <summary>
  /// Resume is possible only on the machine and in the folder the conversation
  /// was created on, and only while the conversation is recent enough.
  /// </summary>
  public static bool CanResume(AgentSession session, string machineName, string workingDirectory, DateTimeOffset now)
  {
    if (!MatchesEnvironment(
          session.CommandLineSessionID, session.MachineName, session.WorkingDirectory, machineName, workingDirectory))
      return false;
    // Strictly under the limit: a conversation idle exactly 30 days starts over.
    return now - session.DateLastActivity < TimeSpan.FromDays(MaxAgeDays);
  }

  /// <summary>
  /// Same computer and same folder, case-insensitively. Folders are compared
  /// case-insensitively because Windows paths ignore case, and a session recorded
  /// on another operating system would not resume on this one anyway.
  /// </summary>
  public static bool MatchesEnvironment(
    string? commandLineSessionID, string? sessionMachineName, string? sessionWorkingDirectory,
    string machineName, string workingDirectory)
  {
    // Without the agent's own id there is nothing to pass to resume.
    if (string.IsNullOrWhiteSpace(commandLineSessionID)) return false;
    if (!string.Equals(sessionMachineName, machineName, StringComparison.OrdinalIgnoreCase)) return false;
    return string.Equals(
      NormalizeDirectory(sessionWorkingDirectory ?? ""), NormalizeDirectory(workingDirectory),
      StringComparison.OrdinalIgnoreCase);
  }

  public static string NormalizeDirectory(string path)
  {
    if (string.IsNullOrWhiteSpace(path)) return "";
    // A relative path resolves against the process's current directory.
    var full = Path.GetFullPath(path);
    var root = Path.GetPathRoot(full);
    // Example: "C:\work\" becomes "C:\work", while "C:\" stays as it is.
    return full == root
      ? full // a drive root like "C:\" is already normal; trimming it would leave "C:"
      : full.TrimEnd('\\', '/');
  }
}
