/*
 * Tests ClaudeChatRunner by running it against the claude executable that TestHost.Claude names,
 * or against a missing path or a failing script. Runner builds a runner over a fresh settings
 * source, and All drains a runner's event stream into a list. The tests cover the availability
 * check, the event order of one turn, a resume that is refused, the lifetime of per-run config
 * files, and whether the driver's stream matches the runner's.
 */
using TELTATRO.Agents.Drivers.CommandLine.Claude;
using TELTATRO.Host.StandIns;

namespace TELTATRO.Agents.Drivers.CommandLine.Tests;

public class RunnerTests
{
	/// <summary>
	/// Each runner gets its own HostSettingsSource, so one test's executable path never leaks into
	/// another runner.
	/// </summary>
	private static ClaudeChatRunner Runner(string executable, CommandLineDriverOptions options = null)
	{
		var settings = new HostSettingsSource();
		settings.Current.ExecutablePath = executable;
		return new ClaudeChatRunner(settings, options);
	}

	private static async Task<List<AgentEvent>> All(IAsyncEnumerable<AgentEvent> events, Action<AgentEvent> seen = null)
	{
		var all = new List<AgentEvent>();
		await foreach (var agentEvent in events)
		{
			// The callback runs before the stream moves on, so it can look at state that exists
			// only while the turn is still running.
			seen?.Invoke(agentEvent);
			all.Add(agentEvent);
		}
		return all;
	}

	[Fact]
	[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
	public async Task AvailabilityNamesTheFoundToolAndItsVersion()
	{
		Assert.Equal(new AgentAvailability(true, TestHost.Claude + ": 2.0.0"), await Runner(TestHost.Claude).CheckAvailability(default));

		var missing = await Runner("/no/such/claude").CheckAvailability(default);
		Assert.False(missing.IsAvailable);
		Assert.Contains("'/no/such/claude' is not on the PATH", missing.Detail);

		using var folder = new TempFolder();
		var broken = Path.Combine(folder.Path, "claude");
		// The script prints "broken" to stderr and exits 3, and the expected detail shows the
		// command, that exit code and the stderr text.
		File.WriteAllText(broken, "#!/bin/sh\necho broken >&2\nexit 3\n");
		File.SetUnixFileMode(broken, UnixFileMode.UserRead | UnixFileMode.UserExecute);
		Assert.Equal(new AgentAvailability(false, $"`{broken} --version` exited 3: broken"), await Runner(broken).CheckAvailability(default));
	}

	[Fact]
	public async Task ATurnStreamsTheToolsEventsAndAnUnknownResumeFails()
	{
		using var work = new TempFolder();
		File.WriteAllText(Path.Combine(work.Path, "notes.txt"), "first line\nsecond");
		var runner = Runner(TestHost.Claude);

		var events = await All(runner.Run(new() { WorkingDirectory = work.Path, Prompt = "Please:\nread notes.txt\n" }, default));

		Assert.Equal([AgentEventKind.Started, AgentEventKind.ToolCall, AgentEventKind.ToolResult, AgentEventKind.Text, AgentEventKind.Completed], events.Select(e => e.Kind));
		Assert.True(Guid.TryParse(events[0].SessionID, out _));
		Assert.Equal(("Read", """{"file_path":"notes.txt"}"""), (events[1].ToolName, events[1].ToolInput));
		Assert.Equal(("first line", false), (events[2].Text, events[2].IsToolError));
		Assert.Equal("Turn 1 of this session. You said: read notes.txt", events[3].Text);

		// An unknown resume ID must end in Failed with exit code 1 and must never produce a
		// Started event.
		var refused = await All(runner.Run(new() { WorkingDirectory = work.Path, Prompt = "hello", ResumeSessionID = "gone" }, default));
		var failed = refused[^1];
		Assert.Equal((AgentEventKind.Failed, 1), (failed.Kind, failed.ExitCode));
		Assert.Equal("The agent stopped: the claude command-line tool exited 1: No conversation found with session ID: gone", failed.Text);
		Assert.DoesNotContain(refused, e => e.Kind == AgentEventKind.Started);
	}

	[Fact]
	public async Task RunFilesStandInTheirFolderWhileTheTurnRunsAndAreGoneAfter()
	{
		using var work = new TempFolder();
		using var runFiles = new TempFolder();
		var runner = Runner(TestHost.Claude, new() { ToolServerConfigFolder = runFiles.Path });
		var request = new CommandLineRunRequest
		{
			WorkingDirectory = work.Path, Prompt = "wait 2", ToolServers = [new("notes", "/bin/true")], ConfirmTool = new("notes", "confirm"),
		};
		string[] during = null;

		var events = await All(runner.Run(request, default), e =>
		{
			// Sorting the file contents gives them a fixed order, so the indexes asserted below
			// are stable.
			if (e.Kind == AgentEventKind.Started) during = Directory.GetFiles(runFiles.Path).Select(File.ReadAllText).Order().ToArray();
		});

		Assert.Equal(AgentEventKind.Completed, events[^1].Kind);
		Assert.Equal(2, during.Length);
		Assert.Contains("\"mcpServers\"", during[0]);
		Assert.Contains("\"permissions\":{\"ask\":[\"Bash\"", during[1]);
		// Once the stream has ended, the run's config files must have been deleted.
		Assert.Empty(Directory.GetFiles(runFiles.Path));
	}

	[Fact]
	public async Task DriverStreamGivesTheRunnersEvents()
	{
		using var host = new TestHost();
		using var work = new TempFolder();
		var request = new CommandLineRunRequest { WorkingDirectory = work.Path, Prompt = "hello" };

		var streamed = await All(host.Driver.Stream(request, default));
		var run = await All(Runner(TestHost.Claude).Run(request, default));

		Assert.Equal([AgentEventKind.Started, AgentEventKind.Text, AgentEventKind.Completed], streamed.Select(e => e.Kind));
		// Only Kind and Text are compared, so other fields may differ between the two runs.
		Assert.Equal(run.Select(e => (e.Kind, e.Text)), streamed.Select(e => (e.Kind, e.Text)));
	}
}
