using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.CommandLine;

public class CommandLineDriverOptions
{
	public const string DefaultPersonaName = "the agent";

	public const string DefaultMarkerTag = "b3-agents";

	public const string DefaultContextFileName = "CLAUDE.md";

	/// <summary>
	/// The name the guideline text uses when it talks about the agent.
	/// </summary>

	public string PersonaName { get; set; } = DefaultPersonaName;

	/// <summary>
	/// The <see cref="PersonaName"/> with its first letter upper-cased, for the start of a sentence.
	/// </summary>

	public string PersonaAtSentenceStart => AtSentenceStart(PersonaName);

	/// <summary>
	/// The given name, or <see cref="PersonaName"/> when none is given, with its first letter upper-cased.
	/// </summary>
	public string PersonaAtSentenceStartFor(string runPersonaName)
	{
		return AtSentenceStart(string.IsNullOrWhiteSpace(runPersonaName) ? PersonaName : runPersonaName);
	}

	/// <summary>
	/// The given name with its first letter upper-cased.
	/// </summary>

	public static string AtSentenceStart(string personaName)
	{
		return personaName.Length == 0 ? personaName : char.ToUpperInvariant(personaName[0]) + personaName[1..];
	}

	public string MarkerTag { get; set; } = DefaultMarkerTag;

	public string ContextFileName { get; set; } = DefaultContextFileName;

	public string HouseRules { get; set; }

	public HouseRulesPlacement HouseRulesPlacement { get; set; }

	public bool TakeOverFromOtherComputers { get; set; } = false;

	public string ToolServerConfigFolder { get; set; }

	public ConfirmTool ConfirmTool { get; set; }

	public List<string> ExtraAllowedTools { get; set; } = new();

	public List<string> ExtraDisallowedTools { get; set; } = new();

	public Func<Exception, bool> IsRetryableFailure { get; set; }

	public TimeSpan AvailabilityProbeTimeout { get; set; } = TimeSpan.FromSeconds(8);
}
