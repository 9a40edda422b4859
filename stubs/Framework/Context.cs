// Stand-in for the host framework's Agents.Drivers.Context namespace: where an owner item's runs
// take place and what they are told about it.
namespace TELTATRO.Agents.Drivers.Context;

/// <summary>The run context of the owner items of one kind.</summary>
public interface IAgentOwnerContextSource
{
	string OwnerKind { get; }

	Task<OwnerRunContext> Resolve(Guid ownerID, CancellationToken token);
}

/// <summary>An owner item's working folder, its context text, and any further folders its runs may use.</summary>
public sealed record OwnerRunContext(string WorkingDirectory, string ContextBody, IReadOnlyList<string> AdditionalDirectories);
