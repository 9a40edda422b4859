namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>What an event from a command-line run reports.</summary>
public enum AgentEventKind
{
    /// <summary>The run has started.</summary>
    Started,

    /// <summary>Text from the agent.</summary>
    Text,

    /// <summary>The agent called a tool.</summary>
    ToolCall,

    /// <summary>A tool call returned.</summary>
    ToolResult,

    /// <summary>The run finished.</summary>
    Completed,

    /// <summary>The run failed.</summary>
    Failed,

    /// <summary>The run was cancelled.</summary>
    Cancelled,
}
