/*
 * Carries the inputs for one command-line run, as passed through CommandLineDriver.Stream to the
 * runner; the lists, prompt and working directory start empty rather than null.
 */
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.CommandLine;

public class CommandLineRunRequest
{
	public AgentOwnerKey Owner { get; set; }

	public string ResumeSessionID { get; set; }

	public string WorkingDirectory { get; set; } = "";

	public List<string> AdditionalDirectories { get; set; } = new();

	public string Prompt { get; set; } = "";

	public List<ToolServer> ToolServers { get; set; } = new();

	public string Model { get; set; }

	public string Effort { get; set; }

	public List<string> ExtraAllowedTools { get; set; } = new();

	public List<string> ExtraDisallowedTools { get; set; } = new();

	public string PersonaName { get; set; }

	/// <summary>
	/// Null unless a confirm tool is set.
	/// </summary>
	public ConfirmTool ConfirmTool { get; set; }
}
