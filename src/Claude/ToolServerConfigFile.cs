namespace TELTATRO.Agents.Drivers.CommandLine.Claude;

using System.Text;
using System.Text.Json;

/// <summary>
/// The tool servers a run is given, written to a file of their own for that
/// run — the only way to hand them over, as <c>--mcp-config</c> takes a file
/// or inline JSON and not each server on its own.
/// </summary>
public sealed class ToolServerConfigFile
    : IDisposable
{
    private const string DefaultFolderName = "b3-agents-tool-servers";

    // A file this old belongs to a run that is long since over, if it is
    // over at all.
    private static readonly TimeSpan StaleAfter = TimeSpan.FromDays(1);

    private ToolServerConfigFile(string path) => Path = path;

    /// <summary>The configuration file.</summary>
    public string Path { get; }

    /// <summary>Save <paramref name="servers"/> into a new configuration file.</summary>
    public static ToolServerConfigFile Write(
        IReadOnlyList<ToolServer> servers,
        string workingDirectory,
        string? folder = null,
        IEnumerable<string>? additionalDirectories = null)
    {
        // Each name becomes a property key under "mcpServers", and names are compared ignoring
        // case. So "Git" and "git" together are refused rather than written as clashing keys.
        IGrouping<string, ToolServer>? duplicate = servers
            .GroupBy(server => server.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicate is not null)
        {
            throw new ArgumentException(
                $"The tool server name '{duplicate.Key}' is used twice.", nameof(servers));
        }

        return new(WriteRunFile(workingDirectory, folder, Json(servers), additionalDirectories));
    }

    internal static string WriteRunFile(
        string workingDirectory,
        string? folder,
        string content,
        IEnumerable<string>? additionalDirectories = null)
    {
        // A blank folder means the shared default under the system temp folder. The full path is
        // what IsInside compares.
        string target = System.IO.Path.GetFullPath(string.IsNullOrWhiteSpace(folder)
            ? System.IO.Path.Combine(System.IO.Path.GetTempPath(), DefaultFolderName)
            : folder);

        // The folder is refused when it equals the working directory or lies under it. The same
        // holds for each additional directory, and the first one that matches is named in the
        // error.
        if (IsInside(target, workingDirectory))
        {
            throw new InvalidOperationException(
                $"The tool server configuration folder '{target}' is inside the working " +
                $"directory '{workingDirectory}'.");
        }
        string? additionalDirectory = additionalDirectories?.FirstOrDefault(
            directory => IsInside(target, directory));
        if (additionalDirectory is not null)
        {
            throw new InvalidOperationException(
                $"The tool server configuration folder '{target}' is inside the " +
                $"additional directory '{additionalDirectory}'.");
        }

        // The sweep runs before this run's file is written, so it can never remove it.
        Directory.CreateDirectory(target);
        DeleteStaleFiles(target);
        // Guid "N" gives 32 hex digits, which is the exact shape DeleteStaleFiles looks for.
        string path = System.IO.Path.Combine(target, Guid.NewGuid().ToString("N") + ".json");
        // UTF-8 without a byte-order mark.
        File.WriteAllText(path, content, new UTF8Encoding(false));

        return path;
    }

    // Every run's file has a name of its own, so a cancelled run's file is
    // cleaned up by the next one.
    private static void DeleteStaleFiles(string folder)
    {
        // Both sides are UTC. A file last written more than a day ago is stale.
        DateTime stale = DateTime.UtcNow - StaleAfter;

        try
        {
            // If the folder cannot be listed, the sweep is skipped, but the new file is still
            // written.
            foreach (string file in Directory.EnumerateFiles(folder, "*.json"))
            {
                string name = System.IO.Path.GetFileNameWithoutExtension(file);

                // Other JSON files in a shared folder are never touched; only 32-hex-digit names
                // count as run files.
                if (name.Length != 32 || !name.All(Uri.IsHexDigit))
                {
                    continue;
                }

                if (File.GetLastWriteTimeUtc(file) < stale)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception)
                    {
                        // Removing old files is tidying, not essential.
                    }
                }
            }
        }
        catch (Exception)
        {
            // A folder that cannot be read is left alone.
        }
    }

    /// <summary>The configuration file for <paramref name="servers"/>.</summary>
    public static string Json(IReadOnlyList<ToolServer> servers)
    {
        using MemoryStream stream = new();

        using (Utf8JsonWriter json = new(stream, new JsonWriterOptions { Indented = true }))
        {
            json.WriteStartObject();
            json.WriteStartObject("mcpServers");

            foreach (ToolServer server in servers)
            {
                json.WriteStartObject(server.Name);
                // Every server is written as a stdio server.
                json.WriteString("type", "stdio");
                json.WriteString("command", server.Executable);
                json.WriteStartArray("args");

                foreach (string argument in server.Arguments)
                {
                    json.WriteStringValue(argument);
                }

                json.WriteEndArray();

                // Leaving the timeout out gives no "timeout" key. Fractions of a millisecond are
                // dropped, so 2.0009 s is written as 2000.
                if (server.ToolTimeout is { } timeout)
                {
                    json.WriteNumber("timeout", (long)timeout.TotalMilliseconds);
                }

                json.WriteEndObject();
            }

            json.WriteEndObject();
            json.WriteEndObject();
        }

        // The stream is read only after the writer's using block ends, because that flushes the
        // writer.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <inheritdoc />
    public void Dispose()
    {
        try
        {
            File.Delete(Path);
        }
        catch (Exception)
        {
            // The file name is unique for this run, so a leftover file does
            // no harm.
        }
    }

    private static bool IsInside(string folder, string workingDirectory)
    {
        // A blank directory contains nothing, so it never blocks a folder.
        if (string.IsNullOrWhiteSpace(workingDirectory))
        {
            return false;
        }

        // Both sides get a trailing separator, so "C:\work" does not match "C:\work2\x" but does
        // match "C:\work" itself. Case is ignored.
        string? prefix = System.IO.Path.GetFullPath(workingDirectory).TrimEnd(
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
        string? value = folder.TrimEnd(
            System.IO.Path.DirectorySeparatorChar,
            System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;

        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
