using TELTATRO.Agents.Core;
using System.Text.Json;

namespace TELTATRO.Agents.Drivers.CommandLine.Claude;

/// <summary>
/// Turns Claude Code's <c>--output-format stream-json</c> lines into
/// <see cref="AgentEvent"/>s, parsed statefully so a tool result found later in the stream
/// arrives already named after the server that owned the call.
/// </summary>
public sealed class ClaudeStreamLineParser
{
    /// <summary>
    /// Event types that carry nothing the application acts on, dropped before they
    /// reach a transcript.
    /// </summary>
    private static readonly HashSet<string> _silencedTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "rate_limit_event",
        "ping",
        "heartbeat",
        "tool_progress",
    };

    /// <summary>
    /// Truncate keeps max − 1 characters and adds "…", so output is at most exactly these lengths.
    /// A 500-character failure becomes 399 characters plus the ellipsis.
    /// </summary>
    private const int ToolInputMaxLength = 300;
    private const int ToolResultMaxLength = 300;
    private const int FailureMaxLength = 400;

    /// <summary>The bracketed stand-in for an image content block in a tool result.</summary>
    private const string ImagePlaceholder = "[image]";

    // MARK: - Stateful mcp pairing

    private readonly TimeProvider _clock;

    /// <summary>
    /// The failure text for a failed result that carries no wording of its own — the
    /// persona's name at sentence start, followed by "reported an error".
    /// </summary>
    private readonly string _reportedErrorText;

    /// <summary>
    /// Creates a parser that stamps events with <paramref name="clock"/> and names
    /// <paramref name="personaName"/> in the failure it reports for a result without text.
    /// </summary>
    public ClaudeStreamLineParser(TimeProvider? clock = null, string personaName = "the agent")
    {
        // The clock can be injected so event timestamps are reproducible.
        _clock = clock ?? TimeProvider.System;
        _reportedErrorText = CommandLineDriverOptions.AtSentenceStart(personaName) + " reported an error";
    }

    /// <summary>
    /// Tool-use ids awaiting a result, mapped to the full tool name so a later <c>tool_result</c>
    /// is tagged as an mcp result. Ordinal-compared.
    /// </summary>
    private readonly Dictionary<string, string> _mcpCalls = new(StringComparer.Ordinal);

    public IReadOnlyList<AgentEvent> Parse(string line)
    {
        var events = new List<AgentEvent>();
        if (string.IsNullOrWhiteSpace(line))
            return events;

        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            // Valid JSON that is not an object, such as an array or a number, is passed through
            // raw as a ToolResult.
            if (root.ValueKind != JsonValueKind.Object)
            {
                events.Add(Make(AgentEventKind.ToolResult, text: line));
                return events;
            }

            var type = StringProperty(root, "type");

            // Silenced by event type alone.
            if (type is not null && _silencedTypes.Contains(type))
                return events;

            // And silenced by any "heartbeat": true payload.
            if (root.TryGetProperty("heartbeat", out var heartbeat)
                && heartbeat.ValueKind == JsonValueKind.True)
                return events;

            switch (type)
            {
                case "system":
                    ParseSystem(root, events);
                    break;
                case "assistant":
                    ParseAssistant(root, events);
                    break;
                case "user":
                    ParseUser(root, events);
                    break;
                case "result":
                    ParseResult(root, events);
                    break;
                default:
                    // Anything else is kept, tagged with its type.
                    events.Add(Make(AgentEventKind.ToolResult, text: $"[{type ?? "no-type"}] {line}"));
                    break;
            }
        }
        catch (JsonException)
        {
            // Unparseable text that starts like JSON is treated as broken structured output
            // (ToolResult). Anything else is plain text from the tool.
            var trimmed = line.TrimStart();
            var isStructured = trimmed.Length > 0 && (trimmed[0] == '{' || trimmed[0] == '[');
            events.Add(Make(isStructured ? AgentEventKind.ToolResult : AgentEventKind.Text, text: line));
        }

        return events;
    }

    private void ParseSystem(JsonElement root, List<AgentEvent> events)
    {
        // Only "init" is surfaced; other system messages such as hook life-cycle
        // messages would drown out the conversation.
        if (StringProperty(root, "subtype") != "init") return;
        events.Add(Make(
            AgentEventKind.Started,
            sessionID: StringProperty(root, "session_id"),
            model: StringProperty(root, "model")));
    }

    private void ParseAssistant(JsonElement root, List<AgentEvent> events)
    {
        foreach (var block in ContentBlocks(root))
        {
            var blockType = StringProperty(block, "type");
            if (blockType is "text")
            {
                var text = StringProperty(block, "text");
                if (!string.IsNullOrWhiteSpace(text))
                    events.Add(Make(AgentEventKind.Text, text: text));
            }
            else if (blockType is "tool_use")
            {
                var name = StringProperty(block, "name") ?? "?";
                var toolUseID = StringProperty(block, "id");
                // The raw input is kept whole for mcp calls. Other calls keep only the truncated
                // preview.
                var rawInput = block.TryGetProperty("input", out var inputElement) ? inputElement.GetRawText() : "";
                var isMcp = McpToolName.IsMcp(name);

                // A call without an id cannot be paired with its result. A repeated id overwrites
                // the earlier name.
                if (isMcp && toolUseID is not null)
                    _mcpCalls[toolUseID] = name; // the result arrives in a later line

                events.Add(Make(AgentEventKind.ToolCall, toolName: name, toolInput: Truncate(rawInput, ToolInputMaxLength),
                    toolUseID: toolUseID, toolInputJson: isMcp ? rawInput : null));
            }
        }
    }

    private void ParseUser(JsonElement root, List<AgentEvent> events)
    {
        foreach (var block in ContentBlocks(root))
        {
            if (StringProperty(block, "type") != "tool_result") continue;
            // content is a plain string, or a list of blocks that need joining. Image
            // blocks are not text; they show as the image placeholder, so a result that
            // was an image is not mistaken for an empty one.
            var parts = new List<string>();
            if (block.TryGetProperty("content", out var content))
            {
                if (content.ValueKind == JsonValueKind.Array)
                    parts.AddRange(content.EnumerateArray().Select(ToolResultPartText).OfType<string>());
                else
                    parts.Add(content.ValueKind == JsonValueKind.String ? content.GetString() ?? "" : content.GetRawText());
            }
            // The preview and the full output join parts differently. For the parts "a\nb" and
            // "[image]", the preview text is "a" (the first line of "a\nb | [image]"), while the
            // full output is "a\nb\n[image]".
            var joined = string.Join(" | ", parts);
            var fullContent = string.Join("\n", parts);
            var firstLine = joined.Split('\n').First().TrimEnd('\r');

            var isError = block.TryGetProperty("is_error", out var errorFlag) && errorFlag.ValueKind == JsonValueKind.True;
            var toolUseID = StringProperty(block, "tool_use_id");
            // Only results of remembered mcp calls carry a tool name and full output. Every other
            // result is the one-line preview alone.
            var mcpName = toolUseID is not null && _mcpCalls.TryGetValue(toolUseID, out var n) ? n : null;

            events.Add(Make(AgentEventKind.ToolResult,
                text: Truncate(firstLine, ToolResultMaxLength),
                toolName: mcpName,
                isToolError: isError,
                toolUseID: toolUseID,
                toolOutput: mcpName is null ? null : fullContent));
        }
    }

    /// <summary>One text part of a tool result's block list, or the marker a non-text part stands in for.</summary>
    /// <remarks>
    /// A <c>null</c> return is a part that is not an object or is neither text nor an
    /// image; such parts are dropped.
    /// </remarks>
    private static string? ToolResultPartText(JsonElement part)
    {
        if (part.ValueKind != JsonValueKind.Object) return null;
        return StringProperty(part, "type") switch
        {
            "text" => StringProperty(part, "text") ?? "",
            "image" => ImagePlaceholder,
            _ => null,
        };
    }

    private void ParseResult(JsonElement root, List<AgentEvent> events)
    {
        // A result is a failure when is_error is set, or when its subtype starts with
        // "error" (such as error_max_turns) even though is_error is not.
        bool isError;
        // An explicit true decides the matter. A false or missing flag falls through to the
        // subtype test.
        if (root.TryGetProperty("is_error", out var isErrorElement) && isErrorElement.ValueKind == JsonValueKind.True)
            isError = true;
        else
        {
            var subtype = StringProperty(root, "subtype");
            isError = subtype is not null && subtype.StartsWith("error", StringComparison.OrdinalIgnoreCase);
        }

        var result = StringProperty(root, "result") ?? "";
        if (isError)
        {
            events.Add(Make(AgentEventKind.Failed,
                text: string.IsNullOrWhiteSpace(result)
                    ? _reportedErrorText
                    : Truncate(result, FailureMaxLength)));
        }
        else
        {
            // A duration is reported only when it is an integer in long range. A fractional value
            // such as 12.5 gives null.
            long? durationMs = root.TryGetProperty("duration_ms", out var durationElement)
                && durationElement.ValueKind == JsonValueKind.Number
                && durationElement.TryGetInt64(out var d) ? d : (long?)null;
            events.Add(Make(AgentEventKind.Completed, durationMs: durationMs));
        }
    }

    /// <summary>Yields each object element of <c>message.content</c>.</summary>
    private static IEnumerable<JsonElement> ContentBlocks(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object)
            return [];
        if (!message.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return [];
        return content.EnumerateArray().Where(block => block.ValueKind == JsonValueKind.Object);
    }

    private static string? StringProperty(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var property) || property.ValueKind != JsonValueKind.String)
            return null;
        return property.GetString();
    }

    private AgentEvent Make(
        AgentEventKind kind,
        string? text = null,
        string? toolName = null,
        string? toolInput = null,
        string? sessionID = null,
        string? model = null,
        long? durationMs = null,
        bool isToolError = false,
        string? toolUseID = null,
        string? toolInputJson = null,
        string? toolOutput = null)
        => new(kind, At: _clock.GetUtcNow(), Text: text, ToolName: toolName, ToolInput: toolInput,
            SessionID: sessionID, Model: model, DurationMs: durationMs, IsToolError: isToolError)
            { ToolUseID = toolUseID, ToolInputJson = toolInputJson, ToolOutput = toolOutput };

    private static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // For max 300, a 301-character string becomes 299 characters plus "…". Both empty and null
        // return an empty string.
        return text.Length > max ? $"{text[..(max - 1)]}…" : text;
    }
}
