/*
 * Runs one command-line agent turn at a time for each owner and keeps the conversation in the
 * host's session store. Send reserves a slot for the owner in _runs under _startLock, resolves the
 * owner's working folder and rewrites the managed context block there, then picks a resumable
 * stored session or starts a new one. It streams the runner's events, raising each to the
 * EventReceived subscribers. Once the run completes, fails or is cancelled, it stores the held
 * user prompt and the reply, then releases the slot in a finally block. If the agent rejects a
 * stored resume id as stale, the id is cleared and the request is retried once without it.
 */
using System.Collections.Concurrent;
using TELTATRO.Agents.Core;
using TELTATRO.Agents.Drivers.CommandLine.Context;
using TELTATRO.Agents.Drivers.Context;
using TELTATRO.Common.Logging;

namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>
/// Drives one agent conversation per owner item over the command-line agent.
///
/// There is no API session handle here, so the coordinator owns the history: each
/// turn resumes the agent's own copy of the conversation by
/// <c>--resume &lt;id&gt;</c>, with our message store as the fallback when that id
/// is missing or stale.
/// </summary>
public sealed class CommandLineSessionCoordinator : IAgentSessionCoordinator
{
  /// <summary>
  /// TitleFrom keeps the first non-blank line of the prompt and cuts it to this length, so a first
  /// line of 120 characters becomes its first 80.
  /// </summary>
  private const int TitleMaxLength = 80;
  /// <summary>
  /// Text events that begin with this prefix are logged as warnings and are never recorded on the
  /// run or raised to subscribers.
  /// </summary>
  private const string ErrorOutputPrefix = "[stderr]";
  /// <summary>
  /// Matched case-insensitively inside a failure text to decide that the stored resume id is stale.
  /// </summary>
  private const string StaleResumeMarker = "No conversation found";
  private const string AlreadyRunningMessage = "A reply is already in progress for this item. Stop it or wait for it to finish.";

  private readonly ICommandLineAgentRunner _runner;
  private readonly IAgentSessionQueries _sessions;
  private readonly IAgentSessionCommands _sessionCommands;
  /// <summary>
  /// Keyed by owner kind with ordinal comparison. ToDictionary throws if two sources report the
  /// same kind, so each kind must be registered only once.
  /// </summary>
  private readonly Dictionary<string, IAgentOwnerContextSource> _ownerSources;
  private readonly ICommandLineSettingsSource _settings;
  private readonly IErrorLogger _logger;
  private readonly CommandLineDriverOptions _options;
  private readonly MarkerBlock _markerBlock;
  private readonly SessionTakeOver _takeOver;
  private readonly IToolServerSource? _toolServers;
  private readonly TimeProvider _clock;
  /// <summary>
  /// Holds at most one entry per owner. An entry can stay after its run ends, unless it is marked
  /// for discard, so Snapshot can still return the last run's state.
  /// </summary>
  private readonly ConcurrentDictionary<AgentOwnerKey, ActiveChatRun> _runs = new();
  /// <summary>
  /// Makes the check-then-replace in ReserveSlot atomic, so two concurrent sends for one owner
  /// cannot both pass the HoldsSlot test.
  /// </summary>
  private readonly object _startLock = new();

  public CommandLineSessionCoordinator(
    ICommandLineAgentRunner runner,
    IAgentSessionQueries sessions,
    IAgentSessionCommands sessionCommands,
    IEnumerable<IAgentOwnerContextSource> ownerSources,
    ICommandLineSettingsSource settings,
    IErrorLogger logger,
    CommandLineDriverOptions? options = null,
    TimeProvider? clock = null,
    IToolServerSource? toolServers = null)
  {
    _runner = runner;
    _sessions = sessions;
    _sessionCommands = sessionCommands;
    _ownerSources = ownerSources.ToDictionary(source => source.OwnerKind, StringComparer.Ordinal);
    _settings = settings;
    _logger = logger;
    _options = options ?? new CommandLineDriverOptions();
    _markerBlock = new MarkerBlock(_options.MarkerTag);
    // The takeover helper is bound to this machine's name, which is the same name used by the
    // resume checks and stored on new sessions.
    _takeOver = new SessionTakeOver(sessions, sessionCommands, Environment.MachineName);
    // Every timestamp used for session age, messages and events comes from this injectable clock.
    _clock = clock ?? TimeProvider.System;
    _toolServers = toolServers;
  }

  public event Action<AgentOwnerKey, AgentEvent>? EventReceived;

  /// <summary>
  /// Uses the same HoldsSlot test as ReserveSlot, so true here means a new Send for this owner
  /// would be refused.
  /// </summary>
  public bool IsRunning(AgentOwnerKey owner) =>
    _runs.TryGetValue(owner, out var run) && run.HoldsSlot;

  public AgentRunSnapshot? Snapshot(AgentOwnerKey owner) =>
    _runs.TryGetValue(owner, out var run) ? run.Snapshot() : null;

  public void Cancel(AgentOwnerKey owner)
  {
    // Does nothing when the owner has no running run. Otherwise it only signals cancellation, and
    // the run's own Send still stores the outcome and releases the slot.
    if (_runs.TryGetValue(owner, out var run) && run.IsRunning)
      CancelRun(run);
  }

  public void CancelAll()
  {
    // Entries stay in the map after being cancelled here; each one's Send removes or keeps it when
    // it ends.
    foreach (var run in _runs.Values.Where(run => run.IsRunning))
      CancelRun(run);
  }

  public async Task NewChat(AgentOwnerKey owner)
  {
    Cancel(owner);
    // The current stored session is flagged as no longer current before any takeover retirement,
    // whether or not a run was active.
    var current = await _sessions.Current(owner, CancellationToken.None).ConfigureAwait(false);
    if (current != null)
    {
      current.IsCurrent = false;
      await _sessionCommands.Save(current, CancellationToken.None).ConfigureAwait(false);
    }
    if (_options.TakeOverFromOtherComputers)
      await _takeOver.Retire(owner, CancellationToken.None).ConfigureAwait(false);
    // A finished run is history; a still-running one keeps holding its slot until its
    // process stops, so the reply cannot land in the conversation it was retired from.
    if (_runs.TryGetValue(owner, out var finished) && !finished.DiscardWhenEnded())
      _runs.TryRemove(new(owner, finished));
  }

  /// <summary>
  /// Returns a conversation id without running the agent. It returns the current session when
  /// CanResume accepts it here, or when the takeover helper reports a moved-folder conversation.
  /// Otherwise it starts a session with an empty prompt, which gives that session an empty title.
  /// </summary>
  public async Task<Guid> EnsureConversation(AgentOwnerKey owner, CancellationToken token)
  {
    if (!_ownerSources.TryGetValue(owner.Kind, out var ownerSource))
      throw new NotSupportedException($"No owner context source is registered for owner kind '{owner.Kind}'.");
    var context = await ownerSource.Resolve(owner.ID, token).ConfigureAwait(false);
    // CreateDirectory also succeeds when the folder exists, and its full path is the value the
    // resume checks compare with the stored working directory.
    var folder = Directory.CreateDirectory(context.WorkingDirectory).FullName;
    var now = _clock.GetUtcNow();
    var current = await _sessions.Current(owner, token).ConfigureAwait(false);
    // An empty ID means there is no stored row, so resume is not even checked. CanResume requires
    // a non-blank agent session id, the same machine and folder, and activity within its age
    // limit.
    if (current != null && current.ID != Guid.Empty &&
        SessionResumeRule.CanResume(current, Environment.MachineName, folder, now))
      return current.ID;
    if (await _takeOver.FolderMovedConversation(current, folder, token).ConfigureAwait(false) != null)
      return current.ID;
    var started = await StartSession(owner, current, folder, "",
      null, EffectiveSettings(_settings.Current, null), now, token).ConfigureAwait(false);
    return started.ID;
  }

  public Task Send(AgentOwnerKey owner, string prompt, CancellationToken token) =>
    Send(owner, prompt, null, token);

  public async Task Send(AgentOwnerKey owner, string prompt, AgentTurnProfile? profile, CancellationToken token)
  {
    // A blank or whitespace-only prompt is rejected before any slot is reserved.
    if (string.IsNullOrWhiteSpace(prompt)) throw new ArgumentException("Type a message first.", nameof(prompt));

    // The linked source lets both the caller's token and Cancel stop the run. It is disposed when
    // Send returns, which is why CancelRun ignores ObjectDisposedException.
    using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
    var run = new ActiveChatRun(owner, _clock.GetUtcNow(), cancellation);
    // Throws the user-facing AlreadyRunningMessage while another run for this owner holds its
    // slot. From here on, every exit path must remove or release this run.
    ReserveSlot(owner, run);

    CommandLineRunRequest request;
    AgentSession session;
    try
    {
      if (!_ownerSources.TryGetValue(owner.Kind, out var ownerSource))
        throw new NotSupportedException($"No owner context source is registered for owner kind '{owner.Kind}'.");
      var context = await ownerSource.Resolve(owner.ID, token).ConfigureAwait(false);
      var folder = Directory.CreateDirectory(context.WorkingDirectory).FullName;
      // The context file is rewritten only when its managed content changed. Its order is house
      // rules (when placed in the block), then the profile system prompt, then the owner context.
      _markerBlock.WriteIfChanged(
        Path.Combine(folder, _options.ContextFileName),
        ManagedBlockBody(profile?.SystemPrompt, context.ContextBody, HouseRulesForBlock()));

      var now = _clock.GetUtcNow();
      var settings = EffectiveSettings(_settings.Current, profile);
      var current = await _sessions.Current(owner, token).ConfigureAwait(false);
      // With no current session, a blank session with an empty ID is used. It can never resume, so
      // it always leads to StartSession.
      session = current ?? new();
      var canResume = session.ID != Guid.Empty &&
                      SessionResumeRule.CanResume(session, Environment.MachineName, folder, now);
      // Only a fresh start looks for an earlier conversation to carry over, and that
      // conversation's user title is passed to the new session.
      var earlier = canResume ? null : await EarlierConversation(owner, current, folder, token).ConfigureAwait(false);
      if (!canResume)
        session = await StartSession(owner, current, folder, prompt, earlier?.UserTitle, settings, now, token).ConfigureAwait(false);
      run.AttachSession(session.ID);
      // A successful hand-over is settled before the agent ever runs, so a dying app can
      // only duplicate the carry-over, never lose the earlier conversation outright.
      if (earlier != null)
        await _takeOver.StoreCarried(session.ID, earlier, token).ConfigureAwait(false);
      // Held for storage only when the run completes: recording it now would leave a dead
      // prompt behind if the user aborts the run before it sends anything.
      run.HoldPrompt(new()
      {
        SessionID = session.ID, Role = AgentMessageRole.User, Text = prompt, Timestamp = now, From = profile?.From
      });

      // Only the text sent to the agent gets the preamble; the held prompt stores the user's plain
      // text.
      var message = WithPreamble(profile?.PromptPreamble, prompt);
      request = new()
      {
        Owner = owner,
        WorkingDirectory = folder,
        Prompt = earlier is null ? message : SessionTakeOver.FirstMessage(earlier, message),
        ResumeSessionID = canResume ? session.CommandLineSessionID : null,
        Model = NullWhenBlank(settings.Model),
        Effort = NullWhenBlank(settings.Effort),
        AdditionalDirectories = context.AdditionalDirectories.ToList(),
        ToolServers = _toolServers is null ? [] : (await _toolServers.Resolve(owner, folder, token).ConfigureAwait(false)).ToList(),
        ExtraAllowedTools = (profile?.ExtraAllowedTools ?? _options.ExtraAllowedTools).ToList(),
        ExtraDisallowedTools = _options.ExtraDisallowedTools.Concat(profile?.ExtraDisallowedTools ?? []).ToList(),
        ConfirmTool = _options.ConfirmTool,
        PersonaName = NullWhenBlank(profile?.PersonaName)
      };
    }
    catch
    {
      run.Abandon();
      _runs.TryRemove(new(owner, run));
      throw;
    }

    // Set once streaming has finished and storage begins, so an exception thrown while storing is
    // never reported as retryable.
    var isPersisting = false;
    AgentEvent terminal;
    try
    {
      terminal = await StreamWithRetry(run, session.ID, request, cancellation.Token).ConfigureAwait(false);
      if (terminal.Kind == AgentEventKind.Completed)
        terminal = terminal with { FinalText = run.LastAssistantText() };
      isPersisting = true;
      await Persist(run, session.ID, terminal, request.PersonaName).ConfigureAwait(false);
    }
    catch (Exception error)
    {
      _logger.AddToErrorLog(error, $"The agent run for {owner} failed.");
      // A failure is retryable only when the options' predicate says so, storage had not begun,
      // and the agent never reported Started. With no predicate, no failure is retryable.
      var isRetryable = (_options.IsRetryableFailure?.Invoke(error) ?? false)
                        && !isPersisting && !run.SawStarted;
      terminal = new AgentEvent(AgentEventKind.Failed, _clock.GetUtcNow(), error.Message) { IsRetryable = isRetryable };
      // A transient failure is left for the retry, which stores the outcome instead, so a
      // recovered reply does not get chased by a stale failure bubble.
      if (!isRetryable)
        await TryStoreFailure(run, session.ID, terminal, request.PersonaName).ConfigureAwait(false);
    }

    // The terminal event is recorded on the run before subscribers hear it. The finally block
    // releases the slot even if raising fails, although Raise already catches each subscriber's
    // exception.
    run.End(terminal);
    try
    {
      Raise(owner, terminal);
    }
    finally
    {
      run.Release();
      // An entry marked for discard is removed only if the map still holds this run for the owner.
      if (run.DiscardOnEnd)
        _runs.TryRemove(new(owner, run));
    }
  }

  /// <summary>
  /// The conversation this agent was following on another computer, reachable from the
  /// stored resume id, unless the user has ended it.
  /// </summary>
  private async Task<CarriedConversation?> EarlierConversation(
    AgentOwnerKey owner, AgentSession? current, string folder, CancellationToken token)
  {
    // The working folder changing means the item is being followed from another computer,
    // so that computer's own conversation is carried over even when the option is off.
    var carried = await _takeOver.FolderMovedConversation(current, folder, token).ConfigureAwait(false);
    // A moved-folder conversation is used whenever one exists; the broader earlier-conversation
    // lookup runs only when the takeover option is on.
    if (carried != null || !_options.TakeOverFromOtherComputers)
      return carried;
    return await _takeOver.EarlierConversation(owner, current, token).ConfigureAwait(false);
  }

  /// <summary>
  /// What the host wrote into the shared managed block: the owner's standing system
  /// prompt, then the item's own context.
  /// </summary>
  public static string ManagedBlockBody(string? profileSystemPrompt, string ownerContextBody, string? houseRules = null)
  {
    // Example: house rules "Rules", system prompt " Be brief " and context "Notes" give
    // "Rules\n\nBe brief\n\nNotes". Blank parts drop out without leaving separators, but the owner
    // context itself is not trimmed.
    var body = ProfileThenOwnerContext(profileSystemPrompt, ownerContextBody);
    return string.IsNullOrWhiteSpace(houseRules)
      ? body
      : string.IsNullOrWhiteSpace(body)
        ? houseRules.Trim()
        : houseRules.Trim() + "\n\n" + body;
  }

  private static string ProfileThenOwnerContext(string? profileSystemPrompt, string ownerContextBody) =>
    string.IsNullOrWhiteSpace(profileSystemPrompt)
      ? ownerContextBody
      : string.IsNullOrWhiteSpace(ownerContextBody)
        ? profileSystemPrompt.Trim()
        : profileSystemPrompt.Trim() + "\n\n" + ownerContextBody;

  private static string WithPreamble(string? preamble, string prompt) =>
    string.IsNullOrWhiteSpace(preamble) ? prompt : preamble.Trim() + "\n\n" + prompt;

  /// <summary>
  /// House rules go into the managed block only for ManagedBlock placement; any other placement
  /// leaves them out of it here.
  /// </summary>
  private string? HouseRulesForBlock() =>
    _options.HouseRulesPlacement == HouseRulesPlacement.ManagedBlock ? _options.HouseRules : null;

  /// <summary>
  /// For model and effort, the host's non-blank value wins over the profile's. The chosen model is
  /// passed through ResolveKnownLatest, while the executable path and full access come only from
  /// the host.
  /// </summary>
  private static CommandLineRunSettings EffectiveSettings(CommandLineRunSettings host, AgentTurnProfile? profile) => new()
  {
    ExecutablePath = host.ExecutablePath,
    Model = (NullWhenBlank(host.Model) ?? NullWhenBlank(profile?.Model)) is { } model
      ? ClaudeModels.ResolveKnownLatest(model)
      : null,
    Effort = NullWhenBlank(host.Effort) ?? NullWhenBlank(profile?.Effort),
    AllowFullAccess = host.AllowFullAccess
  };

  private void ReserveSlot(AgentOwnerKey owner, ActiveChatRun run)
  {
    lock (_startLock)
    {
      // An existing entry that no longer holds its slot is replaced without error.
      if (_runs.TryGetValue(owner, out var current) && current.HoldsSlot)
        throw new InvalidOperationException(AlreadyRunningMessage);
      _runs[owner] = run;
    }
  }

  private async Task<AgentSession> StartSession(
    AgentOwnerKey owner,
    AgentSession? current,
    string folder,
    string prompt,
    string? carriedUserTitle,
    CommandLineRunSettings settings,
    DateTimeOffset now,
    CancellationToken token)
  {
    // A current row with no stored messages is reused instead of being left empty. Otherwise a new
    // row is saved with an empty ID, and the session returned by Save is used.
    var reuseCurrentRow = current != null && current.ID != Guid.Empty &&
                          (await _sessions.Messages(current.ID, token).ConfigureAwait(false)).Count == 0;
    var created = await _sessionCommands.Save(new()
    {
      ID = reuseCurrentRow ? current!.ID : Guid.Empty,
      Owner = owner,
      WorkingDirectory = folder,
      MachineName = Environment.MachineName,
      Title = TitleFrom(prompt),
      UserTitle = (reuseCurrentRow ? current!.UserTitle : null) ?? carriedUserTitle,
      Model = NullWhenBlank(settings.Model),
      Effort = NullWhenBlank(settings.Effort),
      IsCurrent = true,
      DateLastActivity = now
    }, token).ConfigureAwait(false);
    await _sessionCommands.MakeCurrent(created.ID, token).ConfigureAwait(false);
    return created;
  }

  /// <summary>
  /// Runs the prepared request, falling back to a fresh conversation when the stored
  /// agent session cannot be resumed.
  /// </summary>
  private async Task<AgentEvent> StreamWithRetry(
    ActiveChatRun run, Guid sessionID, CommandLineRunRequest request, CancellationToken token)
  {
    var terminal = await Stream(run, sessionID, request, token).ConfigureAwait(false);
    // Retries only when the request used a resume id, this attempt never reported Started, and the
    // failure looks stale, so there is at most one retry.
    if (request.ResumeSessionID == null || run.SawStarted || !IsStaleResumeFailure(terminal, request.ResumeSessionID))
      return terminal;

    _logger.AddWarningToErrorLog(
      $"The command-line agent refused to resume session {request.ResumeSessionID} ({terminal.Text}); retrying once without resume.");
    // The stored agent session id is cleared with CancellationToken.None, so later turns stop
    // trying to resume it even if this run is being cancelled.
    await _sessionCommands.SetCommandLineSessionID(sessionID, null, null, CancellationToken.None).ConfigureAwait(false);
    run.Reset();
    // Every field is copied unchanged except the resume id, so the retry still carries any
    // earlier-conversation history in its prompt.
    var fresh = new CommandLineRunRequest
    {
      Owner = request.Owner,
      WorkingDirectory = request.WorkingDirectory,
      Prompt = request.Prompt,
      ResumeSessionID = null,
      Model = request.Model,
      Effort = request.Effort,
      AdditionalDirectories = request.AdditionalDirectories,
      ToolServers = request.ToolServers,
      ExtraAllowedTools = request.ExtraAllowedTools,
      ExtraDisallowedTools = request.ExtraDisallowedTools,
      ConfirmTool = request.ConfirmTool,
      PersonaName = request.PersonaName
    };
    return await Stream(run, sessionID, fresh, token).ConfigureAwait(false);
  }

  /// <summary>
  /// A failure counts as stale only if it has an exit code and its text contains the marker in any
  /// case or the exact resume id. A failure without an exit code never counts.
  /// </summary>
  private static bool IsStaleResumeFailure(AgentEvent terminal, string resumeSessionID) =>
    terminal.Kind == AgentEventKind.Failed && terminal.ExitCode.HasValue && terminal.Text != null &&
    (terminal.Text.Contains(StaleResumeMarker, StringComparison.OrdinalIgnoreCase) ||
     terminal.Text.Contains(resumeSessionID, StringComparison.Ordinal));

  /// <summary>
  /// Drains one run's events, stopping at the first terminal event.
  /// </summary>
  private async Task<AgentEvent> Stream(
    ActiveChatRun run, Guid sessionID, CommandLineRunRequest request, CancellationToken token)
  {
    try
    {
      await foreach (var agentEvent in _runner.Run(request, token).WithCancellation(token).ConfigureAwait(false))
      {
        // Terminal events are returned without being recorded or raised here; Send raises them
        // after storage.
        if (agentEvent.IsTerminal) return agentEvent;
        if (IsErrorOutput(agentEvent))
        {
          _logger.AddWarningToErrorLog(
            $"Error output from the command-line agent for {run.Owner}: {agentEvent.Text}");
          continue;
        }
        run.Record(agentEvent);
        if (agentEvent.Kind == AgentEventKind.Started)
        {
          // On Started, the held user prompt is first stored, and the agent's own session id and
          // model are saved for later resumes.
          await StoreHeldPrompt(run).ConfigureAwait(false);
          if (!string.IsNullOrWhiteSpace(agentEvent.SessionID))
            await _sessionCommands.SetCommandLineSessionID(
              sessionID, agentEvent.SessionID, NullWhenBlank(agentEvent.Model), CancellationToken.None).ConfigureAwait(false);
        }
        Raise(run.Owner, agentEvent);
      }
    }
    catch (OperationCanceledException) when (token.IsCancellationRequested)
    {
      return new AgentEvent(AgentEventKind.Cancelled, _clock.GetUtcNow());
    }
    // A stream that ends without a terminal event is reported as a failure that names the persona.
    return new(AgentEventKind.Failed, _clock.GetUtcNow(),
      $"{_options.PersonaAtSentenceStartFor(request.PersonaName)} stopped without giving a result.");
  }

  private async Task Persist(ActiveChatRun run, Guid sessionID, AgentEvent terminal, string? personaName)
  {
    await StoreHeldPrompt(run).ConfigureAwait(false);
    // A cancelled run still gets its held prompt stored, but stores no reply or failure text and
    // does not update last activity.
    if (terminal.Kind == AgentEventKind.Cancelled) return;
    var assistantText = run.AssistantText();
    // Assistant text produced before a failure is stored before the system message that describes
    // the failure.
    if (assistantText.Length > 0)
      await AppendMessage(sessionID, AgentMessageRole.Assistant, assistantText).ConfigureAwait(false);
    if (terminal.Kind == AgentEventKind.Failed)
      await AppendMessage(sessionID, AgentMessageRole.System, FailureText(terminal, personaName)).ConfigureAwait(false);
    // Last activity is updated only after a completed or failed run, and it is what CanResume
    // measures the age limit against.
    await _sessionCommands.TouchLastActivity(sessionID, _clock.GetUtcNow(), CancellationToken.None).ConfigureAwait(false);
  }

  private async Task StoreHeldPrompt(ActiveChatRun run)
  {
    var prompt = run.TakeHeldPrompt();
    if (prompt != null)
      await _sessionCommands.AppendMessage(prompt, CancellationToken.None).ConfigureAwait(false);
  }

  private async Task TryStoreFailure(ActiveChatRun run, Guid sessionID, AgentEvent failure, string? personaName)
  {
    // With no session id, nothing is stored. Storage errors are logged rather than thrown, so Send
    // still raises the failure and releases the slot.
    if (sessionID == Guid.Empty) return;
    try
    {
      await StoreHeldPrompt(run).ConfigureAwait(false);
      await AppendMessage(sessionID, AgentMessageRole.System, FailureText(failure, personaName)).ConfigureAwait(false);
    }
    catch (Exception error)
    {
      _logger.AddToErrorLog(error, "The failure message could not be stored.");
    }
  }

  private Task AppendMessage(Guid sessionID, AgentMessageRole role, string text) =>
    _sessionCommands.AppendMessage(new()
    {
      SessionID = sessionID, Role = role, Text = text, Timestamp = _clock.GetUtcNow()
    }, CancellationToken.None);

  private void Raise(AgentOwnerKey owner, AgentEvent agentEvent)
  {
    // The delegate is copied once, so subscribers added or removed during the loop do not affect
    // this event. Each subscriber is called separately, so one that throws does not stop the
    // others.
    var subscribers = EventReceived;
    if (subscribers == null) return;
    foreach (Action<AgentOwnerKey, AgentEvent> subscriber in subscribers.GetInvocationList())
    {
      try
      {
        subscriber(owner, agentEvent);
      }
      catch (Exception error)
      {
        _logger.AddWarningToErrorLog($"An agent event subscriber threw {error.GetType().Name}: {error.Message}");
      }
    }
  }

  /// <summary>
  /// Stops a run safely. Runs are retired rather than disposed — the process stop
  /// completes later, on a thread that may still be inside its own cancellation —
  /// so a run that already finished is left alone.
  /// </summary>
  private static void CancelRun(ActiveChatRun run)
  {
    try
    {
      // Cancel throws ObjectDisposedException once Send has left its using scope; a run that has
      // already finished is simply ignored.
      run.Cancellation.Cancel();
    }
    catch (ObjectDisposedException)
    {
    }
  }

  private static bool IsErrorOutput(AgentEvent agentEvent) =>
    agentEvent.Kind == AgentEventKind.Text &&
    agentEvent.Text != null &&
    agentEvent.Text.StartsWith(ErrorOutputPrefix, StringComparison.Ordinal);

  private string FailureText(AgentEvent failure, string? personaName) =>
    string.IsNullOrWhiteSpace(failure.Text)
      ? $"{_options.PersonaAtSentenceStartFor(personaName)} could not finish this reply."
      : failure.Text;

  /// <summary>
  /// Lets blank strings from settings and profiles count as unset in the ?? fallbacks.
  /// </summary>
  private static string? NullWhenBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

  private static string TitleFrom(string prompt)
  {
    // Splits on '\n' only, and Trim also strips a trailing '\r'. An empty prompt, as
    // EnsureConversation passes, gives an empty title.
    var firstLine = prompt.Split('\n')
      .Select(line => line.Trim())
      .FirstOrDefault(line => line.Length > 0) ?? "";
    return firstLine.Length <= TitleMaxLength ? firstLine : firstLine[..TitleMaxLength];
  }
}
