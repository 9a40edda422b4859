namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>The tool servers an owner's runs are given.</summary>
public interface IToolServerSource
{
    /// <summary>The tool servers for <paramref name="owner"/>.</summary>
    Task<IReadOnlyList<ToolServer>> Resolve(
        AgentOwnerKey owner,
        string workingDirectory,
        CancellationToken token);
}
