namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>One poll's worth of a run's progress.</summary>
/// <param name="Owner">
/// Who owns the run the snapshot was taken from.
/// </param>
/// <param name="SessionID">
/// The conversation the run is appending to, or an empty guid until the background
/// task has resolved one.
/// </param>
/// <param name="StartedAt">When the run started.</param>
/// <param name="Events">What the run has produced since the history was last reset.</param>
/// <param name="IsRunning">
/// false once the run has ended.
/// </param>
public sealed record AgentRunSnapshot(
    AgentOwnerKey Owner,
    Guid          SessionID,
    DateTimeOffset StartedAt,
    IReadOnlyList<AgentEvent> Events,
    bool          IsRunning);
