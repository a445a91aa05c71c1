/*
 * Server reply to an agent withdrawal application, giving the outcome, a message, the agent
 * balance, and a flag with warning text when that balance is negative.
 */
namespace ValraLor.Client.Models;

public sealed class AgentWithdrawApplyResultDto
{
    public bool success { get; set; }

    public string message { get; set; } = string.Empty;

    public decimal agentBalance { get; set; }

    public bool hasNegativeAgentBalance { get; set; }

    public string agentBalanceWarning { get; set; } = string.Empty;
}
