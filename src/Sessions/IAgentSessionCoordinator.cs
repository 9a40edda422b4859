namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>Runs turns of an owner's conversation.</summary>
public interface IAgentSessionCoordinator
{
    /// <summary>Send <paramref name="prompt"/> to the owner's agent.</summary>
    Task Send(AgentOwnerKey owner, string prompt, CancellationToken token);

    /// <summary>Send <paramref name="prompt"/> to the owner's agent with <paramref name="profile"/>.</summary>
    Task Send(AgentOwnerKey owner, string prompt, AgentTurnProfile profile, CancellationToken token);

    /// <summary>Cancel the owner's run.</summary>
    void Cancel(AgentOwnerKey owner);

    /// <summary>Cancel every run.</summary>
    void CancelAll();

    /// <summary>Start a new chat for the owner.</summary>
    Task NewChat(AgentOwnerKey owner);

    /// <summary>The owner's conversation, made if there is none.</summary>
    Task<Guid> EnsureConversation(AgentOwnerKey owner, CancellationToken token);

    /// <summary>Whether the owner has a run going.</summary>
    bool IsRunning(AgentOwnerKey owner);

    /// <summary>The state of the owner's run.</summary>
    AgentRunSnapshot Snapshot(AgentOwnerKey owner);

    /// <summary>Raised for each event of a run.</summary>
    event Action<AgentOwnerKey, AgentEvent> EventReceived;
}
