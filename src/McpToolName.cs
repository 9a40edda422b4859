namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>
/// The form claude <c>--print</c> uses for an MCP tool: <c>mcp__&lt;server-name&gt;__&lt;tool-name&gt;</c>.
/// Both this driver and a server agree on the word, so an <c>--allowedTools</c>/<c>--disallowedTools</c>
/// entry names a server agent's own tool; a bare name never matches an MCP tool.
/// </summary>
public static class McpToolName
{
    /// <summary>
    /// The double underscore after mcp is part of claude's form, not a separator chosen here.
    /// </summary>
    private const string Prefix    = "mcp__";
    private const string Separator = "__";

    /// <summary>The rule that allows or denies every tool one MCP server exposes.</summary>
    /// <param name="serverName">The server name the driver registers the process under.</param>
    public static string AllowRule(string serverName) => Prefix + serverName;

    /// <summary>The rule that names one tool of one MCP server.</summary>
    /// <param name="serverName">The server name the driver registers.</param>
    /// <param name="toolName">One tool on that server, as the server advertises it.</param>
    public static string Rule(string serverName, string toolName) =>
        Prefix + serverName + Separator + toolName;

    /// <summary>true when the full tool name is an MCP tool, for example <c>mcp__agents__list_agents</c>.</summary>
    public static bool IsMcp(string fullName) =>
        fullName != null && fullName.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>The server part of a full MCP tool name, or null when the name is not MCP.</summary>
    public static string ServerOf(string fullName) => TrySplit(fullName, out string server, out _)
        ? server
        : null;

    /// <summary>The tool part of a full MCP tool name, or null when the name is not MCP.</summary>
    public static string ToolOf(string fullName) => TrySplit(fullName, out _, out string tool)
        ? tool
        : null;

    private static bool TrySplit(string fullName, out string server, out string tool)
    {
        // On failure the outs hold empty strings. Callers go by the return value, and the public
        // methods turn a failure into null.
        server = "";
        tool = "";
        if (!IsMcp(fullName))
        {
            return false;
        }
        string rest  = fullName[Prefix.Length..];
        // The split is at the first "__", so a tool part may contain "__" but a server part
        // cannot. For "a___b" the server would be "a" and the tool "_b". That is why ToolServer
        // rejects a trailing underscore.
        int    split = rest.IndexOf(Separator, StringComparison.Ordinal);
        // Rejects an empty server or tool. For "mcp__agents__list_agents", rest is
        // "agents__list_agents", split is 6, the server is "agents" and the tool "list_agents".
        // "mcp____x" and "mcp__agents__" both fail.
        if (split <= 0 || split + Separator.Length >= rest.Length)
        {
            return false;
        }
        server = rest[..split];
        tool   = rest[(split + Separator.Length)..];
        return true;
    }
}
