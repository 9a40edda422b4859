namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>
/// Who sent a message: a person over the web site or the API (<see cref="Speaker"/> alone
/// identifies them), or another agent (<see cref="Speaker"/> plus <see cref="Link"/> to the
/// task or topic that carried it, and <see cref="Reference"/>, the agent's own identifier for
/// that job, where there is one).
/// </summary>
public sealed record AgentMessageFrom(string Speaker, string Link = null, string Reference = null);
