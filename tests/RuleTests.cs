/*
 * Checks the driver's rules in isolation, on plain inputs, with no claude process running. The
 * tests cover how tool requests, attachments and context files are read and written, which
 * arguments claude is given, and how its stream lines become events. They also cover when a stored
 * session may be resumed. TempFolder provides scratch folders that are removed when it is
 * disposed.
 */
using System.Text.Json;
using TELTATRO.Agents.Drivers.Attachments;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Attachments;
using TELTATRO.Agents.Drivers.CommandLine.Claude;
using TELTATRO.Agents.Drivers.CommandLine.Context;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Host.StandIns;

namespace TELTATRO.Agents.Drivers.CommandLine.Tests;

public class RuleTests
{
	[Fact]
	public void ConfirmToolAnswersARequestReadFromItsArguments()
	{
		using var arguments = JsonDocument.Parse("""{"tool_name":"Bash","input":{"command":"ls"},"tool_use_id":"t1"}""");
		var request = ConfirmToolRequest.FromArguments(arguments.RootElement);
		// The input's "command" becomes Command. Allow sends the input back unchanged as
		// updatedInput, and Deny with a blank message falls back to DefaultDenyMessage.
		Assert.Equal(("Bash", "ls", "t1"), (request.ToolName, request.Command, request.ToolUseID));
		Assert.Equal("""{"behavior":"allow","updatedInput":{"command":"ls"}}""", ConfirmToolAnswer.Allow(request).ToJson());
		Assert.Equal("""{"behavior":"deny","message":"Not now."}""", ConfirmToolAnswer.Deny("Not now.").ToJson());
		Assert.Equal(ConfirmToolAnswer.DefaultDenyMessage, ConfirmToolAnswer.Deny(" ").Message);

		using var bare = JsonDocument.Parse("""{"tool_name":"Read"}""");
		// A request with no input is allowed with an empty updatedInput, while one with no
		// tool_name is refused with a FormatException.
		Assert.Equal("""{"behavior":"allow","updatedInput":{}}""", ConfirmToolAnswer.Allow(ConfirmToolRequest.FromArguments(bare.RootElement)).ToJson());
		using var nameless = JsonDocument.Parse("""{"input":{}}""");
		Assert.Throws<FormatException>(() => ConfirmToolRequest.FromArguments(nameless.RootElement));
	}

	[Fact]
	public async Task AttachmentsAreSavedInTheItemFolderAndDeleted()
	{
		using var root = new TempFolder();
		var items = new ItemContextSource(root.Path);
		var store = new WorkingDirectoryChatAttachmentStore([items]);
		var owner = new AgentOwnerKey(ItemContextSource.Kind, Guid.NewGuid());

		// The names clash ignoring case, so "A.png", saved after "a.png", becomes "A-2.png". The
		// first file's blank media type is taken from its extension through AttachmentPolicy, and
		// the second keeps its own.
		var saved = await store.Save(new(owner, "chat-1", [new("a.png", "", [1, 2]), new("A.png", "image/x-mine", [3])]), default);

		Assert.Equal(["a.png", "A-2.png"], saved.Select(attachment => attachment.FileName));
		Assert.Equal(["image/png", "image/x-mine"], saved.Select(attachment => attachment.MediaType));
		// Files go under .chat-attachments and the conversation id, inside the item folder, and
		// RelativePath is relative to that folder.
		Assert.Equal(Path.Combine(".chat-attachments", "chat-1", "A-2.png"), saved[1].RelativePath);
		Assert.Equal([3], File.ReadAllBytes(Path.Combine(items.FolderOf(owner.ID), saved[1].RelativePath)));

		await store.Delete(owner, "chat-1", default);
		Assert.False(Directory.Exists(Path.Combine(items.FolderOf(owner.ID), ".chat-attachments", "chat-1")));
		// A conversation id containing ".." is refused. An owner kind with no matching context
		// source, here "topic", gives NotSupportedException.
		await Assert.ThrowsAsync<ArgumentException>(() => store.Save(new(owner, "../chat-1", [new("a.txt", "", [1])]), default));
		await Assert.ThrowsAsync<NotSupportedException>(() => store.Delete(new("topic", owner.ID), "chat-1", default));
	}

	[Fact]
	public void HouseRulesAreWrittenIntoTheRootFoldersContextFileBesideThePersonsText()
	{
		using var root = new TempFolder();
		var file = Path.Combine(root.Path, "CLAUDE.md");
		File.WriteAllText(file, "My own notes.\n");
		// The rules' "\r\n" is normalized and the trailing line end dropped, as the expected block
		// shows.
		var writer = new HouseRulesWriter(new CommandLineDriverOptions { HouseRules = "Be brief.\r\n" });

		Assert.True(writer.Write(root.Path));
		// The block goes ahead of the person's own text, a blank line apart, and that text is
		// kept.
		Assert.Equal("<!-- b3-agents:begin -->\nBe brief.\n<!-- b3-agents:end -->\n\nMy own notes.\n", File.ReadAllText(file));
		// Writing the same rules again reports no change. With the ManagedBlock placement nothing
		// is written to the root file, which keeps the earlier rules.
		Assert.False(writer.Write(root.Path));
		Assert.False(new HouseRulesWriter(new() { HouseRules = "Other.", HouseRulesPlacement = HouseRulesPlacement.ManagedBlock }).Write(root.Path));
		Assert.Contains("Be brief.", File.ReadAllText(file));
	}

	[Fact]
	public void ToolActivityIsWordedForThePerson()
	{
		var wording = new ClaudeToolActivityWording();
		// A Read call is worded with the file name alone. A 55-character query is cut to 40
		// characters plus "…", before the closing "…".
		Assert.Equal("Working: reading Stations.cs…", wording.Describe("Read", """{"file_path":"C:\\src\\Stations.cs"}"""));
		Assert.Equal("Working: searching the web for " + new string('q', 40) + "……", wording.Describe("WebSearch", $$"""{"query":"{{new string('q', 55)}}"}"""));
		// Input that is not JSON still gives a wording, built from the tool's name.
		Assert.Equal("Working: using mcp__notes__add…", wording.Describe("mcp__notes__add", "not json"));
		// A failure's text follows a colon; blank text ends the sentence with a period.
		Assert.Equal("Running a command failed: exit code 1", wording.Failed("Bash", "{}", "exit code 1"));
		Assert.Equal("Reading a file failed.", wording.Failed("Read", null, ""));
	}

	[Fact]
	public void DriverResumesOnlyOnTheSameComputerAndFolderWithinThirtyDays()
	{
		// Neither CanResume nor DeliverProfile needs the constructor's dependencies.
		var driver = new CommandLineDriver(null, null);
		var now = new DateTimeOffset(2026, 12, 13, 0, 0, 0, TimeSpan.Zero);
		var here = new AgentTurnEnvironment("pc1", "/work/item", now);

		// Machine names match ignoring case and a trailing slash is ignored; 29 days is within the
		// limit, and 31 days (below) is not.
		Assert.True(driver.CanResume(new("s1", "PC1", "/work/item/", now.AddDays(-29)), here));
		Assert.False(driver.CanResume(new("s1", "pc1", "/work/other", now), here));
		Assert.False(driver.CanResume(new("s1", "pc2", "/work/item", now), here));
		Assert.False(driver.CanResume(new("s1", "pc1", "/work/item", now.AddDays(-31)), here));
		// A point with no session id can never resume, while one with no last activity can.
		Assert.False(driver.CanResume(new(null, "pc1", "/work/item", now), here));
		Assert.True(driver.CanResume(new("s1", "pc1", "/work/item", null), here));
		Assert.Equal("The prompt.", driver.DeliverProfile(new Agent(), "The prompt.").ManagedBlockBody);
	}

	[Fact]
	public void SessionResumeRuleStartsOverAfterThirtyDaysOrElsewhere()
	{
		var now = DateTimeOffset.UtcNow;
		var session = new AgentSession { CommandLineSessionID = "s1", MachineName = "pc1", WorkingDirectory = "/work/item", DateLastActivity = now.AddDays(-30) };
		// Activity exactly 30 days before the given time is too old; one second later, at 30 days
		// less a second, it may resume.
		Assert.False(SessionResumeRule.CanResume(session, "pc1", "/work/item", now));
		Assert.True(SessionResumeRule.CanResume(session, "pc1", "/work/item", now.AddSeconds(-1)));
		Assert.False(SessionResumeRule.CanResume(session, "pc1", "/work/item2", now.AddSeconds(-1)));
		Assert.Equal("/work/item", SessionResumeRule.NormalizeDirectory("/work/item//"));
		// Trailing slashes are dropped, but the root "/" is kept.
		Assert.Equal("/", SessionResumeRule.NormalizeDirectory("/"));
	}

	[Fact]
	public void PolicyBuildsTheArgumentsForTheRequest()
	{
		var policy = new ClaudePolicy(new CommandLineRunSettings());
		// Default settings give acceptEdits, an allow list and a disallow list that includes the
		// rm patterns, and the resume id is trimmed from " s1 " to "s1". Here the prompt is left
		// out after a bare -p, while with StdinPromptThreshold 2 "hi" follows -p.
		var plain = policy.BuildArgs(new CommandLineRunRequest { Prompt = "hi", ResumeSessionID = " s1 " }).ToList();
		Assert.Equal(["--permission-mode", "acceptEdits", "--allowedTools", "Read", "Glob", "Grep", "WebSearch", "WebFetch", "Bash", "PowerShell", "--disallowedTools"], plain.Take(11));
		Assert.Contains("Bash(rm *)", plain);
		Assert.Contains("PowerShell(pwsh -EncodedCommand *)", plain);
		Assert.Equal(["--output-format", "stream-json", "--verbose", "--resume", "s1", "-p"], plain.Skip(plain.IndexOf("--output-format")));
		Assert.Equal(["-p", "hi"], new ClaudePolicy(new()) { StdinPromptThreshold = 2 }.BuildArgs(new() { Prompt = "hi" }).TakeLast(2));

		var full = new ClaudePolicy(new() { AllowFullAccess = true });
		var confirmed = new CommandLineRunRequest { ToolServers = [new("notes", "notes-server")], ConfirmTool = new("notes", "confirm"), ExtraAllowedTools = [" X ", "X", ""] };
		// Full access replaces the allow list with --dangerously-skip-permissions, followed first
		// by the tool server config.
		Assert.DoesNotContain("--allowedTools", full.BuildArgs(confirmed, "/tmp/servers.json"));
		Assert.Equal(["--dangerously-skip-permissions", "--mcp-config", "/tmp/servers.json"], full.BuildArgs(confirmed, "/tmp/servers.json").Take(3));

		// A confirm tool needs both the server config path and the ask settings path; with either
		// missing, BuildArgs throws.
		Assert.Throws<InvalidOperationException>(() => policy.BuildArgs(confirmed));
		Assert.Throws<InvalidOperationException>(() => policy.BuildArgs(confirmed, "/tmp/servers.json"));
		var asking = policy.BuildArgs(confirmed, "/tmp/servers.json", "/tmp/ask.json");
		// The allow list gains "mcp__notes" for the server. " X " is trimmed, and its duplicate
		// and the blank entry are dropped. The disallow list shrinks to three tools, and the
		// confirm tool is named mcp__notes__confirm.
		Assert.Equal(["Read", "Glob", "Grep", "WebSearch", "WebFetch", "mcp__notes", "X", "--disallowedTools", "Agent", "Task", "NotebookEdit",
			"--settings", "/tmp/ask.json", "--permission-prompt-tool", "mcp__notes__confirm", "--mcp-config", "/tmp/servers.json"], asking.Skip(3).Take(17));
		Assert.Contains("Bash", ClaudePolicy.ConfirmToolAskRules);
		Assert.Contains("Bash(rm *)", ClaudePolicy.ConfirmToolAskRules);

		// The model and effort options sit right after --verbose.
		string[] ModelAndEffort(string model, string effort)
		{
			var args = policy.BuildArgs(new() { Model = model, Effort = effort }).ToList();
			return args.Skip(args.IndexOf("--verbose") + 1).SkipLast(2).ToArray();
		}
		// The alias is trimmed and matched ignoring case, and the effort is lowercased. For
		// "haiku" the effort is left out; for an unknown model the name passes through and the
		// unknown effort is dropped; "max" is given with no model.
		Assert.Equal(["--model", "claude-opus-4-5", "--effort", "high"], ModelAndEffort(" Opus ", "High"));
		Assert.Equal(["--model", "claude-haiku-4-5"], ModelAndEffort("haiku", "high"));
		Assert.Equal(["--model", "my-model"], ModelAndEffort("my-model", "extreme"));
		Assert.Equal(["--effort", "max"], ModelAndEffort(null, "max"));
	}

	[Fact]
	public void ParserTurnsStreamLinesIntoEvents()
	{
		// The persona name is capitalized at the start of error text: "the helper" becomes "The
		// helper reported an error".
		var parser = new ClaudeStreamLineParser(personaName: "the helper");
		var started = Assert.Single(parser.Parse("""{"type":"system","subtype":"init","session_id":"s1","model":"m1"}"""));
		Assert.Equal((AgentEventKind.Started, "s1", "m1"), (started.Kind, started.SessionID, started.Model));
		// Other system subtypes, unknown pings and heartbeats give no events.
		Assert.Empty(parser.Parse("""{"type":"system","subtype":"hook_started"}"""));
		Assert.Empty(parser.Parse("""{"type":"ping"}"""));
		Assert.Empty(parser.Parse("""{"type":"assistant","heartbeat":true}"""));

		var turn = parser.Parse("""{"type":"assistant","message":{"content":[{"type":"text","text":"Hi"},{"type":"tool_use","id":"u1","name":"mcp__notes__add","input":{"text":"x"}},{"type":"tool_use","id":"u2","name":"Read","input":{"file_path":"a"}}]}}""");
		Assert.Equal([AgentEventKind.Text, AgentEventKind.ToolCall, AgentEventKind.ToolCall], turn.Select(e => e.Kind));
		// "mcp__notes__add" is split into its server and short name, and its input is kept as JSON
		// text, while the Read call's ToolInputJson is null.
		Assert.Equal(("notes", "add", """{"text":"x"}"""), (turn[1].ToolServerName, turn[1].ToolShortName, turn[1].ToolInputJson));
		Assert.Null(turn[2].ToolInputJson);

		var results = parser.Parse("""{"type":"user","message":{"content":[{"type":"tool_result","tool_use_id":"u1","content":[{"type":"text","text":"a\nb"},{"type":"image"}]},{"type":"tool_result","tool_use_id":"u2","content":"gone","is_error":true}]}}""");
		// Text is the result's first line, and ToolOutput joins its parts with an image as
		// "[image]". The u1 result gets its tool name from the earlier call, while u2 comes back
		// with none.
		Assert.Equal(("a", "mcp__notes__add", "a\nb\n[image]"), (results[0].Text, results[0].ToolName, results[0].ToolOutput));
		Assert.Equal(("gone", null, true), (results[1].Text, results[1].ToolName, results[1].IsToolError));

		var done = Assert.Single(parser.Parse("""{"type":"result","subtype":"success","duration_ms":12,"result":"Hi"}"""));
		Assert.Equal((AgentEventKind.Completed, 12L), (done.Kind, done.DurationMs));
		Assert.Equal("The helper reported an error", Assert.Single(parser.Parse("""{"type":"result","subtype":"error_max_turns"}""")).Text);
		Assert.Equal(AgentEventKind.Failed, Assert.Single(parser.Parse("""{"type":"result","is_error":true,"result":"Boom"}""")).Kind);
		// A line that is not JSON becomes Text, broken JSON becomes a ToolResult, and an unknown
		// type is shown as its type followed by the raw line.
		Assert.Equal(AgentEventKind.Text, Assert.Single(parser.Parse("plain words")).Kind);
		Assert.Equal(AgentEventKind.ToolResult, Assert.Single(parser.Parse("{broken")).Kind);
		Assert.Equal("[other] {\"type\":\"other\"}", Assert.Single(parser.Parse("""{"type":"other"}""")).Text);
	}

	[Fact]
	public void ToolServerConfigFileIsWrittenOutsideTheWorkingFolder()
	{
		using var work = new TempFolder();
		using var runFiles = new TempFolder();
		ToolServer[] servers = [new("notes", "/bin/notes", ["--fast"], TimeSpan.FromSeconds(2.0009))];
		using var document = JsonDocument.Parse(ToolServerConfigFile.Json(servers));
		var notes = document.RootElement.GetProperty("mcpServers").GetProperty("notes");
		// The 2.0009-second timeout is written as 2000 milliseconds.
		Assert.Equal(("stdio", "/bin/notes", "--fast", 2000), (notes.GetProperty("type").GetString(), notes.GetProperty("command").GetString(),
			notes.GetProperty("args")[0].GetString(), notes.GetProperty("timeout").GetInt32()));

		// Server names that clash ignoring case are refused. The run files folder may not lie
		// inside the working folder or match an additional folder.
		Assert.Throws<ArgumentException>(() => ToolServerConfigFile.Write([new("Git", "a"), new("git", "b")], work.Path, runFiles.Path));
		Assert.Throws<InvalidOperationException>(() => ToolServerConfigFile.Write(servers, work.Path, Path.Combine(work.Path, "run")));
		Assert.Throws<InvalidOperationException>(() => ToolServerConfigFile.Write(servers, work.Path, runFiles.Path, [runFiles.Path]));
		// "work2" only shares a prefix with the working folder, so it is accepted. Disposing the
		// returned file deletes it.
		var file = ToolServerConfigFile.Write(servers, work.Path + "2", runFiles.Path);
		Assert.Equal(ToolServerConfigFile.Json(servers), File.ReadAllText(file.Path));
		file.Dispose();
		Assert.Empty(Directory.GetFiles(runFiles.Path));
	}

	[Fact]
	public void ToolServerNamesAreSafeInToolNames()
	{
		Assert.True(ToolServer.IsValidName("notes-2_x"));
		// Valid names are letters, digits and single "-" or "_" inside, with no leading "-", no
		// "__", no trailing "_" and no spaces. A timeout below one second is refused.
		Assert.All(["", "-notes", "a__b", "notes_", "no tes"], name => Assert.False(ToolServer.IsValidName(name)));
		Assert.Throws<ArgumentException>(() => new ToolServer("a__b", "x"));
		Assert.Throws<ArgumentException>(() => new ToolServer("notes", " "));
		Assert.Throws<ArgumentOutOfRangeException>(() => new ToolServer("notes", "x", toolTimeout: TimeSpan.FromMilliseconds(999)));
		Assert.Throws<ArgumentException>(() => new ConfirmTool("notes", "con firm"));
		// The server ends at the first "__" after "mcp__", so the tool keeps "a__b"; an empty tool
		// part gives no server.
		Assert.Equal(("notes", "a__b"), (McpToolName.ServerOf("mcp__notes__a__b"), McpToolName.ToolOf("mcp__notes__a__b")));
		Assert.Null(McpToolName.ServerOf("mcp__notes__"));
	}

	[Fact]
	public void MarkerBlockReplacesOnlyItsOwnBlock()
	{
		var block = new MarkerBlock("tag");
		// CRLF is normalized and trailing blank lines are dropped. Text without a block gets the
		// block first, a blank line apart; an existing block is replaced in place. An end marker
		// that comes before a begin marker gives a new block at the start.
		Assert.Equal("<!-- tag:begin -->\na\nb\n<!-- tag:end -->\n", block.Replace(null, "a\r\nb\n\n"));
		Assert.Equal("<!-- tag:begin -->\nx\n<!-- tag:end -->\n\nmine", block.Replace("mine", "x"));
		Assert.Equal("top\n<!-- tag:begin -->\nnew\n<!-- tag:end -->\nbottom",
			block.Replace("top\n<!-- tag:begin -->\nold\n<!-- tag:end -->\nbottom", "new"));
		Assert.StartsWith("<!-- tag:begin -->\nnew", block.Replace("<!-- tag:end --> <!-- tag:begin -->", "new"));
		Assert.Throws<ArgumentException>(() => new MarkerBlock(" "));
	}

	[Fact]
	public void VersionsAreReadFromOutputAndFolderNames()
	{
		Assert.Equal("2.0.0", AgentAvailability.VersionFrom("2.0.0 (Claude Code)\nmore"));
		Assert.Equal("v1.2.3", AgentAvailability.VersionFrom("tool v1.2.3"));
		Assert.Equal("Code beta", AgentAvailability.VersionFrom("Claude Code () beta"));
		// With an empty version, Detail is the path alone.
		Assert.Equal("/bin/claude", AgentAvailability.Found("/bin/claude", "").Detail);
		// Version folders compare by number, so "1.10.2" beats "1.9.0"; an empty list gives null.
		Assert.Equal("1.10.2", ClaudeExecutableResolver.PickNewestVersionFolder(["1.9.0", "1.10.2", "beta"]));
		Assert.Equal("beta", ClaudeExecutableResolver.PickNewestVersionFolder(["alpha", "beta", "2"]));
		Assert.Null(ClaudeExecutableResolver.PickNewestVersionFolder([]));
	}
}
