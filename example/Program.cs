// The host's part, and no more: builds the container, registers the driver, and holds one item's
// conversation typed on standard input, a turn a line; "/new" starts a new chat.
// Arguments: the root folder of the items, and the claude executable (the host's setting).
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.Agents.Core;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.CommandLine.Context;
using TELTATRO.Agents.Drivers.CommandLine.Registration;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;
using TELTATRO.Host.StandIns;

// The root folder is created if missing and made absolute, so the item folders that
// ItemContextSource derives from it and the house rules file written into it share one full path;
// with no argument it is "items" under the current directory.
var root = Directory.CreateDirectory(args.Length > 0 ? args[0] : "items").FullName;
var settings = new HostSettingsSource();
settings.Current.ExecutablePath = args.Length > 1 ? Path.GetFullPath(args[1]) : null;
var items = new ItemContextSource(root);
using var provider = new ServiceCollection()
	.AddHostStandIns(settings, items)
	.AddCommandLineDriver(options => options.HouseRules = "Answer in plain words. Keep the person's files as they are.")
	.BuildServiceProvider();

// Single throws unless exactly one registered driver has the CommandLine kind. The cast is needed
// because Send belongs to CommandLineDriver, not to AgentDriver.
var driver = (CommandLineDriver)provider.GetServices<AgentDriver>().Single(found => found.Kind == AgentDriverKind.CommandLine);
var coordinator = provider.GetRequiredService<IAgentSessionCoordinator>();
var wording = provider.GetRequiredService<IToolActivityWording>();
// Only the availability Detail is printed; the loop below runs whether or not claude was found.
Console.WriteLine("claude: " + (await provider.GetRequiredService<ICommandLineAgentRunner>().CheckAvailability(CancellationToken.None)).Detail);
// The house rules go into the root folder's own context file before any turn runs.
provider.GetRequiredService<HouseRulesWriter>().Write(root);

// A fixed id gives the same item folder below the root on every run.
var item = new AgentOwnerKey(ItemContextSource.Kind, new Guid("5e0c3a52-8d0b-4a53-9a55-1b3f2f1e7c01"));
Console.WriteLine("item folder: " + items.FolderOf(item.ID));
// Each ToolCall is remembered by its tool use id, so that a later failing ToolResult can be worded
// with the call's tool name and input. A failing result whose call was never seen falls through to
// the plain indented line. A missing id is keyed as "", so such calls overwrite one another.
var calls = new Dictionary<string, AgentEvent>();
coordinator.EventReceived += (_, e) => Console.WriteLine(e.Kind switch
{
	AgentEventKind.Started => $"[started: session {e.SessionID}, model {e.Model}]",
	AgentEventKind.ToolCall => wording.Describe((calls[e.ToolUseID ?? ""] = e).ToolName, e.ToolInput),
	AgentEventKind.ToolResult when e.IsToolError && calls.TryGetValue(e.ToolUseID ?? "", out var call) => wording.Failed(call.ToolName, call.ToolInput, e.Text),
	AgentEventKind.ToolResult => "  " + e.Text,
	AgentEventKind.Text => "agent: " + e.Text,
	_ => $"[{e.Kind.ToString().ToLowerInvariant()}{(string.IsNullOrEmpty(e.Text) ? "" : ": " + e.Text)}]",
});

var agent = new Agent { DefaultModel = "sonnet" };
const string systemPrompt = "You look after this item's notes.";
string line;
// ReadLine gives null at end of input, which ends the program. Each Send is awaited, so turns run
// one at a time.
while ((line = Console.ReadLine()) != null)
{
	if (string.IsNullOrWhiteSpace(line)) continue;
	Console.WriteLine("> " + line);
	// "/new" with surrounding spaces still counts as the command.
	if (line.Trim() == "/new")
	{
		await coordinator.NewChat(item);
		Console.WriteLine("[new chat]");
		continue;
	}
	await driver.Send(item, line, agent, systemPrompt, CancellationToken.None);
}
