using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;

namespace TELTATRO.Agents.Drivers.CommandLine.Claude;

/// <summary>
/// Runs turns of the "claude" command-line tool. Each turn starts one process and reads its
/// stdout line by line, turning each line into events, until the process exits.
/// </summary>
public sealed class ClaudeChatRunner : ICommandLineAgentRunner
{
	public ClaudeChatRunner(
		ICommandLineSettingsSource settings,
		CommandLineDriverOptions? options = null,
		TimeProvider? clock = null)
	{
		_settings = settings;
		_options = options ?? new CommandLineDriverOptions();
		_clock = clock ?? TimeProvider.System;
	}

	public TimeSpan AvailabilityProbeTimeout => _options.AvailabilityProbeTimeout;

	public async Task<AgentAvailability> CheckAvailability(CancellationToken token)
	{
		// Settings are read on every call, so a changed executable path applies to the next check.
		var policy = new ClaudePolicy(_settings.Current);
		var resolved = ClaudeExecutableResolver.Resolve(policy.ExecutableName);
		if (resolved.FoundAt is null)
		{
			return new AgentAvailability(false, NotFoundDetail(policy));
		}
		try
		{
			var startInfo = new ProcessStartInfo
			{
				FileName               = resolved.FileName,
				RedirectStandardOutput = true,
				RedirectStandardError  = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding  = Encoding.UTF8,
				UseShellExecute        = false,
				CreateNoWindow         = true
			};
			foreach (var arg in resolved.LeadingArgs)
			{
				startInfo.ArgumentList.Add(arg);
			}
			startInfo.ArgumentList.Add("--version");
			using var process = Process.Start(startInfo);
			if (process is null)
			{
				return new AgentAvailability(false, $"Could not start '{resolved.FoundAt}'.");
			}
			// Both pipes are read before waiting, so a child that fills a pipe buffer cannot block
			// its own exit.
			var outputTask = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
			var errorTask  = process.StandardError.ReadToEndAsync(CancellationToken.None);
			// The linked source fires on caller cancellation or timeout. The check below tells
			// them apart: caller cancellation is rethrown, a timeout becomes "not available".
			using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token);
			timeoutSource.CancelAfter(AvailabilityProbeTimeout);
			try
			{
				await process.WaitForExitAsync(timeoutSource.Token);
			}
			catch (OperationCanceledException)
			{
				Kill(process);
				if (token.IsCancellationRequested)
				{
					throw;
				}
				return new AgentAvailability(false,
					$"`{resolved.FoundAt} --version` did not return within {AvailabilityProbeTimeout.TotalSeconds:N0} seconds.");
			}
			if (process.ExitCode != 0)
			{
				var detail = (await errorTask).Trim();
				return new AgentAvailability(false, $"`{resolved.FoundAt} --version` exited {process.ExitCode}: {detail}");
			}
			return AgentAvailability.Found(resolved.FoundAt, await outputTask);
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception)
		{
			return new AgentAvailability(false, $"`{resolved.FoundAt}` is not runnable: {exception.Message}");
		}
	}

	public async IAsyncEnumerable<AgentEvent> Run(
		CommandLineRunRequest request,
		[EnumeratorCancellation] CancellationToken token)
	{
		// An already-cancelled turn ends before any file is written or process started.
		if (token.IsCancellationRequested)
		{
			yield return Make(AgentEventKind.Cancelled, "Cancelled by user.");
			yield break;
		}
		var persona = _options.PersonaAtSentenceStartFor(request.PersonaName);
		var policy = new ClaudePolicy(_settings.Current);
		var resolved = ClaudeExecutableResolver.Resolve(policy.ExecutableName);
		if (resolved.FoundAt is null)
		{
			yield return Make(AgentEventKind.Failed,
				$"{persona} could not start: the claude command-line tool was not found. {NotFoundDetail(policy)}");
			yield break;
		}
		// These are declared outside the try because C# forbids yield return inside a try that has
		// a catch, so start errors are captured here and reported after it.
		Process? process = null;
		string? startError = null;
		ToolServerConfigFile? toolServerConfigFile = null;
		PermissionSettingsFile? permissionSettingsFile = null;
		try
		{
			if (request.ToolServers.Count > 0)
			{
				toolServerConfigFile = ToolServerConfigFile.Write(request.ToolServers, request.WorkingDirectory,
					_options.ToolServerConfigFolder, request.AdditionalDirectories);
			}
			if (policy.UsesConfirmTool(request))
			{
				permissionSettingsFile = PermissionSettingsFile.Write(ClaudePolicy.ConfirmToolAskRules,
					request.WorkingDirectory, _options.ToolServerConfigFolder, request.AdditionalDirectories);
			}
			process = StartProcess(request, policy, resolved, toolServerConfigFile?.Path, permissionSettingsFile?.Path);
		}
		catch (Exception exception)
		{
			startError = exception.Message;
		}
		if (process is null)
		{
			// The finally below is never reached on this path, so files written before the start
			// failed are deleted here.
			toolServerConfigFile?.Dispose();
			permissionSettingsFile?.Dispose();
			yield return Make(AgentEventKind.Failed, $"{persona} could not start the claude command-line tool: {startError}");
			yield break;
		}
		var startedAt = _clock.GetTimestamp();
		// Three tasks write (stdout reader, stderr reader, exit waiter), so SingleWriter must stay
		// false. Being unbounded, TryWrite only fails once the writer is completed.
		var channel = Channel.CreateUnbounded<AgentEvent>(new UnboundedChannelOptions
		{
			SingleReader = true,
			SingleWriter = false
		});
		var sink = new RunSink(channel.Writer);
		var parser = new ClaudeStreamLineParser(_clock,
			string.IsNullOrWhiteSpace(request.PersonaName) ? _options.PersonaName : request.PersonaName);

		Task stdoutTask = Task.Run(() => ReadLines(process.StandardOutput, line =>
		{
			foreach (var agentEvent in parser.Parse(line))
			{
				sink.Emit(agentEvent);
			}
		}, sink));
		Task stderrTask = Task.Run(() => ReadLines(process.StandardError, line =>
		{
			// Blank stderr lines are neither remembered nor shown.
			if (string.IsNullOrWhiteSpace(line))
			{
				return;
			}
			sink.RememberStderr(line);
			sink.Emit(Make(AgentEventKind.Text, "[stderr] " + line));
		}, sink));
		// Write the prompt and close stdin; "claude" reads stdin until it is closed, so a process
		// that is still waiting for input while we read stdout forever would hang the turn.
		Task stdinTask = Task.Run(() => WritePrompt(process, request, policy));
		// On cancellation the process is killed. The waiter then sees the exit with the token
		// cancelled and reports Cancelled rather than the exit code.
		var registration = token.Register(() => Kill(process));
		Task waitTask = Task.Run(async () =>
		{
			try
			{
				await process.WaitForExitAsync(CancellationToken.None);
				try
				{
					// Bounded: if a descendant process keeps a pipe open the reader would block
					// forever and this channel would never complete — the turn must still end.
					await Task.WhenAll(stdoutTask, stderrTask, stdinTask).WaitAsync(_readerDrainTimeout);
				}
				catch (Exception)
				{
					// The reader failed or the drain timed out; the exit event below still ends the turn.
				}
				sink.Emit(ExitEvent(persona, process.ExitCode, token.IsCancellationRequested,
					_clock.GetElapsedTime(startedAt), sink.StderrTail()));
			}
			catch (Exception exception)
			{
				sink.Emit(Make(AgentEventKind.Failed, "Waiting for the claude command-line tool to exit failed: " + exception.Message));
			}
			finally
			{
				// Completing in finally guarantees the read loop in Run ends even when the waiter
				// itself failed.
				channel.Writer.TryComplete();
			}
		});
		try
		{
			// No token here on purpose: cancellation kills the process, and the waiter then emits
			// the Cancelled event and completes the channel, which ends this loop.
			await foreach (var next in channel.Reader.ReadAllAsync(CancellationToken.None))
			{
				yield return next;
			}
		}
		finally
		{
			// If the consumer walked away mid-stream, take the process down with it.
			registration.Dispose();
			// This does nothing if the process has already exited, so it is harmless after a
			// normal end.
			Kill(process);
			// Bounded: on a dead-consumer cleanup the pipe may never close; wait a little for the
			// tool to go before its config files are deleted, but not unboundedly.
			try { await waitTask.WaitAsync(_readerDrainTimeout); } catch (Exception) { }
			try
			{
				process.Dispose();
			}
			catch (Exception)
			{
				// The process may still be shutting down.
			}
			toolServerConfigFile?.Dispose();
			permissionSettingsFile?.Dispose();
		}
	}

	/// <summary>
	/// Several tasks emit events into one channel: the stdout and stderr readers and the waiter
	/// that sees the tool exit. Only the first terminal event is passed on; the sink also keeps
	/// the last few stderr lines for the exit message.
	/// </summary>
	private sealed class RunSink
	{
		public RunSink(ChannelWriter<AgentEvent> writer)
		{
			_writer = writer;
		}

		public void Emit(AgentEvent agentEvent)
		{
			lock (_gate)
			{
				// The first terminal event wins. A result event parsed from stdout suppresses the
				// later exit event, and a Failed from the waiter cannot follow a Completed.
				if (agentEvent.IsTerminal)
				{
					if (_terminalSent)
					{
						return;
					}
					_terminalSent = true;
				}
				// After the channel is completed TryWrite returns false, so late events are
				// silently dropped.
				_writer.TryWrite(agentEvent);
			}
		}

		public void RememberStderr(string line)
		{
			lock (_gate)
			{
				_stderrTail.Enqueue(line.Trim());
				while (_stderrTail.Count > StderrTailLines)
				{
					_stderrTail.Dequeue();
				}
			}
		}

		public string StderrTail()
		{
			lock (_gate)
			{
				return string.Join(" | ", _stderrTail);
			}
		}

		private readonly ChannelWriter<AgentEvent> _writer;
		private readonly object _gate = new();
		private readonly Queue<string> _stderrTail = new();
		private bool _terminalSent;
	}

	private static Process StartProcess(
		CommandLineRunRequest request,
		ClaudePolicy policy,
		ClaudeExecutableResolver.Resolved resolved,
		string? toolServerConfigPath,
		string? permissionSettingsPath)
	{
		var startInfo = new ProcessStartInfo
		{
			FileName               = resolved.FileName,
			WorkingDirectory       = request.WorkingDirectory,
			RedirectStandardOutput = true,
			RedirectStandardError  = true,
			RedirectStandardInput  = true,
			StandardOutputEncoding = Encoding.UTF8,
			StandardErrorEncoding  = Encoding.UTF8,
			StandardInputEncoding  = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
			UseShellExecute        = false,
			CreateNoWindow         = true
		};
		policy.ApplyEnvironment(startInfo);
		foreach (var arg in resolved.LeadingArgs)
		{
			startInfo.ArgumentList.Add(arg);
		}
		foreach (var arg in policy.BuildArgs(request, toolServerConfigPath, permissionSettingsPath))
		{
			startInfo.ArgumentList.Add(arg);
		}
		var process = new Process { StartInfo = startInfo };
		if (!process.Start())
		{
			// This exception is caught in Run and becomes a Failed event.
			throw new InvalidOperationException("Process.Start returned false.");
		}
		return process;
	}

	private static async Task WritePrompt(Process process, CommandLineRunRequest request, ClaudePolicy policy)
	{
		try
		{
			if (policy.SendsPromptOnStandardInput(request))
			{
				await process.StandardInput.WriteAsync(request.Prompt);
			}
			// Stdin is closed even when the prompt is passed another way, so the tool sees end of
			// input.
			process.StandardInput.Close();
		}
		catch (IOException)
		{
			// The tool may exit before it reads its input; the exit event reports what went wrong.
		}
		catch (ObjectDisposedException)
		{
			// The process was killed and disposed while the prompt was being written.
		}
	}

	/// <summary>
	/// Reads a stream line by line until the end of the stream — "claude" prints a line per
	/// event as it works, so the reader must drain the stream the whole time, not once when the
	/// process exits.
	/// </summary>
	private async Task ReadLines(StreamReader reader, Action<string> handle, RunSink sink)
	{
		try
		{
			while (true)
			{
				var line = await reader.ReadLineAsync();
				if (line is null)
				{
					break;
				}
				// A handler failure on one line is reported and reading continues with the next
				// line.
				try
				{
					handle(line);
				}
				catch (Exception exception)
				{
					sink.Emit(Make(AgentEventKind.ToolResult, "[unreadable line] " + exception.Message));
				}
			}
		}
		catch (Exception)
		{
			// A broken stream ends the reader; the exit event reports how the process went.
		}
	}

	private AgentEvent ExitEvent(string persona, int exitCode, bool cancelled, TimeSpan elapsed, string stderrTail)
	{
		// This truncates toward zero: 1234.9 ms becomes 1234.
		var durationMs = (long)elapsed.TotalMilliseconds;
		if (cancelled)
		{
			return Make(AgentEventKind.Cancelled, "Cancelled by user.", exitCode, durationMs);
		}
		if (exitCode == 0)
		{
			// A clean exit is not success by itself: when the result event already ended the
			// turn, the sink drops this one, so only a turn with no result event reaches the
			// consumer here — "it exited 0" is then the most we know.
			return Make(AgentEventKind.Completed, "The claude command-line tool exited 0", exitCode, durationMs);
		}
		// With no stderr captured, the message ends at the exit code with no trailing colon.
		var tail = stderrTail.Length == 0 ? "" : ": " + stderrTail;
		return Make(AgentEventKind.Failed, $"{persona} stopped: the claude command-line tool exited {exitCode}{tail}", exitCode, durationMs);
	}

	private AgentEvent Make(AgentEventKind kind, string? text = null, int? exitCode = null, long? durationMs = null)
	{
		return new AgentEvent(kind, _clock.GetUtcNow(), text, null, null, null, null, exitCode, durationMs, false);
	}

	private static string NotFoundDetail(ClaudePolicy policy)
	{
		return $"'{policy.ExecutableName}' is not on the PATH, in a usual install folder, or a file that exists. " +
			"Install the claude command-line tool, or set its path in Settings.";
	}

	private static void Kill(Process process)
	{
		try
		{
			if (!process.HasExited)
			{
				process.Kill(entireProcessTree: true);
			}
		}
		catch (Exception)
		{
			// The process already went away; there is nothing left to stop.
		}
	}

	private const int StderrTailLines = 5;
	private readonly ICommandLineSettingsSource _settings;
	private readonly CommandLineDriverOptions _options;
	private readonly TimeProvider _clock;

	// How long the exit path waits for both stream readers to reach end-of-stream before
	// proceeding anyway. A descendant process that inherited a stdout/stderr write handle (a
	// tool harness, a pager, an editor) keeps the streams open forever on Windows, even after
	// the direct child exits — without this bound the reader Task.Run tasks never complete,
	// the turn channel never completes, and the driver waits forever.
	private static readonly TimeSpan _readerDrainTimeout = TimeSpan.FromSeconds(5);
}
