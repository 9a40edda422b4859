// Stand-in for the host's settings source: the claude executable, full access, model and effort as
// the host's Settings give them, here set by the caller.
using TELTATRO.Agents.Drivers.CommandLine;

namespace TELTATRO.Host.StandIns;

public sealed class HostSettingsSource : ICommandLineSettingsSource
{
	public CommandLineRunSettings Current { get; } = new();
}
