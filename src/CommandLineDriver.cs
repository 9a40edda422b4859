using TELTATRO.Agents.Core;
using TELTATRO.Common;

namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>
/// The command-line driver: the program installed on the computer, started whenever the agent has something to do.
/// </summary>

public sealed class CommandLineDriver : AgentDriver
{
	public const string DriverCode = "claude-code";

	private readonly Sessions.IAgentSessionCoordinator _coordinator;
	private readonly ICommandLineAgentRunner _runner;

	public CommandLineDriver(Sessions.IAgentSessionCoordinator coordinator, ICommandLineAgentRunner runner)
	{
		_coordinator = coordinator;
		_runner = runner;
	}

	public override string Code => DriverCode;

	public override AgentDriverKind Kind => AgentDriverKind.CommandLine;

	public override ProfileDelivery DeliverProfile(Agent agent, string composedSystemPrompt)
	{
		return ProfileDelivery.InManagedBlock(composedSystemPrompt);
	}

	public override IReadOnlyList<ToolDefinition> SupplyTools(IReadOnlyList<ToolDefinition> hostTools)
	{
		return null;
	}

	/// <summary>
	/// A session can be resumed only on the computer and in the folder it ran in, and only while its last
	/// activity lies within thirty days.
	/// </summary>

	public override bool CanResume(AgentResumePoint resumePoint, AgentTurnEnvironment environment)
	{
		if (!Sessions.SessionResumeRule.MatchesEnvironment(resumePoint.SessionID, resumePoint.MachineName, resumePoint.WorkingDirectory, environment.MachineName, environment.WorkingDirectory))
		{
			return false;
		}
		DateTimeOffset? dateLastActivity = resumePoint.DateLastActivity;
		if (!dateLastActivity.HasValue)
		{
			return true;
		}
		DateTimeOffset asOf = environment.Now ?? DateTimeOffset.UtcNow;
		return asOf - dateLastActivity.GetValueOrDefault() < TimeSpan.FromDays(30);
	}

	/// <summary>
	/// Starts a single run and reads its events as they come.
	/// </summary>

	public IAsyncEnumerable<AgentEvent> Stream(CommandLineRunRequest request, CancellationToken token)
	{
		return _runner.Run(request, token);
	}

	public Task Send(AgentOwnerKey owner, string prompt, Agent agent, string composedSystemPrompt, CancellationToken token)
	{
		var packaging = DeliverProfile(agent, composedSystemPrompt);
		var profile = new Sessions.AgentTurnProfile(packaging.ManagedBlockBody, agent.DefaultModel, agent.Effort);
		return _coordinator.Send(owner, prompt, profile, token);
	}
}
