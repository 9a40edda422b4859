// Stand-in for the claude command-line tool, which needs its maker's online service and a sign-in
// that cannot be had here. It takes the arguments the driver writes, keeps its sessions in files of
// its own under the temp folder, and answers each turn in stream-json from its input: the turn's
// number in its session and the prompt's last non-blank line. "read PATH" first reads that file
// through a Read tool call; "wait N" waits N seconds before answering.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

if (args is ["--version"])
{
	Console.WriteLine("2.0.0 (Claude Code stand-in)");
	return 0;
}

string[] valueOptions = ["--model", "--effort", "--resume", "--mcp-config", "--settings", "--permission-prompt-tool", "--add-dir", "--permission-mode", "--output-format"];
var values = new Dictionary<string, string>();
string prompt = null;
for (var index = 0; index < args.Length; index++)
{
	var arg = args[index];
	if (arg is "--allowedTools" or "--disallowedTools")
	{
		// The list runs to the next option.
		while (index + 1 < args.Length && !args[index + 1].StartsWith('-')) index++;
	}
	else if (valueOptions.Contains(arg) && index + 1 < args.Length)
	{
		values[arg] = args[++index];
	}
	else if (arg == "-p")
	{
		prompt = index + 1 < args.Length ? args[++index] : Console.In.ReadToEnd();
	}
}

var folder = Environment.CurrentDirectory;
var sessions = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "claude-stand-in")).FullName;
JsonObject session;
var sessionID = values.GetValueOrDefault("--resume") ?? Guid.NewGuid().ToString();
var file = Path.Combine(sessions, sessionID + ".json");
if (values.ContainsKey("--resume"))
{
	session = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)).AsObject() : null;
	if (session == null || (string)session["folder"] != folder)
	{
		Console.Error.WriteLine($"No conversation found with session ID: {sessionID}");
		return 1;
	}
}
else
{
	session = new JsonObject { ["folder"] = folder, ["turns"] = new JsonArray() };
}

var clock = Stopwatch.StartNew();
void Print(object line)
{
	Console.Out.WriteLine(JsonSerializer.Serialize(line));
	Console.Out.Flush();
}
object Message(string type, params object[] content) => new { type, message = new { content } };

Print(new { type = "system", subtype = "init", session_id = sessionID, model = values.GetValueOrDefault("--model") ?? "claude-stand-in-default" });

var lastLine = (prompt ?? "").Split('\n').Select(line => line.Trim()).LastOrDefault(line => line.Length > 0) ?? "";
if (lastLine.StartsWith("wait ") && int.TryParse(lastLine[5..], out var seconds))
{
	Thread.Sleep(TimeSpan.FromSeconds(seconds));
}
if (lastLine.StartsWith("read "))
{
	var path = lastLine[5..].Trim();
	var toolUseID = "toolu_" + Guid.NewGuid().ToString("N");
	Print(Message("assistant", new { type = "tool_use", id = toolUseID, name = "Read", input = new { file_path = path } }));
	var fullPath = Path.GetFullPath(path);
	var found = File.Exists(fullPath);
	Print(Message("user", new
	{
		type = "tool_result",
		tool_use_id = toolUseID,
		content = found ? File.ReadAllText(fullPath) : $"File does not exist: {path}",
		is_error = !found,
	}));
}

var turns = session["turns"].AsArray();
turns.Add(prompt ?? "");
var answer = $"Turn {turns.Count} of this session. You said: {lastLine}";
Print(Message("assistant", new { type = "text", text = answer }));
File.WriteAllText(file, session.ToJsonString());
Print(new { type = "result", subtype = "success", duration_ms = clock.ElapsedMilliseconds, result = answer });
return 0;
