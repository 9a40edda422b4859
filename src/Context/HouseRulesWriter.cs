namespace TELTATRO.Agents.Drivers.CommandLine.Context;

/// <summary>
/// Writes a command line agent's house rules where it already reads rules from, inside the marker
/// block, so nothing the person wrote outside it is touched.
/// </summary>
public sealed class HouseRulesWriter
{
	private readonly CommandLineDriverOptions _options;
	private readonly MarkerBlock _markerBlock;

	public HouseRulesWriter(CommandLineDriverOptions options)
	{
		_options = options;
		// An empty tag throws here, when the writer is built, rather than on the first write.
		_markerBlock = new MarkerBlock(options.MarkerTag);
	}

	/// <summary>
	/// Writes the rules into the context file in the root folder, unless none are given or they are
	/// placed elsewhere. Returns whether the file changed.
	/// </summary>
	public bool Write(string rootFolder)
	{
		// The file is not opened at all in these cases. An empty rule text still writes an empty
		// block.
		if (_options.HouseRules == null ||
				_options.HouseRulesPlacement != HouseRulesPlacement.RootFolder) return false;
		return _markerBlock.WriteIfChanged(
				Path.Combine(rootFolder, _options.ContextFileName), _options.HouseRules);
	}
}
