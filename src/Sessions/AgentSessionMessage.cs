namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>One message of a session, in order.</summary>
public class AgentSessionMessage
{
    /// <summary>The session the message belongs to.</summary>
    public Guid SessionID
    {
        get;
        set;
    }

    /// <summary>The position of the message in the session.</summary>
    public int Sequence
    {
        // Orders messages within one session. Messages from different sessions are not compared by
        // it.
        get;
        set;
    }

    /// <summary>Whether the message is the person's or the agent's.</summary>
    public AgentMessageRole Role
    {
        get;
        set;
    }

    /// <summary>
    /// The message content: the prompt as typed, or the agent's reply.
    /// </summary>
    public string Text
    {
        get;
        // Starts empty rather than null.
        set;
    } = "";

    /// <summary>When the message was recorded.</summary>
    public DateTimeOffset Timestamp
    {
        get;
        set;
    }

    /// <summary>
    /// Who produced the message, or null when that was not recorded.
    /// </summary>
    public AgentMessageFrom From
    {
        get;
        set;
    }
}
