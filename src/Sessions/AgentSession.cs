namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>One chat session: the owner's whole conversation thread.</summary>
public class AgentSession
{
    /// <summary>The unique identifier.</summary>
    public Guid ID
    {
        get;
        set;
    }

    /// <summary>Who owns and may see the session.</summary>
    public AgentOwnerKey Owner
    {
        get;
        set;
    }

    /// <summary>
    /// The claude session identifier, persisted once the driver has it, so the
    /// conversation can continue across a TELTATRO restart as well as across prompts.
    /// </summary>
    public string CommandLineSessionID
    {
        // Null until the driver has received claude's identifier.
        get;
        set;
    }

    /// <summary>The display title.</summary>
    public string Title
    {
        get;
        // Starts empty, never null, unlike UserTitle, which stays null until the person names the
        // conversation.
        set;
    } = "";

    /// <summary>
    /// The title the person chose for this conversation, null for one they have not named
    /// yet.
    /// </summary>
    public string UserTitle
    {
        get;
        set;
    }

    /// <summary>
    /// The working directory the conversation records.
    /// </summary>
    public string WorkingDirectory
    {
        get;
        // Starts empty rather than null.
        set;
    } = "";

    /// <summary>
    /// The name of the machine this conversation is recorded on.
    /// </summary>
    public string MachineName
    {
        get;
        // Starts empty rather than null.
        set;
    } = "";

    /// <summary>
    /// The model the conversation was last sent to, or null when none was set.
    /// </summary>
    public string Model
    {
        get;
        // Null means no model was chosen, not an empty name.
        set;
    }

    /// <summary>
    /// The effort level (<c>low</c>, <c>medium</c>, <c>high</c>, …) <see cref="Model"/> was
    /// last sent with, or null when none was set.
    /// </summary>
    public string Effort
    {
        get;
        set;
    }

    /// <summary>Whether this is the conversation the owner has selected.</summary>
    public bool IsCurrent
    {
        get;
        set;
    }

    /// <summary>When the session last saw activity.</summary>
    public DateTimeOffset DateLastActivity
    {
        get;
        set;
    }
}
