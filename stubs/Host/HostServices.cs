// The host's part of the container, as a stand-in: registers the stand-in services above, which
// the driver's registration leaves to the host.
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Agents.Drivers.Context;
using TELTATRO.Common.Logging;

namespace TELTATRO.Host.StandIns;

public static class HostServices
{
	public static IServiceCollection AddHostStandIns(this IServiceCollection services, HostSettingsSource settings, ItemContextSource items)
	{
		var store = new SessionStore();
		services.AddSingleton(store);
		services.AddSingleton<IAgentSessionQueries>(store);
		services.AddSingleton<IAgentSessionCommands>(store);
		services.AddSingleton<ICommandLineSettingsSource>(settings);
		services.AddSingleton<IAgentOwnerContextSource>(items);
		services.AddSingleton<IErrorLogger, ConsoleErrorLogger>();
		return services;
	}
}
