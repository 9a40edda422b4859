using System.Text;

namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>
/// Carries a conversation across the two boundaries a command line agent's own memory stops at: a
/// move to another computer, and a move to another folder. In both cases the earlier messages are
/// handed to a fresh session as a transcript in its first message, and stored on it so the person
/// can still see them.
/// </summary>
internal sealed class SessionTakeOver(
        IAgentSessionQueries sessions, IAgentSessionCommands commands, string machineName)
{
        /// <summary>
        /// The longest conversation carried forward, in characters. Long enough to show the person
        /// they have lost nothing they were told, short enough that the transcript reliably fits the
        /// command line. The rest is replaced with a note, because what was cut is by the nature of
        /// the case older than what was kept.
        /// </summary>
        internal const int MaxTranscriptCharacters = 60000;

        /// <summary>Marks that the conversation is longer than <see cref="MaxTranscriptCharacters"/>.</summary>
        internal const string LeftOutNote =
                "[Earlier messages are left out here because the conversation is long.]";

        /// <summary>
        /// The conversation a command line session on this computer has not begun, if one exists: the
        /// first of the same person's current sessions on another machine that holds any spoken
        /// messages.
        /// </summary>
        public async Task<CarriedConversation?> EarlierConversation(
                AgentOwnerKey owner, AgentSession? current, CancellationToken token)
	{
		// A session on this machine that has a command line session can be resumed by the agent
		// itself, so nothing is carried. A change of folder is handled by FolderMovedConversation
		// instead.
		if (current != null && current.ID != Guid.Empty &&
				IsThisMachine(current) && !string.IsNullOrWhiteSpace(current.CommandLineSessionID))
			return null;
		// This includes the given session when it stands on another machine.
		var others = await OtherMachineCurrent(owner, current, token).ConfigureAwait(false);
		foreach (var other in others)
		{
			var messages = Spoken(
					await sessions.Messages(other.ID, token).ConfigureAwait(false));
			// A session with no spoken messages is passed over, and the first one that has any is
			// used.
			if (messages.Count > 0)
				return new CarriedConversation(
						Transcript(messages), messages, other.UserTitle, false);
		}
		return null;
	}

	/// <summary>
	/// The conversation of a session on this machine whose recorded folder is not the one being
	/// worked in now, or which has no command line session to resume.
	/// </summary>
	public async Task<CarriedConversation?> FolderMovedConversation(
			AgentSession? current, string folder, CancellationToken token)
	{
		// Sessions on another machine are handled by EarlierConversation, never here.
		if (current == null || current.ID == Guid.Empty || !IsThisMachine(current)) return null;
		// Nothing is carried only when the folder is the same and there is a command line session
		// to resume. A different folder, or a missing session, carries the messages.
		if (string.Equals(
				SessionResumeRule.NormalizeDirectory(current.WorkingDirectory),
				SessionResumeRule.NormalizeDirectory(folder),
				StringComparison.OrdinalIgnoreCase) &&
				!string.IsNullOrWhiteSpace(current.CommandLineSessionID)) return null;
		var messages = Spoken(await sessions.Messages(current.ID, token).ConfigureAwait(false));
		return messages.Count == 0 ? null :
				new CarriedConversation(Transcript(messages), messages, current.UserTitle, true);
	}

        /// <summary>
        /// A conversation's messages, in order. Only what was said between a person and the agent is
        /// what gets carried. A run's internal working is not part of the conversation, and including
        /// it would spend the carried prompt on things that were never said.
        /// </summary>
        private static List<AgentSessionMessage> Spoken(IEnumerable<AgentSessionMessage> messages)
                => [.. messages.Where(
                        message => message.Role is AgentMessageRole.User or AgentMessageRole.Assistant &&
                                        !string.IsNullOrWhiteSpace(message.Text))];

        /// <summary>
        /// Stores a carried conversation on the new session, before its own work is begun there, so
        /// that the person can see it.
        /// </summary>
        public async Task StoreCarried(Guid sessionID, CarriedConversation carried, CancellationToken token)
	{
		// Messages are appended one at a time in their stored order, and they keep their original
		// timestamps.
		foreach (var message in carried.Messages)
			await commands.AppendMessage(new AgentSessionMessage
			{
				SessionID = sessionID, Role = message.Role, Text = message.Text,
				Timestamp = message.Timestamp,
			}, token).ConfigureAwait(false);
	}

        /// <summary>
        /// A new session's first message, which explains where the earlier conversation took place,
        /// gives it, and then the new message.
        /// </summary>
        public static string FirstMessage(CarriedConversation earlier, string prompt)
                => (earlier.FolderMoved
                                ? "The conversation about this item so far took place in an earlier session of the agent, before this item's folder was renamed or moved, so you do not remember it. It is below, oldest message first, so you can carry on from it. Do not repeat it back.\n\n"
                                : "The conversation about this item so far took place on another computer, so you do not remember it. It is below, oldest message first, so you can carry on from it. Do not repeat it back.\n\n")
                        + "<earlier-conversation>\n" + earlier.Transcript
                        + "\n</earlier-conversation>\n\n" + "The person's new message:\n\n" + prompt;

        /// <summary>
        /// Stands the person's current sessions on other machines down, because the work now goes on
        /// here, and a conversation has one current session.
        /// </summary>
        public async Task Retire(AgentOwnerKey owner, CancellationToken token = default)
	{
		// Passing null means only sessions found current for the owner are retired. Sessions on
		// this machine are never stood down.
		var others = await OtherMachineCurrent(owner, null, token).ConfigureAwait(false);
		foreach (var other in others)
		{
			other.IsCurrent = false;
			await commands.Save(other, token).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Every current session of this person on a machine other than this one, including the given
	/// session when it stands on another machine.
	/// </summary>
	private async Task<IReadOnlyList<AgentSession>> OtherMachineCurrent(
			AgentOwnerKey owner, AgentSession? current, CancellationToken token)
	{
		var found = new List<AgentSession>();
		// The given session is added whether or not it is marked current.
		if (current != null && current.ID != Guid.Empty && !IsThisMachine(current)) found.Add(current);
		var summaries = await sessions.ForOwner(owner, token).ConfigureAwait(false);
		foreach (var summary in summaries.Where(summary => summary.IsCurrent))
		{
			// This skips the given session so it is neither loaded nor added twice. With no given
			// session, nothing is skipped.
			if (summary.ID == current?.ID) continue;
			var session = await sessions.ByID(summary.ID, token).ConfigureAwait(false);
			// A summary whose session no longer loads is skipped.
			if (session != null && !IsThisMachine(session)) found.Add(session);
		}
		return found;
	}

	/// <summary>
	/// Machine names are compared without regard to case.
	/// </summary>
	private bool IsThisMachine(AgentSession session) => string.Equals(
			session.MachineName, machineName, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// A conversation as lines of text, trimmed to the most recent part with a short note when it
	/// does not fit.
	/// </summary>
	private static string Transcript(IReadOnlyList<AgentSessionMessage> messages)
	{
		var lines = messages.Select(
				message => (message.Role == AgentMessageRole.User ? "Person: " : "Agent: ")
						+ message.Text.Trim()).ToList();
		var kept = new List<string>();
		var size = 0;
		// The walk runs from newest to oldest, so when the limit is reached it is always the older
		// messages that are dropped.
		for (var index = lines.Count - 1; index >= 0; index--)
		{
			var line = lines[index];
			// Each line is counted together with its two-character separator.
			if (size + line.Length + 2 > MaxTranscriptCharacters)
			{
				// When the newest message alone is over the limit, its last characters are kept,
				// so the transcript is never just the note. For example, a 70000 character message
				// keeps its final 60000.
				if (kept.Count == 0)
					kept.Add(line[^Math.Min(line.Length, MaxTranscriptCharacters)..]);
				kept.Add(LeftOutNote);
				break;
			}
			kept.Add(line);
			size += line.Length + 2;
		}
		// This restores oldest-first order, which puts the note at the top.
		kept.Reverse();
		return new StringBuilder().AppendJoin("\n\n", kept).ToString();
	}
}
