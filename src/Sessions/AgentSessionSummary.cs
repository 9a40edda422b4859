namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>One conversation, as listed for its owner.</summary>
/// <param name="ID">The conversation's identifier.</param>
/// <param name="Number">The display order.</param>
/// <param name="Title">
/// The display title.
/// </param>
/// <param name="IsCurrent">Whether this is the conversation the owner has selected.</param>
/// <param name="DateCreated">When the conversation started.</param>
/// <param name="DateLastActivity">When the last message was recorded.</param>
public sealed record AgentSessionSummary(
    Guid ID,
    int Number,
    string Title,
    bool IsCurrent,
    DateTimeOffset DateCreated,
    DateTimeOffset DateLastActivity)
{
    /// <summary>
    /// The title the person set themselves, null for one that was never set.
    /// </summary>
    public string UserTitle { get; init; }
}
