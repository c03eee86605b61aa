namespace BelriNo.Models;

/// <summary>
/// RunCommand payload pushed by the hub. Type names the interpreter: "powershell" or "cmd" on
/// Windows; elsewhere every script runs in the POSIX shell. The script is stopped after TimeoutSec.
/// </summary>
public sealed record AgentCommand(
    string CommandId,
    string Type,
    string Tier,
    string Script,
    int    TimeoutSec = 300);
