/*
 * Validates account form input: each Validate method returns null when the input passes, or a
 * Chinese message for the first rule that fails. Checks run in a fixed order, so cheap length and
 * emptiness tests come before character scans. The string constants hold header and form field
 * names, and AuthFormResult bundles a message with an optional field name, SMS code length and
 * send interval.
 */
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ValraLor.ServerCommon;

public static class AccountFormRules
{
    public const string ErrorFieldHeaderName = "X-SELVARIO-Error-Field";
    public const string SmsCodeLengthHeaderName = "X-SELVARIO-Sms-Code-Length";
    public const string SmsSendIntervalHeaderName = "X-SELVARIO-Sms-Send-Interval";
    public const string PhoneField = "phone";
    public const string CodeField = "validationCode";
    public const string PasswordField = "password";
    public const string NickNameField = "nickName";
    public const string InviteField = "inviteUid";
    public const int MinNickNameLength = 8;
    public const int MaxNickNameLength = 10;
    public const int NickNameInputMaxLength = 32;
    public const int MinPasswordLength = 6;
    public const int MaxPasswordLength = 30;
    public const int LoginPasswordInputMaxLength = 128;
    public const int NewPasswordInputMaxLength = 30;
    /// <summary>
    /// Built from the const declared below it; a const is a compile-time value, so declaring it
    /// after this line does not matter.
    /// </summary>
    private static readonly char[] ReservedCharacters = ProtocolReservedCharacters.ToCharArray();
    public const string ProtocolReservedCharacters = "一丶丨｛｝";

    public static string? ValidatePhone(string? value)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        // Trimmed input must be exactly 11 ASCII digits starting with '1'. For example
        // "12345678901" passes, while "1234567890" (10 digits) or "1234567890a" fail.
        return trimmed.Length == 11 && trimmed[0] == '1'
            && trimmed.All(static character => character >= '0' && character <= '9')
            ? null
            : "请输入正确的手机号";
    }

    /// <summary>
    /// Counts trimmed UTF-16 code units, weighting ASCII (&lt;= 127) as 1 and anything else as 2. A
    /// character outside the BMP is a surrogate pair, so it counts 4.
    /// </summary>
    public static int GetNickNameLength(string? value)
    {
        var length = 0;
        var normalized = value?.Trim() ?? string.Empty;
        foreach (var character in normalized)
            length += character <= 127 ? 1 : 2;
        return length;
    }

    public static string? ValidateNickName(string? value, bool requireMinimumLength = true)
    {
        var rawValue = value ?? string.Empty;
        var normalized = rawValue.Trim();
        if (normalized.Length == 0) return "请输入玩家名";
        // This rejects very long raw input before the per-character scan runs. The limit is
        // NickNameInputMaxLength (32), but the message quotes MaxNickNameLength.
        if (normalized.Length > NickNameInputMaxLength)
            return "玩家名最多" + MaxNickNameLength + "位";
        // Scans the untrimmed value, so a leading or trailing newline or control character is
        // rejected here even though Trim would strip it.
        for (var index = 0; index < rawValue.Length; index++)
        {
            var character = rawValue[index];
            if (char.IsControl(character))
                return "玩家名不能包含换行或控制字符";
            // The string overload reads a whole surrogate pair when index points at a high
            // surrogate, so supplementary format characters are caught too.
            if (char.GetUnicodeCategory(rawValue, index) == UnicodeCategory.Format)
                return "玩家名不能包含零宽或隐藏字符";
            if (char.IsSurrogate(character))
            {
                // A low surrogate on its own, or a high surrogate without a following low one,
                // fails. For a valid pair, index++ skips the low half.
                if (!char.IsHighSurrogate(character) || index + 1 >= rawValue.Length || !char.IsLowSurrogate(rawValue[index + 1]))
                    return "玩家名包含无效字符，请重新输入";
                index++;
            }
        }
        // After trimming, any whitespace left must sit inside the name, such as a space between
        // words.
        if (normalized.Any(char.IsWhiteSpace))
            return "玩家名不能包含空白字符";
        if (normalized.IndexOfAny(ReservedCharacters) >= 0)
            return "玩家名不能使用：一 丶 丨 ｛ ｝";

        var length = GetNickNameLength(normalized);
        // Weighted length must fall in 8..10. For example, 3 CJK chars = 6 fails the minimum, 4 =
        // 8 and 5 = 10 pass, and 6 = 12 fails the maximum. Passing requireMinimumLength false
        // skips only the lower bound.
        if (requireMinimumLength && length < MinNickNameLength)
            return "长度不足，当前" + length + "位，至少" + MinNickNameLength + "位";
        if (length > MaxNickNameLength)
            return "长度超限，当前" + length + "位，最多" + MaxNickNameLength + "位";
        return null;
    }

    public static string? ValidatePassword(string? value, bool requireMinimumLength = true)
    {
        if (string.IsNullOrEmpty(value)) return "请输入密码";
        // The maximum length is checked on the raw, untrimmed value before the character rule.
        if (value.Length > MaxPasswordLength)
            return "密码最多" + MaxPasswordLength + "位";
        // Allows only printable ASCII '!'..'~', so spaces, tabs and all non-ASCII characters are
        // rejected.
        if (value.Any(static character => character < '!' || character > '~'))
            return "密码仅支持英文字母、数字和半角符号";
        return requireMinimumLength && value.Length < MinPasswordLength
            ? "密码至少" + MinPasswordLength + "位"
            : null;
    }

    public static string? ValidateLoginPassword(string? value)
    {
        var result = ValidatePassword(value, requireMinimumLength: true);
        // The reset hint is appended only when a non-empty password fails. Null or empty input
        // returns the plain "请输入密码" message.
        return result is not null && !string.IsNullOrEmpty(value)
            ? result + "\n旧密码不符合规则，可通过“忘记密码”重置"
            : result;
    }

    public static string? ValidateSmsCode(string? value, int? expectedLength = null)
    {
        var normalized = value?.Trim() ?? string.Empty;
        if (normalized.Length == 0) return "请输入短信验证码";
        if (!normalized.All(static character => character >= '0' && character <= '9'))
            return "验证码只能包含数字";
        // A given expectedLength demands that exact digit count; without it any count from 4 to 8
        // is accepted.
        var valid = expectedLength.HasValue
            ? normalized.Length == expectedLength.Value
            : normalized.Length is >= 4 and <= 8;
        return valid
            ? null
            : expectedLength.HasValue ? "验证码应为" + expectedLength.Value + "位数字" : "验证码应为4～8位数字";
    }

    public static string? ValidateInviteUid(string? value)
    {
        // Blank input is accepted as no inviter. Otherwise the value must parse as an int greater
        // than zero, so "0", "-3" or non-numeric text fail.
        return string.IsNullOrWhiteSpace(value) || int.TryParse(value, out var uid) && uid > 0
            ? null
            : "请输入正确的邀请人UID";
    }
}

public sealed record AuthFormResult(
    string Message,
    string? Field = null,
    int? SmsCodeLength = null,
    int? SmsSendIntervalSeconds = null);
