using System.Diagnostics;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;

namespace TELTATRO.Agents.Drivers.CommandLine.Tests;

public class ConversationTests
{
	/// <summary>
	/// This takes the last Text event, so after several turns it is the newest reply.
	/// </summary>
	private static string Reply(TestHost host) => host.Events.Last(e => e.Event.Kind == AgentEventKind.Text).Event.Text;

	/// <summary>The prompts the claude stand-in was given in one of its sessions.</summary>
	private static string[] StandInTurns(string commandLineSessionID) =>
		JsonNode.Parse(File.ReadAllText(Path.Combine(Path.GetTempPath(), "claude-stand-in", commandLineSessionID + ".json")))!["turns"]!
			.AsArray().Select(turn => (string)turn).ToArray();

	[Fact]
	public void TheHostFindsOneDriver()
	{
		using var host = new TestHost();
		// Exactly one AgentDriver is registered, and it is the same instance the host exposes as
		// Driver.
		Assert.Same(host.Driver, Assert.Single(host.Provider.GetServices<AgentDriver>()));
		Assert.Equal((CommandLineDriver.DriverCode, AgentDriverKind.CommandLine), (host.Driver.Code, host.Driver.Kind));
	}

	[Fact]
	public async Task ATurnIsStoredOnANewSessionAndWritesTheManagedBlock()
	{
		using var host = new TestHost();

		await host.Send("hello");

		var session = await host.Current();
		var started = host.Events[0].Event;
		Assert.Equal([AgentEventKind.Started, AgentEventKind.Text, AgentEventKind.Completed], host.Events.Select(e => e.Event.Kind));
		Assert.All(host.Events, e => Assert.Equal(host.Item, e.Owner));
		Assert.Equal(started.SessionID, session.CommandLineSessionID);
		Assert.Equal(("hello", "claude-stand-in-default"), (session.Title, session.Model));
		Assert.Equal(["User: hello", "Assistant: Turn 1 of this session. You said: hello"], await host.Messages(session.ID));
		Assert.Equal("Turn 1 of this session. You said: hello", host.Events[^1].Event.FinalText);
		// The managed block holds the profile text, then the item's context text from
		// ItemContextSource.Resolve, a blank line apart.
		Assert.Equal($"<!-- b3-agents:begin -->\nYou keep the notes.\n\nThis conversation is about item {host.Item.ID}.\n<!-- b3-agents:end -->\n",
			File.ReadAllText(Path.Combine(host.Items.FolderOf(host.Item.ID), "CLAUDE.md")));
	}

	[Fact]
	public async Task TheNextTurnResumesAndALostSessionIsStartedAfreshOnce()
	{
		using var host = new TestHost();
		await host.Send("hello");
		var first = (await host.Current()).CommandLineSessionID;

		await host.Send("again");
		Assert.Equal("Turn 2 of this session. You said: again", Reply(host));
		Assert.Equal(first, (await host.Current()).CommandLineSessionID);

		var session = await host.Current();
		await host.Store.SetCommandLineSessionID(session.ID, "lost-" + Guid.NewGuid(), null);
		await host.Send("once more");

		Assert.Equal("Turn 1 of this session. You said: once more", Reply(host));
		var renewed = await host.Current();
		Assert.Equal(session.ID, renewed.ID);
		Assert.Equal(host.Events.Last(e => e.Event.Kind == AgentEventKind.Started).Event.SessionID, renewed.CommandLineSessionID);
		Assert.Equal(AgentEventKind.Completed, host.Events[^1].Event.Kind);
		// Six messages is two per turn over three turns, so the failed resume left no message of
		// its own.
		Assert.Equal(6, (await host.Messages(session.ID)).Length);
	}

	[Fact]
	public async Task NewChatStartsANewSession()
	{
		using var host = new TestHost();
		await host.Send("hello");
		var old = await host.Current();
		// EnsureConversation returns the existing current session rather than making a new one.
		Assert.Equal(old.ID, await host.Coordinator.EnsureConversation(host.Item, default));

		await host.Coordinator.NewChat(host.Item);
		await host.Send("hello again");

		var current = await host.Current();
		Assert.NotEqual(old.ID, current.ID);
		// After NewChat the old session is kept in the store but is no longer current.
		Assert.False((await host.Store.ByID(old.ID)).IsCurrent);
		Assert.Equal("Turn 1 of this session. You said: hello again", Reply(host));
		Assert.Equal(current.ID, await host.Coordinator.EnsureConversation(host.Item, default));

		var other = new AgentOwnerKey(host.Item.Kind, Guid.NewGuid());
		// For an owner with no session at all, EnsureConversation creates one and makes it
		// current.
		var made = await host.Coordinator.EnsureConversation(other, default);
		Assert.Equal(made, (await host.Current(other)).ID);
	}

	[Fact]
	public async Task HouseRulesPlacedInTheManagedBlockStandFirst()
	{
		using var host = new TestHost(options => (options.HouseRules, options.HouseRulesPlacement) = ("Be brief.", HouseRulesPlacement.ManagedBlock));

		await host.Send("hello");

		// With the ManagedBlock placement, the house rules come first, ahead of the profile and
		// the context text, each a blank line apart.
		Assert.StartsWith("<!-- b3-agents:begin -->\nBe brief.\n\nYou keep the notes.\n\nThis conversation",
			File.ReadAllText(Path.Combine(host.Items.FolderOf(host.Item.ID), "CLAUDE.md")));
	}

	[Fact]
	public async Task TheHostsModelWinsAndAliasesAreResolved()
	{
		using var host = new TestHost();
		host.Settings.Current.Model = "opus";
		host.Settings.Current.Effort = "high";

		await host.Send("hello", new Agent { DefaultModel = "haiku", Effort = "low" });

		Assert.Equal("claude-opus-4-5", host.Events[0].Event.Model);
		var session = await host.Current();
		Assert.Equal(("claude-opus-4-5", "high"), (session.Model, session.Effort));

		// Once the host's model is cleared, the agent's default applies, and the alias is matched
		// ignoring case: "Haiku" becomes "claude-haiku-4-5".
		host.Settings.Current.Model = null;
		await host.Coordinator.NewChat(host.Item);
		await host.Send("hello", new Agent { DefaultModel = "Haiku" });
		Assert.Equal("claude-haiku-4-5", host.Events.Last(e => e.Event.Kind == AgentEventKind.Started).Event.Model);
	}

	[Fact]
	public async Task CancelStopsARunningTurn()
	{
		using var host = new TestHost();
		// Claude processes already running are recorded first, so that the final check looks only
		// at processes this test started.
		var others = Process.GetProcessesByName("claude").Select(p => p.Id).ToHashSet();
		var second = new AgentOwnerKey(host.Item.Kind, Guid.NewGuid());
		var turns = new[] { host.Send("wait 30"), host.Send("wait 30", item: second) };
		var clock = Stopwatch.StartNew();
		// Events is locked because turns for both owners add to it while the test reads it. The
		// wait for both Started events gives up after 20 seconds.
		bool BothStarted() { lock (host.Events) return host.Events.Count(e => e.Event.Kind == AgentEventKind.Started) == 2; }
		while (!BothStarted() && clock.Elapsed < TimeSpan.FromSeconds(20)) await Task.Delay(50);

		Assert.True(host.Coordinator.IsRunning(host.Item));
		var snapshot = host.Coordinator.Snapshot(host.Item);
		Assert.True(snapshot.IsRunning);
		Assert.Equal((await host.Current()).ID, snapshot.SessionID);
		Assert.Equal(AgentEventKind.Started, Assert.Single(snapshot.Events).Kind);

		// Cancelling one owner leaves the other running, and CancelAll then ends the rest.
		host.Coordinator.Cancel(host.Item);
		await turns[0];
		Assert.True(host.Coordinator.IsRunning(second));
		host.Coordinator.CancelAll();
		await turns[1];

		// Both turns ended well before the 30-second wait, so cancelling stopped the processes
		// rather than waiting for them.
		Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
		foreach (var owner in new[] { host.Item, second })
		{
			Assert.False(host.Coordinator.IsRunning(owner));
			Assert.Equal(AgentEventKind.Cancelled, host.Events.Last(e => e.Owner == owner).Event.Kind);
			// A cancelled turn keeps the person's message and stores no reply.
			Assert.Equal(["User: wait 30"], await host.Messages((await host.Current(owner)).ID));
		}
		Assert.DoesNotContain(Process.GetProcessesByName("claude"), p => !others.Contains(p.Id));
	}

	[Fact]
	public async Task AMovedFolderCarriesTheConversationIntoANewSession()
	{
		using var host = new TestHost();
		await host.Send("hello");
		var old = await host.Current();
		// After the move, EnsureConversation still returns the old session; the changed folder
		// takes effect only when the next turn is sent.
		host.Items.Move(host.Item.ID, Path.Combine(host.Root, "moved"));
		Assert.Equal(old.ID, await host.Coordinator.EnsureConversation(host.Item, default));

		await host.Send("where are we");

		var current = await host.Current();
		Assert.NotEqual(old.ID, current.ID);
		Assert.Equal("Turn 1 of this session. You said: where are we", Reply(host));
		Assert.Equal(["User: hello", "Assistant: Turn 1 of this session. You said: hello", "User: where are we", "Assistant: Turn 1 of this session. You said: where are we"],
			await host.Messages(current.ID));
		var carried = new CarriedConversation("Person: hello\n\nAgent: Turn 1 of this session. You said: hello", [], null, FolderMoved: true);
		Assert.Equal([SessionTakeOver.FirstMessage(carried, "where are we")], StandInTurns(current.CommandLineSessionID));
	}

	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public async Task AnotherComputersSessionIsCarriedOverOnlyWhenAllowed(bool takeOver)
	{
		using var host = new TestHost(options => options.TakeOverFromOtherComputers = takeOver);
		// This session is stored as current for another machine and folder, with two messages of
		// its own.
		var elsewhere = await host.Store.Save(new() { Owner = host.Item, MachineName = "other-pc", WorkingDirectory = "/elsewhere", CommandLineSessionID = "x", IsCurrent = true });
		await host.Store.AppendMessage(new() { SessionID = elsewhere.ID, Role = AgentMessageRole.User, Text = "plan the trip" });
		await host.Store.AppendMessage(new() { SessionID = elsewhere.ID, Role = AgentMessageRole.Assistant, Text = "Done." });

		await host.Send("and now");

		var current = await host.Current();
		Assert.Equal(Environment.MachineName, current.MachineName);
		// With takeover, the other computer's messages are copied into the new session first, and
		// their text goes into the first prompt. Without it, the new session starts empty.
		string[] carried = takeOver ? ["User: plan the trip", "Assistant: Done."] : [];
		var messages = await host.Messages(current.ID);
		Assert.Equal([.. carried, "User: and now", "Assistant: Turn 1 of this session. You said: and now"], messages);
		Assert.Equal(takeOver, StandInTurns(current.CommandLineSessionID)[0].Contains("Person: plan the trip\n\nAgent: Done."));

		await host.Coordinator.NewChat(host.Item);
		// With takeover, the other computer's session is no longer current. Without it, NewChat
		// here leaves that session current.
		Assert.Equal(!takeOver, (await host.Store.ByID(elsewhere.ID)).IsCurrent);
	}

	[Fact]
	public async Task ATurnThatCannotStartIsStoredAsAFailureAndFreesTheSlot()
	{
		using var host = new TestHost();
		// A path to a file that does not exist makes the turn fail before any process runs.
		host.Settings.Current.ExecutablePath = "/no/such/claude";

		await host.Send("hello");

		// Failed is the only event; no Started comes before it.
		var failed = host.Events.Single().Event;
		Assert.Equal(AgentEventKind.Failed, failed.Kind);
		Assert.StartsWith("The agent could not start: the claude command-line tool was not found.", failed.Text);
		// The failure text is stored as a System message after the person's message.
		Assert.Equal(["User: hello", "System: " + failed.Text], await host.Messages((await host.Current()).ID));
		Assert.False(host.Coordinator.IsRunning(host.Item));

		host.Settings.Current.ExecutablePath = TestHost.Claude;
		await host.Send("hello");
		Assert.Equal(AgentEventKind.Completed, host.Events[^1].Event.Kind);
	}
}
