using System.IO;
using System.Runtime.InteropServices;

namespace TELTATRO.Agents.Drivers.CommandLine.Claude;

/// <summary>
/// Finds the executable a launch specification names.
/// </summary>
/// <remarks><para>
/// On Unix-like systems the name is looked up on <c>PATH</c> only.
/// </para><para>
/// On Windows the CLI may sit in a per-user directory that is not on the host's
/// <c>PATH</c>, so the well-known install locations are searched as well, and a
/// batch file resolves to <c>cmd.exe /c</c> among its leading arguments.
/// </para></remarks>
public static class ClaudeExecutableResolver
{
    /// <summary>
    /// The outcome of resolving a name — the file to spawn, the arguments (if any)
    /// that must precede whatever the caller adds, and where the file was found.
    /// </summary>
    /// <remarks>
    /// <see cref="FoundAt"/> is the full path to the file that was located, or <c>null</c>
    /// when nothing was found; <see cref="FileName"/> is the path to spawn, which on
    /// Windows for a batch file is <c>cmd.exe</c> (wrapping through <see cref="LeadingArgs"/>).
    /// <see cref="FoundAt"/> is what diagnostics name even when <see cref="FileName"/> is
    /// only the wrapper.
    /// </remarks>
    public sealed record Resolved(string FileName, IReadOnlyList<string> LeadingArgs, string? FoundAt);

    /// <summary>
    /// Order matters inside each directory. ".exe" is tried before ".cmd" and ".bat", so a native
    /// binary beats a script with the same name. The bare name comes last so that a name already
    /// carrying its extension, such as "claude.exe", still matches. A later directory never wins
    /// over an earlier one, whatever extension the earlier one matched on.
    /// </summary>
    private static readonly string[] _windowsExtensions = [".exe", ".cmd", ".bat", ""];
    private static readonly string[] _unixExtensions = [""];

    /// <summary>
    /// Resolves <paramref name="name"/> to something to spawn — a full path where one is
    /// to be found, <paramref name="name"/> back unchanged where none is, so a genuinely
    /// missing tool still fails with the name a person configured.
    /// </summary>
    public static Resolved Resolve(string name)
    {
        // A blank name is handed back untouched with no FoundAt. It is never searched for.
        if (string.IsNullOrWhiteSpace(name))
            return new Resolved(name, [], null);

        // A rooted path that exists is taken as it stands, with no search around it;
        // only a batch file is wrapped.
        if (Path.IsPathRooted(name) && File.Exists(name))
            return WrapForExecution(name);

        // PATH comes first. The well-known locations are consulted only when PATH yields nothing,
        // so a copy on PATH always wins over a per-user install.
        var located = SearchPath(name) ?? SearchWellKnownLocations(name);

        // FoundAt stays null here, which is how a caller tells "not found" apart from a name that
        // happened to resolve to itself.
        return located is null ? new Resolved(name, [], null) : WrapForExecution(located);
    }

    /// <summary>
    /// Searches the host's executable search path — each directory in turn, each
    /// extension of the platform's naming convention.
    /// </summary>
    public static string? SearchPath(string name)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        var separator = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ';' : ':';
        var extensions = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                       ? _windowsExtensions
                       : _unixExtensions;

        // Empty entries, such as "a;;b" or a trailing separator, are dropped rather than searched.
        // An empty directory would combine to the bare name, and File.Exists would then test it
        // against the current directory.
        foreach (var directory in path.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            foreach (var extension in extensions)
            {
                string candidate;
                try { candidate = Path.Combine(directory, name + extension); }
                // A malformed PATH entry is skipped.
                catch { continue; }
                if (File.Exists(candidate))
                    return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Looks for the Claude CLI in its well-known install locations on Windows, for when
    /// it is installed but this host was not handed a <c>PATH</c> that includes it.
    /// </summary>
    private static string? SearchWellKnownLocations(string name)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return null;

        // The fallback locations apply to the name "claude" alone, in any case. Any other
        // executable name depends on PATH entirely.
        if (!name.Equals("claude", StringComparison.OrdinalIgnoreCase))
            return null;

        // Candidates in order of preference; the first that exists wins.
        var latest = new List<string>();

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(home))
            latest.Add(Path.Combine(home, ".local", "bin", "claude.exe"));

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(localAppData))
        {
            latest.Add(Path.Combine(localAppData, "Programs", "Claude", "claude.exe"));
            latest.Add(Path.Combine(localAppData, "AnthropicClaude", "claude.exe"));
        }

        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (!string.IsNullOrEmpty(appData))
        {
            var versionsRoot = Path.Combine(appData, "Claude", "claude-code");
            if (Directory.Exists(versionsRoot))
            {
                try
                {
                    // The versioned installs
                    // (<c>%APPDATA%\Claude\claude-code\&lt;version&gt;\claude.exe</c>) —
                    // only the newest, see <see cref="PickNewestVersionFolder"/>.
                    var version = PickNewestVersionFolder(Directory.EnumerateDirectories(versionsRoot));
                    if (version is not null)
                        latest.Add(Path.Combine(version, "claude.exe"));
                }
                // An unreadable folder is skipped.
                catch { }
            }

            // npm's global prefix is <c>%APPDATA%\npm</c> by default and holds command
            // scripts, so this spawns through <c>cmd.exe /c</c> like any other batch file.
            latest.Add(Path.Combine(appData, "npm", "claude.cmd"));
        }

        // List order is preference order: .local\bin first, then the two LocalApplicationData
        // installs, then the newest versioned folder, with the npm script last.
        return latest.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The most recently versioned folder among <paramref name="folders"/>, compared as
    /// versions rather than as text.
    /// </summary>
    /// <remarks><para>
    /// Folders whose names parse as versions rank before those that do not; among equal
    /// versions, and among unparseable names, the name decides in descending order.
    /// </para></remarks>
    public static string? PickNewestVersionFolder(IEnumerable<string> folders)
    {
        // Parsed folder names rank first. For "1.9.0", "1.10.2" and "beta", the pick is "1.10.2",
        // where plain text order would pick "1.9.0". "beta" is chosen only when no name parses. A
        // single number such as "2" does not parse as a Version. No folders gives null.
        return folders
            .Select(folder =>
            {
                var name = Path.GetFileName(folder);
                return (folder, name, version: Version.TryParse(name, out var value) ? value : null);
            })
            .OrderByDescending(entry => entry.version is not null)
            .ThenByDescending(entry => entry.version)
            .ThenByDescending(entry => entry.name, StringComparer.OrdinalIgnoreCase)
            .Select(entry => entry.folder)
            .FirstOrDefault();
    }

    /// <summary>
    /// Builds the spawn for <paramref name="fullPath"/>, wrapping a batch file through
    /// <c>cmd.exe</c>.
    /// </summary>
    /// <remarks><para>
    /// Only <c>.cmd</c> and <c>.bat</c> on Windows take the <c>cmd.exe /c</c> hop; any
    /// other file is spawned directly.
    /// </para></remarks>
    private static Resolved WrapForExecution(string fullPath)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The extension is lowercased first, so "CLAUDE.CMD" is wrapped as well.
            var extension = Path.GetExtension(fullPath).ToLowerInvariant();
            if (extension is ".cmd" or ".bat")
                return new Resolved("cmd.exe", ["/c", fullPath], fullPath);
        }
        return new Resolved(fullPath, [], fullPath);
    }
}
