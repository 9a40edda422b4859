using System;
using System.Linq;

namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>
/// A tool on a tool server that the agent uses to ask for permission.
/// </summary>
public sealed class ConfirmTool
{
	public ConfirmTool(string serverName, string toolName)
	{
		if (!ToolServer.IsValidName(serverName))
		{
			throw new ArgumentException("A confirm tool's server name follows the tool server naming rules.", nameof(serverName));
		}
		if (string.IsNullOrWhiteSpace(toolName) || toolName.Any(char.IsWhiteSpace))
		{
			throw new ArgumentException("A confirm tool needs a tool name with no spaces.", nameof(toolName));
		}
		ServerName = serverName;
		ToolName = toolName;
	}

	public string ServerName { get; }

	public string ToolName { get; }

	public string FullName => McpToolName.Rule(ServerName, ToolName);
}
