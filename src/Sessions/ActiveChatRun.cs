namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>
/// One occupied chat slot: a send that has been accepted and not yet finished, and the
/// events it has produced so far.
/// </summary>
/// <remarks>
/// Everything here is a lock-guarded list and a few flags: the background task appends,
/// a poll reads a snapshot.
/// </remarks>
internal sealed class ActiveChatRun
{
    /// <summary>
    /// Stays Guid.Empty until AttachSession is called.
    /// </summary>
    private Guid _sessionID;
    private bool _sawStarted;
    private bool _discardOnEnd;
    private AgentSessionMessage _heldPrompt;
    private readonly object _lock = new();
    private readonly List<AgentEvent> _events = new();
    private readonly List<string> _assistantTexts = new();
    /// <summary>
    /// The two flags are cleared independently. End clears only _isRunning, Release only
    /// _holdsSlot, and Abandon both. So a run can still be running after it has given up the slot.
    /// </summary>
    private bool _isRunning = true;
    private bool _holdsSlot = true;

    /// <summary>Builds a record for a send that has just been accepted.</summary>
    public ActiveChatRun(AgentOwnerKey owner, DateTimeOffset startedAt, CancellationTokenSource cancellation)
    {
        Owner        = owner;
        StartedAt    = startedAt;
        Cancellation = cancellation;
    }

    /// <summary>Who owns the conversation, and so who is allowed to read it.</summary>
    public AgentOwnerKey Owner { get; }

    /// <summary>When the send started.</summary>
    public DateTimeOffset StartedAt { get; }

    /// <summary>Cancels the background run.</summary>
    public CancellationTokenSource Cancellation { get; }

    /// <summary>
    /// Which conversation this slot is appending to, or an empty guid before the
    /// background task has resolved one.
    /// </summary>
    public Guid SessionID
    {
        get { lock (_lock) return _sessionID; }
    }

    /// <summary>true while the background task has not yet finished.</summary>
    public bool IsRunning
    {
        get { lock (_lock) return _isRunning; }
    }

    /// <summary>
    /// true while this record occupies the single slot.
    /// </summary>
    public bool HoldsSlot
    {
        get { lock (_lock) return _holdsSlot; }
    }

    /// <summary>
    /// true once a started event has been recorded since the last <see cref="Reset"/>.
    /// </summary>
    public bool SawStarted
    {
        get { lock (_lock) return _sawStarted; }
    }

    /// <summary>
    /// true once something asked, through <see cref="DiscardWhenEnded"/>, for this session
    /// to be removed when its run has ended.
    /// </summary>
    public bool DiscardOnEnd
    {
        get { lock (_lock) return _discardOnEnd; }
    }

    /// <summary>
    /// Asks for this session to be removed once its run has ended, if this record still
    /// holds the slot. Returns whether there was a run to wait for: false once the slot
    /// has been given up (see <see cref="HoldsSlot"/>). The check runs under the same lock
    /// <see cref="Release"/>/<see cref="Abandon"/> give up the slot under.
    /// </summary>
    public bool DiscardWhenEnded()
    {
        // The check and the set share one lock with Release and Abandon. A discard is therefore
        // either recorded while the slot is still held, or refused.
        lock (_lock)
        {
            if (!_holdsSlot)
            {
                return false;
            }
            _discardOnEnd = true;
            return true;
        }
    }

    /// <summary>Records which conversation the run is appending to.</summary>
    public void AttachSession(Guid sessionID)
    {
        lock (_lock)
        {
            _sessionID = sessionID;
        }
    }

    /// <summary>
    /// Holds a prompt so a retry can send it again, replacing any prompt already held.
    /// </summary>
    public void HoldPrompt(AgentSessionMessage prompt)
    {
        lock (_lock)
        {
            _heldPrompt = prompt;
        }
    }

    /// <summary>
    /// The held prompt, then clears the hold: the retry re-sends it once, not over and
    /// over after a later restart.
    /// </summary>
    public AgentSessionMessage TakeHeldPrompt()
    {
        lock (_lock)
        {
            // Reading and clearing happen under one lock, so two callers can never both receive
            // the same prompt.
            AgentSessionMessage prompt = _heldPrompt;
            _heldPrompt = null;
            return prompt;
        }
    }

    /// <summary>
    /// Records one event the background run produced, and whether the reply text arrived.
    /// </summary>
    public void Record(AgentEvent agentEvent)
    {
        lock (_lock)
        {
            _events.Add(agentEvent);
            // Every event, including empty text, is kept in _events. Only text with visible
            // characters counts toward the reply.
            if (agentEvent.Kind == AgentEventKind.Started)
            {
                _sawStarted = true;
            }
            if (agentEvent.Kind == AgentEventKind.Text && !string.IsNullOrWhiteSpace(agentEvent.Text))
            {
                _assistantTexts.Add(agentEvent.Text);
            }
        }
    }

    /// <summary>
    /// Discards what was recorded for the run so far: events and reply text, and whether
    /// a started event was seen.
    /// </summary>
    public void Reset()
    {
        lock (_lock)
        {
            // Session, held prompt, running, slot and discard flags are left as they are. Only the
            // run's output is cleared.
            _events.Clear();
            _assistantTexts.Clear();
            _sawStarted = false;
        }
    }

    /// <summary>The reply text, joined the way a multi-part answer reads as one.</summary>
    public string AssistantText()
    {
        lock (_lock)
        {
            // Parts "A" and "B" give "A\n\nB". With no text this returns an empty string, not
            // null.
            return string.Join("\n\n", _assistantTexts);
        }
    }

    /// <summary>
    /// The reply's final part's own text, or null when no reply text has arrived.
    /// </summary>
    public string LastAssistantText()
    {
        lock (_lock)
        {
            return _assistantTexts.Count == 0 ? null : _assistantTexts[^1];
        }
    }

    /// <summary>Records the terminal event and marks the run as finished.</summary>
    public void End(AgentEvent terminal)
    {
        lock (_lock)
        {
            // The slot stays held. Only Release or Abandon gives it up.
            _events.Add(terminal);
            _isRunning = false;
        }
    }

    /// <summary>
    /// Lets go of the chat slot without marking the run finished, so the next prompt
    /// can start before this turn's own output stops arriving.
    /// </summary>
    public void Release()
    {
        lock (_lock)
        {
            _holdsSlot = false;
        }
    }

    /// <summary>
    /// Marks the run finished and lets go of the slot, so the next poll does not report
    /// a process that is no longer being watched as still running.
    /// </summary>
    public void Abandon()
    {
        lock (_lock)
        {
            // No terminal event is added, so a snapshot can show a run as stopped without one in
            // its events.
            _isRunning = false;
            _holdsSlot = false;
        }
    }

    /// <summary>A copy of what the run has produced so far, for a poll to read.</summary>
    public AgentRunSnapshot Snapshot()
    {
        lock (_lock)
        {
            // ToArray copies the list, so later appends do not change a snapshot a poll is
            // reading.
            return new AgentRunSnapshot(Owner, _sessionID, StartedAt, _events.ToArray(), _isRunning);
        }
    }
}
