using System.Collections.Concurrent;
using System.Text;

namespace TELTATRO.Agents.Drivers.CommandLine.Context;

/// <summary>
/// Writes a block of text into a file between a pair of marker comments, so that rules this agent
/// wants every command line agent to have are kept separate from anything the person keeps in the
/// same file. A file this agent did not make is extended rather than replaced, and one it made
/// earlier has its block rewritten in place.
/// </summary>
public sealed class MarkerBlock
{
	private static readonly UTF8Encoding _utf8WithoutByteOrderMark = new(false);
	/// <summary>
	/// The gates are shared across all instances and keyed by full path. Entries are never removed.
	/// </summary>
	private static readonly ConcurrentDictionary<string, object> _pathGates =
			new(StringComparer.OrdinalIgnoreCase);

	public MarkerBlock(string tag)
	{
		if (string.IsNullOrWhiteSpace(tag)) throw new ArgumentException("A marker tag is required.", nameof(tag));
		Begin = $"<!-- {tag}:begin -->";
		End = $"<!-- {tag}:end -->";
	}

	public string Begin { get; }

	public string End { get; }

	/// <summary>
	/// The file's content with the block updated. Nothing else in the content is touched.
	/// </summary>
	public string Replace(string? existing, string body)
	{
		// Line endings become \n and trailing newlines are dropped, so rewriting the same rules
		// gives identical text. For example, "a\r\nb\n\n" becomes "a\nb".
		var block = Begin + "\n" + body.Replace("\r\n", "\n").TrimEnd('\n') + "\n" + End;
		if (string.IsNullOrEmpty(existing)) return block + "\n";
		var from = existing.IndexOf(Begin, StringComparison.Ordinal);
		// End is searched for only after Begin, so an End that stands earlier is not matched.
		var to = from < 0 ? -1 : existing.IndexOf(End, from + Begin.Length, StringComparison.Ordinal);
		// When there is no complete block, the new block is put first and the existing content is
		// kept below a blank line.
		if (from < 0 || to < 0) return block + "\n\n" + existing;
		// Only the first block is replaced.
		return existing[..from] + block + existing[(to + End.Length)..];
	}

	/// <summary>
	/// Writes the block into the file, and records whether anything changed. The read, compare and
	/// write are one atomic step per file within this process, so two drivers updating the same file
	/// at once cannot read the same content in turn and then overwrite each other.
	/// </summary>
	public bool WriteIfChanged(string path, string body)
	{
		// The full path makes relative and absolute spellings share one gate. The lock holds only
		// within this process.
		lock (_pathGates.GetOrAdd(Path.GetFullPath(path), _ => new object()))
		{
			var existing = File.Exists(path) ? File.ReadAllText(path) : null;
			var updated = Replace(existing, body);
			// An unchanged file is not rewritten, so its timestamp stays as it was.
			if (existing != null && string.Equals(existing, updated, StringComparison.Ordinal)) return false;
			File.WriteAllText(path, updated, _utf8WithoutByteOrderMark);
			return true;
		}
	}
}
