namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>Changes to session titles.</summary>
public interface IAgentSessionTitleCommands
{
    /// <summary>Set the title the user gave the session.</summary>
    Task SetUserTitle(Guid sessionID, string userTitle, CancellationToken token = default);
}
