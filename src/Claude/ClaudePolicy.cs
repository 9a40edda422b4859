using TELTATRO.Agents.Core;
using System.Diagnostics;

namespace TELTATRO.Agents.Drivers.CommandLine.Claude;

/// <summary>
/// The operating policy handed to Claude Code: how the agent may act, what model it
/// runs, and the argument vector that arrangement reduces to.
/// </summary>
public sealed class ClaudePolicy
{
    /// <summary>The environment variable that caps how long Claude Code waits on background work in print mode.</summary>
    public const string BackgroundWaitCeilingEnvVar = "CLAUDE_CODE_PRINT_BG_WAIT_CEILING_MS";

    /// <summary>The ceiling set when the host does not carry one, in milliseconds.</summary>
    public const string BackgroundWaitCeilingMs = "600000";

    public const string DefaultExecutableName = "claude";

    public string ExecutableName { get; }
    public bool AllowFullAccess { get; }

    /// <summary>
    /// The prompt length (in characters) past which the prompt travels on standard input
    /// rather than as the <c>-p</c> operand.
    /// </summary>
    /// <remarks>
    /// The command line competes with the environment block for a limited size, and a
    /// long prompt can exceed it.
    /// </remarks>
    public int StdinPromptThreshold { get; init; }

    /// <summary>
    /// Whether this request sends its prompt on standard input rather than as the operand.
    /// </summary>
    /// <remarks>
    /// When this is true, <see cref="BuildArgs(CommandLineRunRequest)"/> ends with a bare
    /// <c>-p</c> and the caller writes the prompt to standard input.
    /// </remarks>
    public bool SendsPromptOnStandardInput(CommandLineRunRequest request) => request.Prompt.Length > StdinPromptThreshold;

    public ClaudePolicy(CommandLineRunSettings settings)
    {
        // A blank setting falls back to "claude". Trimming keeps stray whitespace out of the file
        // name that gets resolved.
        ExecutableName = string.IsNullOrWhiteSpace(settings.ExecutablePath)
            ? DefaultExecutableName
            : settings.ExecutablePath.Trim();
        AllowFullAccess = settings.AllowFullAccess;
    }

    private static readonly string[] _allowedTools =
        [
            // filesystem reads — no side effects
            "Read", "Glob", "Grep",

            // reads of the web
            "WebSearch", "WebFetch"
        ];

    private static readonly string[] _deleteCommands =
        [
            // the two shells' own removal verbs and their aliases
            "Remove-Item", "del", "erase", "rd", "rmdir", "rm", "ri",

            // rm by full path or past an alias
            "/usr/bin/rm", "/bin/rm", "command rm",

            // version-control routes to the same destructive outcomes
            "git clean", "git rm",

            // tools whose value — searching, copying — is independent of deletion,
            // yet each carries a flag that turns the invocation into removal
            "find", "robocopy", "robocopy.exe"
        ];

    /// <summary>The executable names Claude Code may resolve PowerShell under on Windows.</summary>
    private static readonly string[] _powerShellNames = ["powershell", "powershell.exe", "pwsh", "pwsh.exe"];

    /// <summary>
    /// PowerShell's switches for an encoded command, in the spellings guarded here.
    /// </summary>
    /// <remarks>
    /// An encoded command carries its script in base64, so a rule can only name the
    /// switch, never the payload.
    /// </remarks>
    private static readonly string[] _encodedCommandSwitches =
        ["-EncodedCommand", "-encodedcommand", "-e", "-E", "-ec", "-EC"];

    /// <summary>
    /// Spellings that hand a command line to another interpreter, where a rule on the
    /// outer command no longer sees the verb.
    /// </summary>
    private static readonly string[] _nestedInterpreterLaunches =
        new string[] {
            // cmd.exe, in both cases of the switch
            "cmd /c", "cmd /C", "cmd.exe /c", "cmd.exe /C",

            // PowerShell's -Command spellings
            "powershell -Command", "powershell -command", "powershell -c",
            "powershell.exe -Command", "powershell.exe -command", "powershell.exe -c",
            "pwsh -Command", "pwsh -command", "pwsh -c",
            "pwsh.exe -Command", "pwsh.exe -command", "pwsh.exe -c",

            // Bourne shells
            "bash -c", "sh -c"
        }
        // Every PowerShell name with every encoded-command switch.
        .Concat(_powerShellNames.SelectMany(name => _encodedCommandSwitches.Select(option => $"{name} {option}")))
        .ToArray();

    /// <summary>
    /// The agent's shell tools.
    /// </summary>
    private static readonly string[] _shellTools = ["Bash", "PowerShell"];

    /// <summary>
    /// Each guarded command becomes one rule per shell tool. "rm" yields "Bash(rm *)" and
    /// "PowerShell(rm *)", so there are twice as many rules as guarded commands.
    /// </summary>
    private static readonly string[] _guardedCommands =
        [
            .. _deleteCommands,
            .. _nestedInterpreterLaunches,
        ];

    private static readonly string[] _deleteRules =
        [
            .. _guardedCommands.Select(command => $"Bash({command} *)"),
            .. _guardedCommands.Select(command => $"PowerShell({command} *)"),
        ];

    /// <summary>
    /// Whole tools this arrangement keeps from the agent on every run.
    /// </summary>
    private static readonly string[] _alwaysDisallowedTools =
        [
            // subagents (Task is Agent's older name)
            "Agent", "Task",

            // notebook edits
            "NotebookEdit",
        ];

    /// <summary>The deny list of a run without a confirm tool: every guarded command and the whole tools above.</summary>
    private static readonly string[] _disallowedTools =
        [
            .. _deleteRules,
            .. _alwaysDisallowedTools,
        ];

    /// <summary>
    /// The argument vector the policy reduces to, for the request and the settings on
    /// which this driver was constructed.
    /// </summary>
    public IReadOnlyList<string> BuildArgs(CommandLineRunRequest request)
        => BuildArgs(request, toolServerConfigPath: null, permissionSettingsPath: null);

    /// <summary>
    /// The same vector, with the tool-server configuration file the request's servers were written to.
    /// </summary>
    public IReadOnlyList<string> BuildArgs(CommandLineRunRequest request, string? toolServerConfigPath)
        => BuildArgs(request, toolServerConfigPath, permissionSettingsPath: null);

    /// <summary>
    /// Whether the request's confirm tool is in use: never under full access, and only
    /// when one of the request's tool servers serves it.
    /// </summary>
    public bool UsesConfirmTool(CommandLineRunRequest request)
        => !AllowFullAccess
        && request.ConfirmTool is { } confirm
        && request.ToolServers.Any(server => string.Equals(server.Name, confirm.ServerName, StringComparison.Ordinal));

    /// <summary>
    /// The deny rules for the guarded commands, in both shell tools' spellings.
    /// </summary>
    public static IReadOnlyList<string> DeleteCommandRules => _deleteRules;

    /// <summary>
    /// A read rule for an absolute path in the <c>//</c>-rooted form — forward slashes,
    /// and a Windows drive letter lowercased with its colon dropped.
    /// </summary>
    public static string ReadDenyRule(string absolutePath)
    {
        // "C:\Users\x" becomes "c/Users/x" and then "Read(//c/Users/x)". "/etc/hosts" becomes
        // "Read(//etc/hosts)": the leading slashes are trimmed so the result never has three.
        var path = absolutePath.Replace('\\', '/');
        if (path.Length >= 2 && path[1] == ':' && char.IsAsciiLetter(path[0]))
            path = char.ToLowerInvariant(path[0]) + path[2..];
        return "Read(//" + path.TrimStart('/') + ")";
    }

    /// <summary>
    /// The same vector, with the account's tool servers attached when the request names any.
    /// </summary>
    /// <remarks>
    /// <c>--mcp-config</c> attaches the servers for this invocation only. A file path is
    /// required exactly when the request names a server.
    /// </remarks>
    public IReadOnlyList<string> BuildArgs(
        CommandLineRunRequest request,
        string? toolServerConfigPath,
        string? permissionSettingsPath)
    {
        // Both checks run before any argument is built, so a missing file throws instead of
        // producing a vector with a flag and no path.
        var attachServers = request.ToolServers.Count > 0;
        if (attachServers && string.IsNullOrWhiteSpace(toolServerConfigPath))
            throw new InvalidOperationException(
                "The request names tool servers, so its configuration file must be written first.");

        // A confirm tool is consulted through a permission settings file of its own.
        var attachConfirmTool = UsesConfirmTool(request);
        if (attachConfirmTool && string.IsNullOrWhiteSpace(permissionSettingsPath))
            throw new InvalidOperationException(
                "The request names a confirm tool, so its permission settings file must be written first.");

        var args = new List<string>();

        // ---- How the agent may act. ----

        if (AllowFullAccess)
        {
            // Under full access no allow or deny lists are passed at all. The extra rules from the
            // request are ignored, and UsesConfirmTool is false.
            args.Add("--dangerously-skip-permissions");
        }
        else
        {
            // Edits are accepted; beyond that, only the allowed tools run and the
            // guarded commands are denied.
            args.Add("--permission-mode");
            args.Add("acceptEdits");
            args.Add("--allowedTools");
            args.AddRange(_allowedTools);
            // With a confirm tool, Bash and PowerShell are left off the allow list so their calls
            // are not pre-approved.
            if (!attachConfirmTool)
                args.AddRange(_shellTools);
            // Each of the request's tool servers gets one allow rule.
            args.AddRange(request.ToolServers.Select(server => McpToolName.AllowRule(server.Name)));
            // Blank patterns are dropped, and the rest are trimmed before being de-duplicated. "
            // X" and "X" end up as a single argument.
            args.AddRange(request.ExtraAllowedTools
                .Where(pattern => !string.IsNullOrWhiteSpace(pattern))
                .Select(pattern => pattern.Trim())
                .Distinct(StringComparer.Ordinal));

            args.Add("--disallowedTools");
            // A confirm-tool run denies only whole tools here. The guarded-command rules appear
            // instead in ConfirmToolAskRules, alongside the shell tools.
            args.AddRange(attachConfirmTool ? _alwaysDisallowedTools : _disallowedTools);
            args.AddRange(request.ExtraDisallowedTools
                .Where(rule => !string.IsNullOrWhiteSpace(rule))
                .Select(rule => rule.Trim())
                .Distinct(StringComparer.Ordinal));

            if (attachConfirmTool)
            {
                // The shell tools are not pre-allowed here: the settings file's rules
                // send them to the confirm tool, which answers as the permission prompt.
                args.Add("--settings");
                args.Add(permissionSettingsPath!);
                args.Add("--permission-prompt-tool");
                // Both are non-null at this point: UsesConfirmTool checked ConfirmTool, and the
                // guard above checked the settings path.
                args.Add(request.ConfirmTool!.FullName);
            }
        }

        // ---- Tool servers. ----

        if (attachServers)
        {
            args.Add("--mcp-config");
            // Non-blank here, because the check at the top throws otherwise.
            args.Add(toolServerConfigPath!);
        }

        // ---- The format this application reads. ----

        args.Add("--output-format");
        // ClaudeStreamLineParser reads this line-per-event JSON format.
        args.Add("stream-json");
        args.Add("--verbose");

        // A known alias resolves to its latest model; every other name passes through
        // untouched and Claude Code resolves it.
        var model = string.IsNullOrWhiteSpace(request.Model)
            ? null
            : ClaudeModels.ResolveKnownLatest(request.Model.Trim());
        if (model is not null)
        {
            args.Add("--model");
            args.Add(model);
        }

        // An effort Claude Code does not accept ends the run before it starts, so only
        // known values are passed, and none on a model without an effort setting.
        var effort = string.IsNullOrWhiteSpace(request.Effort) ? null : request.Effort.Trim();
        // The effort check uses the model after alias resolution. With no model requested, any
        // known effort passes. Given "High", a sonnet model gets "--effort high", while a model
        // name containing "haiku" gets no effort argument.
        if (effort is not null && _validEfforts.Contains(effort) && ModelSupportsEffort(model))
        {
            args.Add("--effort");
            args.Add(effort.ToLowerInvariant());
        }

        if (!string.IsNullOrWhiteSpace(request.ResumeSessionID))
        {
            args.Add("--resume");
            args.Add(request.ResumeSessionID.Trim());
        }

        // Directories beyond the working one the agent may use. Blank entries are skipped.
        foreach (var directory in request.AdditionalDirectories.Where(d => !string.IsNullOrWhiteSpace(d)))
        {
            args.Add("--add-dir");
            args.Add(directory);
        }

        // The prompt is the operand of the print switch and ends the argument vector.
        // A prompt past the threshold is omitted and travels on standard input instead;
        // see <see cref="SendsPromptOnStandardInput"/>.
        args.Add("-p");
        // The comparison is strict, so a prompt exactly at the threshold stays on the command
        // line. The threshold is 0 unless initialised, which sends every non-empty prompt to
        // standard input. "-p" is appended either way.
        if (!SendsPromptOnStandardInput(request))
            args.Add(request.Prompt);

        return args;
    }

    /// <summary>
    /// Sets the background-wait ceiling in the child's environment, unless the
    /// environment already carries one.
    /// </summary>
    public void ApplyEnvironment(ProcessStartInfo info)
    {
        // The environment of a ProcessStartInfo starts as a copy of this process's environment, so
        // a ceiling set on the host is kept.
        if (info.Environment.ContainsKey(BackgroundWaitCeilingEnvVar))
            return;
        info.Environment[BackgroundWaitCeilingEnvVar] = BackgroundWaitCeilingMs;
    }

    /// <summary>
    /// Whether the model takes an effort level — every model but the haiku ones, and
    /// an unnamed model is given the benefit of the doubt.
    /// </summary>
    private static bool ModelSupportsEffort(string? model)
        => model is null
        || !model.Contains("haiku", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matching ignores case, so "HIGH" is accepted and then lowercased when passed on.
    /// </summary>
    private static readonly HashSet<string> _validEfforts = new(StringComparer.OrdinalIgnoreCase)
    {
        // Every value passed on as an effort level.
        "low", "medium", "high", "xhigh", "max"
    };

    /// <summary>The rules a confirm-tool run asks about: every shell call, and each guarded command.</summary>
    public static IReadOnlyList<string> ConfirmToolAskRules { get; } =
        [.. _shellTools, .. _deleteRules];
}
