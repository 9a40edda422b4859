namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>Changes to agent sessions.</summary>
public interface IAgentSessionCommands
{
    /// <summary>Save <paramref name="session"/>.</summary>
    Task<AgentSession> Save(AgentSession session, CancellationToken token = default);

    /// <summary>Make the session its owner's current one.</summary>
    Task MakeCurrent(Guid sessionID, CancellationToken token = default);

    /// <summary>Add <paramref name="message"/> to its session.</summary>
    Task AppendMessage(AgentSessionMessage message, CancellationToken token = default);

    /// <summary>Record the command-line tool's own session id and the model it reported.</summary>
    Task SetCommandLineSessionID(
        Guid sessionID,
        string commandLineSessionID,
        string reportedModel,
        CancellationToken token = default);

    /// <summary>Record the session's last activity.</summary>
    Task TouchLastActivity(Guid sessionID, DateTimeOffset at, CancellationToken token = default);

    /// <summary>Delete the session.</summary>
    Task Delete(Guid sessionID, CancellationToken token = default);
}
