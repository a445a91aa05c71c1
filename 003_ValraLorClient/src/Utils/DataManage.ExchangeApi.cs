using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ValraLor.Client.Models;

namespace ValraLor.Client.Utils;

public static partial class DataManage
{
    public static async Task<AgentCommissionExchangeResultDto> ExchangeAgentCommissionAsync(AgentCommissionExchangeRequestDto request)
    {
        ArgumentNullException.ThrowIfNull(request);
        HttpResponseMessage response = await PostAsync("ClientRecharge/ExchangeCommission", request);
        // Server errors (5xx) throw through EnsureSuccessStatusCode. Other failures return the
        // response body as the message instead of throwing.
        if ((int)response.StatusCode >= 500)
        {
            response.EnsureSuccessStatusCode();
        }
        if (!response.IsSuccessStatusCode)
        {
            return new AgentCommissionExchangeResultDto
            {
                message = await response.Content.ReadAsStringAsync()
            };
        }
        AgentCommissionExchangeResultDto? result =
            await response.Content.ReadFromJsonAsync<AgentCommissionExchangeResultDto>();
        // A null JSON body still yields a result, with a fixed message.
        return result ?? new AgentCommissionExchangeResultDto { message = "佣金兑换响应为空" };
    }
}
