using System.Collections.Generic;
using TELTATRO.Agents.Drivers;

namespace TELTATRO.Agents.Drivers.CommandLine.Sessions;

/// <summary>What <see cref="ClaudeCliSession"/> hands to one fresh <c>claude</c> process at
/// wake-off: the transcript, its messages, the user's title and whether the folder moved.</summary>
internal sealed record CarriedConversation(
    string Transcript,
    IReadOnlyList<AgentSessionMessage> Messages,
    string? UserTitle,
    bool FolderMoved = false);
