// Stand-in for the host's owner context source for items: each item works in a folder named after
// its id below a root folder, until a caller moves it elsewhere, and has a short context text.
using System.Collections.Concurrent;
using TELTATRO.Agents.Drivers.Context;

namespace TELTATRO.Host.StandIns;

public sealed class ItemContextSource(string rootFolder) : IAgentOwnerContextSource
{
	public const string Kind = "item";

	private readonly ConcurrentDictionary<Guid, string> _movedTo = new();

	public string OwnerKind => Kind;

	public string FolderOf(Guid itemID) =>
		_movedTo.TryGetValue(itemID, out var folder) ? folder : Path.Combine(rootFolder, itemID.ToString());

	/// <summary>Moves the item's folder, with what it holds, to <paramref name="folder"/>.</summary>
	public void Move(Guid itemID, string folder)
	{
		var from = FolderOf(itemID);
		if (Directory.Exists(from)) Directory.Move(from, folder);
		_movedTo[itemID] = folder;
	}

	public Task<OwnerRunContext> Resolve(Guid ownerID, CancellationToken token) =>
		Task.FromResult(new OwnerRunContext(FolderOf(ownerID), $"This conversation is about item {ownerID}.", []));
}
