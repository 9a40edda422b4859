namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>The settings command-line runs use.</summary>
public interface ICommandLineSettingsSource
{
    /// <summary>The settings as they are now.</summary>
    CommandLineRunSettings Current { get; }
}
