namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>Runs an agent through its command-line tool.</summary>
public interface ICommandLineAgentRunner
{
    /// <summary>Run <paramref name="request"/> and stream what happens.</summary>
    IAsyncEnumerable<AgentEvent> Run(CommandLineRunRequest request, CancellationToken token);

    /// <summary>Whether the command-line tool can be used.</summary>
    Task<AgentAvailability> CheckAvailability(CancellationToken token);
}
