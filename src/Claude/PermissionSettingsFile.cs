namespace TELTATRO.Agents.Drivers.CommandLine.Claude;

using System.Linq;
using System.Text.Json;

/// <summary>
/// The permissions Claude asks about, written to a file of their own for
/// one run — the only way to pass an <c>ask</c> rule, as
/// <c>--permission-prompt-tool</c> receives just the asked-for tools and
/// the input they were given.
/// </summary>
/// <remarks>
/// The rules are taken; the rest of the user's settings are left as they
/// are, since this file is given as an extra settings source, not as the
/// whole of them.
/// </remarks>
public sealed class PermissionSettingsFile
    : IDisposable
{
    /// <summary>
    /// Only Write makes an instance, and by then the file is already on disk.
    /// </summary>
    private PermissionSettingsFile(string path) => Path = path;

    /// <summary>The settings file.</summary>
    public string Path { get; }

    /// <summary>Save <paramref name="askRules"/> into a new settings file.</summary>
    public static PermissionSettingsFile Write(
        IEnumerable<string> askRules,
        string workingDirectory,
        string? folder = null,
        IEnumerable<string>? additionalDirectories = null) =>
            new(ToolServerConfigFile.WriteRunFile(
                workingDirectory,
                folder,
                Json(askRules),
                additionalDirectories));

    /// <summary>The settings file for <paramref name="askRules"/>.</summary>
    public static string Json(IEnumerable<string> askRules)
        => JsonSerializer.Serialize(
            new
            {
                permissions = new { ask = askRules.ToArray() }
            });

    /// <inheritdoc />
    public void Dispose()
    {
        // The file was written by ToolServerConfigFile.WriteRunFile and carries its GUID-style
        // name. One that cannot be deleted here is therefore removed by the stale-file sweep after
        // a day.
        try
        {
            File.Delete(Path);
        }
        catch (Exception)
        {
            // The file name is unique for this run, like the config file.
        }
    }
}
