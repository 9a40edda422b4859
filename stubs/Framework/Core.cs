// Stand-in for the host framework's Core namespace: the agent manager's driver contract and the
// types it hands a driver, with only the members the command line driver uses.
namespace TELTATRO.Agents.Core;

/// <summary>The item an agent conversation belongs to: its kind and its id.</summary>
public readonly record struct AgentOwnerKey(string Kind, Guid ID)
{
	public override string ToString() => $"{Kind} {ID}";
}

public enum AgentDriverKind
{
	CommandLine,
}

/// <summary>A way of running an agent, which the agent manager finds among its drivers.</summary>
public abstract class AgentDriver
{
	public abstract string Code { get; }

	public abstract AgentDriverKind Kind { get; }

	public abstract ProfileDelivery DeliverProfile(Agent agent, string composedSystemPrompt);

	public abstract IReadOnlyList<ToolDefinition> SupplyTools(IReadOnlyList<ToolDefinition> hostTools);

	public abstract bool CanResume(AgentResumePoint resumePoint, AgentTurnEnvironment environment);
}

/// <summary>How a driver takes an agent's composed system prompt.</summary>
public sealed record ProfileDelivery(string ManagedBlockBody)
{
	public static ProfileDelivery InManagedBlock(string body) => new(body);
}

/// <summary>An agent's own settings.</summary>
public class Agent
{
	public string DefaultModel { get; set; }

	public string Effort { get; set; }
}

/// <summary>A tool the host offers; the command line driver supplies none.</summary>
public sealed class ToolDefinition
{
}

/// <summary>Where and when a stored conversation last ran.</summary>
public sealed record AgentResumePoint(string SessionID, string MachineName, string WorkingDirectory, DateTimeOffset? DateLastActivity);

/// <summary>Where a turn is about to run.</summary>
public sealed record AgentTurnEnvironment(string MachineName, string WorkingDirectory, DateTimeOffset? Now = null);

/// <summary>The Claude model names the host knows.</summary>
public static class ClaudeModels
{
	private static readonly Dictionary<string, string> _latest = new(StringComparer.OrdinalIgnoreCase)
	{
		["opus"] = "claude-opus-4-5",
		["sonnet"] = "claude-sonnet-4-5",
		["haiku"] = "claude-haiku-4-5",
	};

	/// <summary>The newest model of a known alias's family; any other name unchanged.</summary>
	public static string ResolveKnownLatest(string model) =>
		_latest.TryGetValue(model, out var latest) ? latest : model;
}
