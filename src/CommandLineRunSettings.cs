/*
 * Plain settings for the command-line program: executable path, full-access flag, model and
 * effort.
 */
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.CommandLine;

public class CommandLineRunSettings
{
	public string ExecutablePath { get; set; }
	public bool AllowFullAccess { get; set; }
	public string Model { get; set; }
	public string Effort { get; set; }
}
