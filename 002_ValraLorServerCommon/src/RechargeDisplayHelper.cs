/*
 * Maps recharge channel and protocol enum values to display text and descriptions.
 */
namespace ValraLor.ServerCommon;

public static class RechargeDisplayHelper
{
	public static string GetChannelDisplayName(RechargePaymentChannel channel)
	{
		// Values outside the two named channels fall back to Enum.ToString, which gives the member
		// name or, for undefined values, the number.
		return channel switch
		{
			RechargePaymentChannel.支付宝 => "支付宝",
			RechargePaymentChannel.微信 => "微信",
			_ => channel.ToString()
		};
	}

	public static string GetProtocolDisplayName(RechargeProtocolType protocol)
	{
		// Only 虎皮椒 has its own label; others show the enum name.
		return protocol == RechargeProtocolType.虎皮椒 ? "虎皮椒协议" : protocol.ToString();
	}

	public static string GetProtocolDescription(RechargeProtocolType protocol)
	{
		return protocol == RechargeProtocolType.虎皮椒 ? "支持微信与支付宝通道参数" : "当前协议尚未提供专属配置说明。";
	}
}
