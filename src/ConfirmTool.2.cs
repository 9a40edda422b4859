using System.Text;
using System.Text.Json;

namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>
/// The confirm tool's answer to <c>claude</c>: an <i>allow</i> runs the tool with the
/// input in <c>updatedInput</c>, a <i>deny</i> does not run it and says why.
/// </summary>
public sealed class ConfirmToolAnswer
{
    /// <summary>The words used when the caller does not say why.</summary>
    public const string DefaultDenyMessage = "The user did not confirm this, so it was not run.";

    /// <summary>
    /// The constructor is private, so Allow and Deny are the only ways to build an answer. An allow
    /// therefore always carries an input, and a deny always carries a message.
    /// </summary>
    private ConfirmToolAnswer(bool isAllowed, string message, JsonElement? updatedInput)
    {
        IsAllowed   = isAllowed;
        Message     = message;
        UpdatedInput = updatedInput;
    }

    /// <summary>true for an <i>allow</i>, false for a <i>deny</i>.</summary>
    public bool IsAllowed
    {
        get;
    }

    /// <summary>The grounds for a <i>deny</i>, or null for an <i>allow</i>.</summary>
    public string Message
    {
        get;
    }

    /// <summary>
    /// The input claude runs with on an <i>allow</i>, or null for a <i>deny</i>.
    /// </summary>
    public JsonElement? UpdatedInput
    {
        get;
    }

    /// <summary>
    /// An answer that runs the tool exactly as the model asked: the same input, with no
    /// rewrite.
    /// </summary>
    /// <param name="request">The request being answered.</param>
    public static ConfirmToolAnswer Allow(ConfirmToolRequest request) =>
        new(true, null, request.Input);

    /// <summary>An answer that does not run the tool, with the grounds for it.</summary>
    /// <param name="message">
    /// The grounds for the deny; <see cref="DefaultDenyMessage"/> when not given.
    /// </param>
    public static ConfirmToolAnswer Deny(string message = null) =>
        new(false,
            string.IsNullOrWhiteSpace(message) ? DefaultDenyMessage : message,
            null);

    /// <summary>The body the tool writes back to <c>claude</c>.</summary>
    public string ToJson()
    {
        using MemoryStream stream = new();
        // The writer is disposed before the stream is read. Disposing flushes its buffered bytes,
        // so reading the stream inside this block could return a cut-off body.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("behavior", IsAllowed ? "allow" : "deny");
            if (IsAllowed)
            {
                writer.WritePropertyName("updatedInput");
                // Only Allow sets IsAllowed, and it always passes the request's input, so Value
                // has a value here.
                UpdatedInput.Value.WriteTo(writer);
            }
            else
            {
                writer.WriteString("message", Message);
            }
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}

/// <summary>
/// What <c>claude</c> asks the tool: may this tool be used with this input.
/// </summary>
public sealed class ConfirmToolRequest
{
    /// <summary>Builds a request, cloning the input so the source may go.</summary>
    public ConfirmToolRequest(string toolName, JsonElement input, string toolUseID = null)
    {
        ToolName  = toolName;
        // A JsonElement reads from its document's buffer. The clone lets this request outlive that
        // document.
        Input     = input.Clone();
        ToolUseID = toolUseID;
    }

    /// <summary>The tool's own name, the same word an allow rule names it by.</summary>
    public string ToolName
    {
        get;
    }

    /// <summary>
    /// The input the model wants the tool to run with: the command for a shell, the file
    /// for an edit.
    /// </summary>
    public JsonElement Input
    {
        get;
    }

    /// <summary>
    /// claude's own handle for this tool use, or null when it was not given.
    /// </summary>
    public string ToolUseID
    {
        get;
    }

    /// <summary>
    /// The input's <c>command</c> string, or null when the input has none.
    /// </summary>
    public string Command
    {
        get
        {
            // Returns null, not an exception, when the input is not an object or its command is a
            // number, null or array.
            return Input.ValueKind == JsonValueKind.Object
                && Input.TryGetProperty("command", out JsonElement command)
                && command.ValueKind == JsonValueKind.String
                ? command.GetString()
                : null;
        }
    }

    /// <summary>The request as claude sent it.</summary>
    public static ConfirmToolRequest FromArguments(JsonElement arguments)
    {
        // Only tool_name is required. A non-object or a missing or non-string tool_name is
        // rejected.
        if (arguments.ValueKind != JsonValueKind.Object
            || !arguments.TryGetProperty("tool_name", out JsonElement toolName)
            || toolName.ValueKind != JsonValueKind.String)
        {
            throw new FormatException("A confirm request carries a tool_name string.");
        }

        // A missing input becomes an empty object, so an allow still writes an object for
        // updatedInput. An input that is present but not an object is passed on unchanged.
        JsonElement input  = arguments.TryGetProperty("input", out JsonElement rawInput)
            ? rawInput
            : JsonDocument.Parse("{}").RootElement;
        // A non-string tool_use_id is treated as absent.
        string      useID  = arguments.TryGetProperty("tool_use_id", out JsonElement rawUse)
                          && rawUse.ValueKind == JsonValueKind.String
            ? rawUse.GetString()
            : null;
        return new(toolName.GetString(), input, useID);
    }
}
