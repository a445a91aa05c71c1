/*
 * Request body for an agent withdrawal application, carrying aliName, aliAccount and a decimal
 * amount.
 */
namespace ValraLor.Client.Models;

public sealed class AgentWithdrawApplyRequestDto
{
    public string aliName { get; set; } = string.Empty;

    public string aliAccount { get; set; } = string.Empty;

    public decimal amount { get; set; }
}
