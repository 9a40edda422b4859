// Stand-in for the host framework's Agents.Drivers.Attachments namespace: files a person attaches
// to a chat message, and where a driver keeps them.
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.Attachments;

public interface IChatAttachmentStore
{
	Task<IReadOnlyList<SavedAttachment>> Save(SaveChatAttachmentsRequest request, CancellationToken token);

	Task Delete(AgentOwnerKey owner, string conversationID, CancellationToken token);
}

public sealed record SaveChatAttachmentsRequest(AgentOwnerKey Owner, string ConversationID, IReadOnlyList<DraftAttachment> Drafts);

public sealed record DraftAttachment(string FileName, string MediaType, byte[] Bytes);

public sealed record SavedAttachment(string FileName, string RelativePath, long Size, string MediaType);

public static class AttachmentPolicy
{
	private const string Generic = "application/octet-stream";

	private static readonly Dictionary<string, string> _byExtension = new(StringComparer.OrdinalIgnoreCase)
	{
		[".png"] = "image/png",
		[".jpg"] = "image/jpeg",
		[".jpeg"] = "image/jpeg",
		[".gif"] = "image/gif",
		[".webp"] = "image/webp",
		[".pdf"] = "application/pdf",
		[".txt"] = "text/plain",
		[".md"] = "text/markdown",
		[".csv"] = "text/csv",
		[".json"] = "application/json",
	};

	/// <summary>A blank or generic media type taken from the file name's extension; a given one kept.</summary>
	public static string NormalizeMediaType(string fileName, string mediaType)
	{
		if (!string.IsNullOrWhiteSpace(mediaType) && !string.Equals(mediaType.Trim(), Generic, StringComparison.OrdinalIgnoreCase))
		{
			return mediaType.Trim();
		}
		return _byExtension.TryGetValue(Path.GetExtension(fileName ?? ""), out var known) ? known : Generic;
	}
}
