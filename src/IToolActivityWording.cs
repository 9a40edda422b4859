namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>Sentences that tell the user what a tool call is doing.</summary>
public interface IToolActivityWording
{
    /// <summary>What the tool call is doing.</summary>
    string Describe(string toolName, string toolInput);

    /// <summary>That the tool call failed, with <paramref name="message"/>.</summary>
    string Failed(string toolName, string toolInput, string message);
}
