using System.Text.RegularExpressions;

namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>
/// One additional MCP server to register alongside the TELTATRO server.
/// </summary>
/// <remarks>
/// Three places must agree on an MCP tool's name and it is easy to get one of them wrong,
/// which fails silently: <c>claude</c> namespaces an MCP tool's name as
/// <c>mcp__&lt;serverName&gt;__&lt;tool&gt;</c>, the <c>--allowedTools</c> list that skips the
/// permission prompt must use that form or the prompt stays, and the server's own
/// <c>ListTools</c> must hand back the same bare name. Both the <c>--mcp-config</c> key this
/// declares and the allow list the driver builds use the one name, so neither has to be
/// spelled out elsewhere.
/// </remarks>
public sealed partial class ToolServer
{
    /// <summary>
    /// The shortest a tool timeout can be: <c>claude</c> ignores one under a second.
    /// </summary>
    public const int MinimumToolTimeoutMs = 1000;

    /// <summary>Builds a declared MCP server.</summary>
    /// <param name="name">
    /// The server name, a letter or digit followed by letters, digits, hyphens or
    /// underscores, with no double underscore and no trailing underscore: it has to be
    /// safe to embed in a tool name (<c>mcp__&lt;serverName&gt;__&lt;tool&gt;</c>) and in
    /// an <c>--allowedTools</c> entry.
    /// </param>
    /// <param name="executable">The executable launched as a stdio MCP server.</param>
    /// <param name="arguments">The arguments passed to the executable.</param>
    /// <param name="toolTimeout">
    /// How long <c>claude</c> waits for one MCP tool call before giving up, or null to
    /// leave claude's own default. At least one second when given.
    /// </param>
    public ToolServer(string name, string executable,
        IEnumerable<string> arguments = null, TimeSpan? toolTimeout = null)
    {
        // Checked here so a name that would split wrongly never reaches the --mcp-config key or an
        // --allowedTools entry.
        if (!IsValidName(name))
        {
            throw new ArgumentException(
                "A tool server name uses only letters, numbers, hyphens and underscores, "
                + "with no double underscore and no trailing underscore.",
                nameof(name));
        }
        // Whitespace alone counts as no executable.
        if (string.IsNullOrWhiteSpace(executable))
        {
            throw new ArgumentException("A tool server needs an executable path.", nameof(executable));
        }
        // Null skips the check and leaves claude's default. For example, 500 ms throws, while
        // exactly 1000 ms is accepted.
        if (toolTimeout is { } timeout
            && timeout.TotalMilliseconds < MinimumToolTimeoutMs)
        {
            throw new ArgumentOutOfRangeException(nameof(toolTimeout),
                $"The claude command-line tool ignores a limit under one second.");
        }

        Name        = name;
        Executable  = executable;
        // Copied into a new list, so later changes to the caller's sequence do not show here. Null
        // gives an empty list.
        Arguments   = [.. arguments ?? Enumerable.Empty<string>()];
        ToolTimeout = toolTimeout;
    }

    /// <summary>The server name <c>claude</c> sees; it namespaces every tool under it.</summary>
    public string Name
    {
        get;
    }

    /// <summary>The executable launched to serve this MCP server.</summary>
    public string Executable
    {
        get;
    }

    /// <summary>The arguments passed to the executable when launching.</summary>
    public IReadOnlyList<string> Arguments
    {
        get;
    }

    /// <summary>
    /// How long <c>claude</c> waits for a tool call to come back before giving up on it,
    /// or null to leave that to claude's own timeout.
    /// </summary>
    public TimeSpan? ToolTimeout
    {
        get;
    }

    /// <summary>
    /// true when <paramref name="name"/> is a usable server name: what must be safe to
    /// embed in both an MCP tool name (<c>mcp__&lt;serverName&gt;__&lt;tool&gt;</c>) and an
    /// <c>--allowedTools</c> entry.
    /// </summary>
    public static bool IsValidName(string name) =>
        !string.IsNullOrEmpty(name)
        && NamePattern().IsMatch(name)
        && !name.Contains("__", StringComparison.Ordinal)
        && !name.EndsWith('_');

    /// <summary>
    /// The first character must be a letter or digit, so a name never starts with a hyphen or
    /// underscore. The double-underscore and trailing-underscore rules are checked separately in
    /// IsValidName.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_-]*$")]
    private static partial Regex NamePattern();
}
