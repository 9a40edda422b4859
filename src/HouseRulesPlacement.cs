namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>Where the house rules are placed for a run.</summary>
public enum HouseRulesPlacement
{
    /// <summary>In the root folder.</summary>
    RootFolder,

    /// <summary>In a managed block.</summary>
    ManagedBlock,
}
