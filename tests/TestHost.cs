using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Drivers.CommandLine.Registration;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Host.StandIns;

// The claude processes of one test are told apart from those of another by running one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELTATRO.Agents.Drivers.CommandLine.Tests;

/// <summary>The host's part as the example does it: the stand-ins, the registration, one item.</summary>
public sealed class TestHost : IDisposable
{
	/// <summary>The claude stand-in, which the test project's build puts beside the tests.</summary>
	public static readonly string Claude = Path.Combine(AppContext.BaseDirectory, "claude");

	private readonly TempFolder _root = new();

	public TestHost(Action<CommandLineDriverOptions> configure = null)
	{
		Settings.Current.ExecutablePath = Claude;
		Items = new ItemContextSource(_root.Path);
		Provider = new ServiceCollection().AddHostStandIns(Settings, Items).AddCommandLineDriver(configure).BuildServiceProvider();
		Driver = Provider.GetRequiredService<CommandLineDriver>();
		Coordinator = Provider.GetRequiredService<IAgentSessionCoordinator>();
		Store = Provider.GetRequiredService<SessionStore>();
		Coordinator.EventReceived += (owner, agentEvent) => { lock (Events) Events.Add((owner, agentEvent)); };
	}

	public string Root => _root.Path;

	public HostSettingsSource Settings { get; } = new();

	public ItemContextSource Items { get; }

	public ServiceProvider Provider { get; }

	public CommandLineDriver Driver { get; }

	public IAgentSessionCoordinator Coordinator { get; }

	public SessionStore Store { get; }

	public AgentOwnerKey Item { get; } = new(ItemContextSource.Kind, Guid.NewGuid());

	public List<(AgentOwnerKey Owner, AgentEvent Event)> Events { get; } = new();

	public Task Send(string prompt, Agent agent = null, AgentOwnerKey? item = null) =>
		Driver.Send(item ?? Item, prompt, agent ?? new Agent(), "You keep the notes.", CancellationToken.None);

	public async Task<AgentSession> Current(AgentOwnerKey? item = null) => await Store.Current(item ?? Item);

	public async Task<string[]> Messages(Guid sessionID) =>
		(await Store.Messages(sessionID)).Select(message => $"{message.Role}: {message.Text}").ToArray();

	public void Dispose()
	{
		Provider.Dispose();
		_root.Dispose();
	}
}
