namespace TELTATRO.Agents.Drivers.CommandLine.Attachments;

using TELTATRO.Agents.Core;
using TELTATRO.Agents.Drivers.Attachments;
using TELTATRO.Agents.Drivers.CommandLine;
using TELTATRO.Agents.Drivers.Context;

/// <summary>
/// Writes chat attachments under the runner's working directory, so the CLI — which has
/// no way to be handed bytes over its stdin marker — can read them with its own file
/// tools when the text points at the files.
/// </summary>
/// <remarks>
/// One folder per conversation rather than one for all of them, because deleting a
/// conversation is then removing a folder and compaction can see what a conversation's
/// own footprint is. Relative to the working directory and not to the user's profile,
/// because the CLI's tools resolve relative paths against the one and cannot follow
/// into the other.
/// </remarks>
public sealed class WorkingDirectoryChatAttachmentStore(
    IEnumerable<IAgentOwnerContextSource> ownerSources)
    : IChatAttachmentStore
{
    /// <summary>The folder under the owner's working directory that attachments are written to.</summary>
    public const string FolderName = ".chat-attachments";

    /// <summary>
    /// ToDictionary throws when two sources share an OwnerKind. Kinds are compared exactly, case
    /// included.
    /// </summary>
    private readonly Dictionary<string, IAgentOwnerContextSource> _ownerSources = ownerSources.ToDictionary(
        source => source.OwnerKind,
        StringComparer.Ordinal);

    /// <inheritdoc />
    public async Task<IReadOnlyList<SavedAttachment>> Save(
        SaveChatAttachmentsRequest request,
        CancellationToken token)
    {
        // An empty request resolves no owner and creates no folder.
        if (request.Drafts.Count == 0)
        {
            return [];
        }

        string workingFolder = await WorkingFolderOf(request.Owner, token).ConfigureAwait(false);
        string folder = ConversationFolder(workingFolder, request.ConversationID);

        Directory.CreateDirectory(folder);

        // Files already in the folder count as taken, ignoring case. A later save therefore never
        // overwrites an earlier attachment, even one differing only in case.
        HashSet<string> taken = new(
            Directory.EnumerateFiles(folder).Select(Path.GetFileName)!,
            StringComparer.OrdinalIgnoreCase);
        List<SavedAttachment> saved = new(request.Drafts.Count);

        foreach (DraftAttachment draft in request.Drafts)
        {
            string name = AttachmentFileNames.MakeUnique(
                AttachmentFileNames.Sanitise(draft.FileName),
                taken);

            // The name is claimed before the next draft, so two drafts both named "a.png" in one
            // request become "a.png" and "a-2.png".
            taken.Add(name);

            // Cancelling partway leaves the files already written in place.
            await File.WriteAllBytesAsync(Path.Combine(folder, name), draft.Bytes, token)
                .ConfigureAwait(false);

            saved.Add(new(
                name,
                Path.Combine(FolderName, request.ConversationID, name),
                draft.Bytes.Length,
                AttachmentPolicy.NormalizeMediaType(name, draft.MediaType)));
        }

        return saved;
    }

    /// <inheritdoc />
    public async Task Delete(AgentOwnerKey owner, string conversationID, CancellationToken token)
    {
        string folder = ConversationFolder(
            await WorkingFolderOf(owner, token).ConfigureAwait(false),
            conversationID);

        if (Directory.Exists(folder))
        {
            // Deleting a folder that does not exist is not an error.
            Directory.Delete(folder, recursive: true);
        }
    }

    private async Task<string> WorkingFolderOf(AgentOwnerKey owner, CancellationToken token)
    {
        // An owner kind with no registered source throws NotSupportedException.
        if (!_ownerSources.TryGetValue(owner.Kind, out IAgentOwnerContextSource? source))
        {
            throw new NotSupportedException(
                $"No owner context source is registered for owner kind '{owner.Kind}'.");
        }

        OwnerRunContext ownerContext = await source.Resolve(owner.ID, token).ConfigureAwait(false);

        // The full path is needed so that ConversationFolder's comparison against GetDirectoryName
        // lines up.
        return Path.GetFullPath(ownerContext.WorkingDirectory);
    }

    // The conversation id is this store's to be the filesystem meaning of, and it is a
    // id rather than a path, so nothing about it is validated and this is the one
    // place that is — otherwise one request could write outside this conversation's
    // folder, or outside the owner's folder altogether.
    private static string ConversationFolder(string workingFolder, string conversationID)
    {
        string attachments = Path.Combine(workingFolder, FolderName);
        // Separators and blank ids are refused outright. ".." resolves to the working folder and
        // "." to the attachments folder itself, so neither has the attachments folder as its
        // parent, and both are refused.
        bool hasSeparator = conversationID.AsSpan().IndexOfAny('/', '\\') >= 0;
        string path = Path.GetFullPath(Path.Combine(attachments, conversationID));
        bool escaped = hasSeparator
                       || string.IsNullOrWhiteSpace(conversationID)
                       || !string.Equals(
                           Path.GetDirectoryName(path),
                           attachments,
                           StringComparison.OrdinalIgnoreCase);

        return escaped
            ? throw new ArgumentException(
                "That conversation id cannot name an attachments folder.",
                nameof(conversationID))
            : path;
    }
}
