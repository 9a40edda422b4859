namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>Reads agent sessions.</summary>
public interface IAgentSessionQueries
{
    /// <summary>The owner's current session.</summary>
    Task<AgentSession> Current(AgentOwnerKey owner, CancellationToken token = default);

    /// <summary>The session with <paramref name="sessionID"/>.</summary>
    Task<AgentSession> ByID(Guid sessionID, CancellationToken token = default);

    /// <summary>The owner's sessions.</summary>
    Task<IReadOnlyList<AgentSessionSummary>> ForOwner(AgentOwnerKey owner, CancellationToken token = default);

    /// <summary>The session's messages.</summary>
    Task<IReadOnlyList<AgentSessionMessage>> Messages(Guid sessionID, CancellationToken token = default);
}
