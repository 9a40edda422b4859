using TELTATRO.Agents.Drivers.CommandLine.Claude;
using TELTATRO.Agents.Drivers.CommandLine.Context;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace TELTATRO.Agents.Drivers.CommandLine.Registration;

/// <summary>
/// Registers the command line driver and the run engine it runs on with the dependency container.
/// </summary>
public static class CommandLineDriverRegistration
{
	/// <summary>
	/// Registers the driver, which the agent manager finds among its drivers and takes work from,
	/// together with its runner, tool activity wording, session coordinator and house rules writer.
	/// </summary>
	public static IServiceCollection AddCommandLineDriver(
			this IServiceCollection services, Action<CommandLineDriverOptions>? configure = null)
	{
		var options = new CommandLineDriverOptions();
		// The options are configured once, and that one instance is shared by every service.
		configure?.Invoke(options);
		services.AddSingleton(options);
		// TryAdd keeps a TimeProvider that was registered earlier, such as a test clock.
		services.TryAddSingleton(TimeProvider.System);
		services.AddSingleton<ICommandLineAgentRunner, ClaudeChatRunner>();
		services.AddSingleton<IToolActivityWording, ClaudeToolActivityWording>();
		services.AddSingleton<IAgentSessionCoordinator, CommandLineSessionCoordinator>();
		services.AddSingleton<HouseRulesWriter>();
		services.AddSingleton<CommandLineDriver>();
		// This resolves to the same singleton, so the manager and direct users share one driver
		// instance rather than getting two.
		services.AddSingleton<AgentDriver>(provider => provider.GetRequiredService<CommandLineDriver>());
		return services;
	}
}
