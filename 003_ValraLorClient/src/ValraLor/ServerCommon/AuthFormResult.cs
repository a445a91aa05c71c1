namespace ValraLor.ServerCommon;

/// <summary>
/// 登录窗口表单操作结果。
/// Field 用于告诉前端应把错误提示放在哪个输入框下方。
/// </summary>
public sealed record AuthFormResult(string Message,string? Field = null,int? SmsCodeLength = null,int? SmsSendIntervalSeconds = null);
