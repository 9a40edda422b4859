using System;
using System.Linq;

namespace TELTATRO.Agents.Drivers.CommandLine;

public sealed record AgentAvailability(bool IsAvailable, string Detail)
{
	/// <summary>
	/// A found copy, with the version taken from its version output when there is one.
	/// </summary>

	public static AgentAvailability Found(string foundAt, string versionOutput)
	{
		var version = VersionFrom(versionOutput);
		return new AgentAvailability(true, version.Length == 0 ? foundAt : foundAt + ": " + version);
	}

	/// <summary>
	/// The version part of a program's version output.
	/// </summary>

	public static string VersionFrom(string versionOutput)
	{
		var output = (versionOutput ?? "").Trim().Split('\n')[0].Trim();

		var numberToken = output.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
			.Select(token => token.Trim('(', ')', ',', ';'))
			.FirstOrDefault(token => Version.TryParse(token.TrimStart('v', 'V'), out _));
		if (numberToken != null)
		{
			return numberToken;
		}

		var withoutVendor = VendorNames.Aggregate(output, (text, name) => text.Replace(name, "", StringComparison.Ordinal));
		return System.Text.RegularExpressions.Regex.Replace(System.Text.RegularExpressions.Regex.Replace(withoutVendor, @"\(\s*\)", ""), @"\s+", " ").Trim();
	}

	private static readonly string[] VendorNames = new[] { "Claude", "Anthropic" };
}
