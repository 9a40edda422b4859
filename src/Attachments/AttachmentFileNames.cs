namespace TELTATRO.Agents.Drivers.CommandLine.Attachments;

using System.Text.RegularExpressions;

/// <summary>
/// Turns a name that came in over the network into one that is safe to write to
/// the agent's disk and to hand the CLI as a path it reads with its own tools.
/// </summary>
/// <remarks>
/// Split out from <see cref="WorkingDirectoryChatAttachmentStore"/> for the reason
/// the marker is split out of the runner: a security boundary whose cases enumerate
/// badly as integration tests — drive letters, device names, length limits — wants
/// to be tested as a pure function.
/// </remarks>
internal static partial class AttachmentFileNames
{
    /// <summary>Used when the original name does not survive sanitising.</summary>
    private const string FallbackName = "attachment.bin";

    /// <summary>
    /// Under the common 255-character component limit, so the folder name inside
    /// the path is never the thing that fails.
    /// </summary>
    private const int MaxLength = 200;

    /// <summary>Control characters and the other characters a file name cannot hold.</summary>
    [GeneratedRegex(@"[\x00-\x1F<>:""/\|?*]")]
    private static partial Regex UnsafeCharacters();

    /// <summary>Two or more spaces or underscores in a row, folded into one underscore.</summary>
    [GeneratedRegex(@"[ _]{2,}")]
    private static partial Regex RunsOfSpacesOrUnderscores();

    /// <summary>A file-safe replacement for <paramref name="input"/>.</summary>
    public static string Sanitise(string input)
    {
        // Only the part after the last slash or backslash is kept, whichever platform sent it.
        string name = string.IsNullOrWhiteSpace(input) ? FallbackName : LastPathSegment(input.Trim());

        // An input ending in a separator, such as "C:\dir\", leaves an empty segment.
        if (string.IsNullOrWhiteSpace(name))
        {
            name = FallbackName;
        }

        // Unsafe characters are replaced before runs are folded, so "a<>b" becomes "a__b" and then
        // "a_b". Trailing dots and spaces are then trimmed, so "report. " becomes "report".
        string safe = RunsOfSpacesOrUnderscores().Replace(
                          UnsafeCharacters().Replace(name, "_"),
                          "_")
                      .TrimEnd('.', ' ');

        // A name made only of dots and spaces, such as "...", trims to nothing.
        if (safe.Length == 0)
        {
            safe = FallbackName;
        }

        // The check is made on the stem, so "con.txt" becomes "_con.txt".
        if (IsReservedDeviceName(Path.GetFileNameWithoutExtension(safe)))
        {
            safe = "_" + safe;
        }

        // The last 200 characters are kept so the extension survives. A 250-character name loses
        // its first 50.
        return safe.Length <= MaxLength ? safe : safe[^MaxLength..];
    }

    /// <summary>
    /// Everything after the last separator. <see cref="Path.GetFileName(string?)"/>
    /// is deliberately avoided: it leaves <c>C:\proj</c> whole on Linux, and that
    /// is exactly what a browser sends on Linux.
    /// </summary>
    private static string LastPathSegment(string name)
    {
        // With no separator, the index is -1 and start is 0, so the whole name is kept.
        int start = name.LastIndexOfAny(['/', '\\']) + 1;

        return name[start..];
    }

    /// <summary>
    /// <paramref name="name"/> if nothing else already has it, otherwise
    /// <c>name</c> with <c>-2</c> before its extension, counting up until one is
    /// free. Put back rather than silently replacing, because the picker lets two
    /// files arrive with the same name.
    /// </summary>
    public static string MakeUnique(string name, ISet<string> taken)
    {
        // Matching follows the set's own comparer. The store passes one that ignores case.
        if (!taken.Contains(name))
        {
            return name;
        }

        string stem = Path.GetFileNameWithoutExtension(name);
        string extension = Path.GetExtension(name);

        // "report.pdf" tries "report-2.pdf", then "report-3.pdf", and so on up to "-9999".
        for (int suffix = 2; suffix < 10_000; suffix++)
        {
            string candidate = $"{stem}-{suffix}{extension}";

            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        // Once every numbered candidate is taken, a GUID suffix is used.
        return $"{stem}-{Guid.NewGuid():N}{extension}";
    }

    /// <summary>
    /// <c>CON.txt</c> and its relatives open the device, so that the write fails
    /// rather than landing in the folder.
    /// </summary>
    private static bool IsReservedDeviceName(string stem) =>
        stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
        || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
        || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
        || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
        || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                                 || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
            && char.IsDigit(stem[3]));
}
