// Stand-in for the host's session store: sessions and their messages kept in memory, read through
// IAgentSessionQueries and changed through IAgentSessionCommands. Callers get copies, as from a
// database.
using TELTATRO.Agents.Core;
using TELTATRO.Agents.Drivers.CommandLine.Sessions;

namespace TELTATRO.Host.StandIns;

public sealed class SessionStore : IAgentSessionQueries, IAgentSessionCommands
{
	private readonly object _lock = new();
	// In order of creation.
	private readonly List<(AgentSession Session, DateTimeOffset Created)> _sessions = new();
	private readonly List<AgentSessionMessage> _messages = new();

	public Task<AgentSession> Save(AgentSession session, CancellationToken token = default)
	{
		lock (_lock)
		{
			var stored = Copy(session);
			if (stored.ID == Guid.Empty) stored.ID = Guid.NewGuid();
			var index = _sessions.FindIndex(entry => entry.Session.ID == stored.ID);
			if (index < 0) _sessions.Add((stored, DateTimeOffset.UtcNow));
			else _sessions[index] = (stored, _sessions[index].Created);
			return Task.FromResult(Copy(stored));
		}
	}

	public Task MakeCurrent(Guid sessionID, CancellationToken token = default)
	{
		lock (_lock)
		{
			var chosen = Find(sessionID);
			foreach (var (session, _) in _sessions.Where(entry => entry.Session.Owner == chosen.Owner &&
					string.Equals(entry.Session.MachineName, chosen.MachineName, StringComparison.OrdinalIgnoreCase)))
				session.IsCurrent = session.ID == sessionID;
			return Task.CompletedTask;
		}
	}

	public Task<AgentSession> Current(AgentOwnerKey owner, CancellationToken token = default)
	{
		lock (_lock)
		{
			var current = _sessions.Select(entry => entry.Session).Where(session => session.Owner == owner && session.IsCurrent)
				.OrderByDescending(session => string.Equals(session.MachineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
				.FirstOrDefault();
			return Task.FromResult(current == null ? null : Copy(current));
		}
	}

	public Task<AgentSession> ByID(Guid sessionID, CancellationToken token = default)
	{
		lock (_lock)
		{
			var session = Lookup(sessionID);
			return Task.FromResult(session == null ? null : Copy(session));
		}
	}

	public Task<IReadOnlyList<AgentSessionSummary>> ForOwner(AgentOwnerKey owner, CancellationToken token = default)
	{
		lock (_lock)
		{
			IReadOnlyList<AgentSessionSummary> summaries = _sessions.Where(entry => entry.Session.Owner == owner)
				.Select((entry, index) => new AgentSessionSummary(entry.Session.ID, index + 1, entry.Session.Title,
					entry.Session.IsCurrent, entry.Created, entry.Session.DateLastActivity) { UserTitle = entry.Session.UserTitle })
				.ToList();
			return Task.FromResult(summaries);
		}
	}

	public Task<IReadOnlyList<AgentSessionMessage>> Messages(Guid sessionID, CancellationToken token = default)
	{
		lock (_lock)
		{
			IReadOnlyList<AgentSessionMessage> messages = _messages.Where(message => message.SessionID == sessionID)
				.OrderBy(message => message.Sequence).Select(Copy).ToList();
			return Task.FromResult(messages);
		}
	}

	public Task AppendMessage(AgentSessionMessage message, CancellationToken token = default)
	{
		lock (_lock)
		{
			var stored = Copy(message);
			stored.Sequence = _messages.Count(existing => existing.SessionID == message.SessionID) + 1;
			_messages.Add(stored);
			return Task.CompletedTask;
		}
	}

	public Task SetCommandLineSessionID(Guid sessionID, string commandLineSessionID, string reportedModel, CancellationToken token = default)
	{
		lock (_lock)
		{
			var session = Find(sessionID);
			session.CommandLineSessionID = commandLineSessionID;
			if (reportedModel != null) session.Model = reportedModel;
			return Task.CompletedTask;
		}
	}

	public Task TouchLastActivity(Guid sessionID, DateTimeOffset at, CancellationToken token = default)
	{
		lock (_lock)
		{
			Find(sessionID).DateLastActivity = at;
			return Task.CompletedTask;
		}
	}

	public Task Delete(Guid sessionID, CancellationToken token = default)
	{
		lock (_lock)
		{
			_sessions.RemoveAll(entry => entry.Session.ID == sessionID);
			_messages.RemoveAll(message => message.SessionID == sessionID);
			return Task.CompletedTask;
		}
	}

	private AgentSession Lookup(Guid sessionID) =>
		_sessions.Select(entry => entry.Session).FirstOrDefault(session => session.ID == sessionID);

	private AgentSession Find(Guid sessionID) =>
		Lookup(sessionID) ?? throw new KeyNotFoundException($"There is no session {sessionID}.");

	private static AgentSession Copy(AgentSession session) => new()
	{
		ID = session.ID, Owner = session.Owner, CommandLineSessionID = session.CommandLineSessionID, Title = session.Title,
		UserTitle = session.UserTitle, WorkingDirectory = session.WorkingDirectory, MachineName = session.MachineName,
		Model = session.Model, Effort = session.Effort, IsCurrent = session.IsCurrent, DateLastActivity = session.DateLastActivity,
	};

	private static AgentSessionMessage Copy(AgentSessionMessage message) => new()
	{
		SessionID = message.SessionID, Sequence = message.Sequence, Role = message.Role, Text = message.Text,
		Timestamp = message.Timestamp, From = message.From,
	};
}
