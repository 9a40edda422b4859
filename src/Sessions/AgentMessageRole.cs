namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>Who a session message is from.</summary>
public enum AgentMessageRole
{
    /// <summary>The user.</summary>
    User,

    /// <summary>The agent.</summary>
    Assistant,

    /// <summary>The system.</summary>
    System,

    /// <summary>A tool.</summary>
    Tool,
}
