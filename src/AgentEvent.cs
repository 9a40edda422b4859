/*
 * Describes one event of an agent run: the positional parameters hold the common data, init-only
 * properties add tool-call details, and computed properties classify the event.
 */
namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>
/// A single happening in an agent run, whichever driver produced it.
/// </summary>
public sealed record AgentEvent(AgentEventKind Kind, DateTimeOffset At, string Text = null, string ToolName = null, string ToolInput = null, string SessionID = null, string Model = null, int? ExitCode = null, long? DurationMs = null, bool IsToolError = false)
{
	public string ToolUseID { get; init; }

	public string ToolInputJson { get; init; }

	public string ToolOutput { get; init; }

	public bool IsRetryable { get; init; }

	public string FinalText { get; init; }

	/// <summary>
	/// Only Completed, Failed and Cancelled count as terminal; any other kind is not.
	/// </summary>
	public bool IsTerminal => Kind is AgentEventKind.Completed or AgentEventKind.Failed or AgentEventKind.Cancelled;

	public string ToolServerName => McpToolName.ServerOf(ToolName);

	public string ToolShortName => McpToolName.ToolOf(ToolName);
}
