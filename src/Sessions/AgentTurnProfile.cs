using System.Collections.Generic;
using TELTATRO.Agents.Drivers;

namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>How a Claude conversation is launched for one turn: a system-prompt file source plus
/// <c>--model</c> and <c>--effort</c>. Claude is the only CLI driver with launch-time model and
/// reasoning selection; <c>null</c> means "use each persona's own" / "use the CLI's default",
/// so a thread driven without a profile runs exactly as before.</summary>
public sealed record AgentTurnProfile(
    string SystemPrompt,
    string? Model = null,
    string? Effort = null)
{
    /// <summary>The persona this turn runs as.</summary>
    public string? PersonaName { get; init; }

    /// <summary>Configuration tools this turn is additionally refused (pool sessions only).
    /// Carried per turn rather than read off the driver so each call site sees one
    /// complete statement of what the process is permitted.</summary>
    public IReadOnlyList<string>? ExtraDisallowedTools { get; init; }

    /// <summary>Tools this turn is additionally auto-approved besides the standard set
    /// (pool sessions only).</summary>
    public IReadOnlyList<string>? ExtraAllowedTools { get; init; }

    /// <summary>Text spliced ahead of this turn's prompt. Not carried into
    /// <c>SystemPrompt</c>, so the preamble belongs to the turn.</summary>
    public string? PromptPreamble { get; init; }

    /// <summary>Who this turn runs on behalf of.</summary>
    public AgentMessageFrom From { get; init; }
}
