namespace TELTATRO.Agents.Drivers.CommandLine.Claude;

using System.Text.Json;

/// <summary>
/// Wording for the tools the Claude Code CLI uses.
/// </summary>
public sealed class ClaudeToolActivityWording
    : IToolActivityWording
{
    /// <inheritdoc />
    public string Describe(string toolName, string toolInput)
        => "Working: " + Activity(toolName, toolInput) + "…";

    /// <inheritdoc />
    public string Failed(string toolName, string toolInput, string message)
    {
        // Every phrase Activity returns is non-empty, so indexing its first character is always in
        // range.
        string activity = Activity(toolName, toolInput);
        // The phrase opens the sentence here, so its first letter is raised: "reading Stations.cs"
        // gives "Reading Stations.cs failed".
        string sentence = char.ToUpperInvariant(activity[0]) + activity[1..] + " failed";

        // An empty message ends the sentence with a full stop. Otherwise the message follows a
        // colon, as in "Running a command failed: exit code 1".
        return message.Length == 0 ? sentence + "." : sentence + ": " + message;
    }

    // "reading Stations.cs", or a short phrase when the tool has no single
    // target — a search, a command being run, a step of the plan.
    private static string Activity(string toolName, string toolInput)
    {
        // A blank name falls back to "tool", which gives "using tool". Trimming lets " Read "
        // match its case below.
        string tool = string.IsNullOrWhiteSpace(toolName) ? "tool" : toolName.Trim();
        string? target = Target(toolInput);

        // The switch on a string compares exactly, so "read" gets the generic "using read" phrase.
        return tool switch
        {
            "Read" => target is null ? "reading a file" : "reading " + target,
            "Write" => target is null ? "writing a file" : "writing " + target,
            "Edit" or "MultiEdit" => target is null ? "editing a file" : "editing " + target,
            "Glob" => "looking for files",
            "Grep" => "searching the files",
            "LS" => "listing a folder",
            "WebSearch" => target is null ? "searching the web" : "searching the web for " + target,
            "WebFetch" => "reading a web page",
            "Bash" => "running a command",
            "TodoWrite" => "updating its to-do list",
            _ => "using " + tool,
        };
    }

    // The file a tool call is about, or the query it is searching for.
    private static string? Target(string toolInput)
    {
        if (string.IsNullOrWhiteSpace(toolInput))
        {
            return null;
        }

        try
        {
            using JsonDocument json = JsonDocument.Parse(toolInput);

            // TryGetProperty throws on anything but an object, so arrays and plain values stop
            // here.
            if (json.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // The property that names the file, whichever tool is in use. The
            // full path is cut back to its last part, so the conversation
            // names the file and not where it is.
            foreach (string name in new[] { "file_path", "path", "notebook_path" })
            {
                // The first of these that holds a non-empty string wins. A query is looked at only
                // when none of them does.
                if (json.RootElement.TryGetProperty(name, out JsonElement file)
                    && file.ValueKind == JsonValueKind.String)
                {
                    string? value = file.GetString();

                    if (!string.IsNullOrEmpty(value))
                    {
                        return FileNameOf(value);
                    }
                }
            }

            if (json.RootElement.TryGetProperty("query", out JsonElement query)
                && query.ValueKind == JsonValueKind.String)
            {
                string? value = query.GetString();

                if (!string.IsNullOrEmpty(value))
                {
                    // Queries longer than 40 characters are cut, so a 55-character query shows its
                    // first 40 followed by "…".
                    return value.Length > 40 ? value[..40] + "…" : value;
                }
            }
        }
        catch (JsonException)
        {
            // An input that is not JSON has nothing to describe.
        }

        return null;
    }

    /// <summary>
    /// The last part of a path when it has one, and the whole path when it
    /// is only a name. Both kinds of separator are taken, as Claude's
    /// Windows tools use either.
    /// </summary>
    public static string FileNameOf(string path)
    {
        // Trailing separators go first, so "src/Models/" yields "Models" rather than an empty
        // name.
        string trimmed = path.TrimEnd('/', '\\');
        int separator = trimmed.LastIndexOfAny(['/', '\\']);
        string name = trimmed[(separator + 1)..];

        // A path made only of separators, such as "/", trims to nothing and is returned whole.
        return name.Length > 0 ? name : path;
    }
}
