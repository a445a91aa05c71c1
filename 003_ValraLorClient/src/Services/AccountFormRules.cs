/*
 * Checks account form input on the client. Each Validate method returns null when the input is
 * acceptable, or a user-facing message naming the first rule it breaks. The string constants give
 * the header names and form field keys these forms use. The numeric limits are shared by the
 * validators and the input boxes.
 */
namespace ValraLor.Client.Services;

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
    /// <summary>
    /// This is a raw character cap that ValidateNickName checks before it computes the weighted
    /// length. It stops very long input early.
    /// </summary>
    public const int NickNameInputMaxLength = 32;
    public const int MinPasswordLength = 6;
    public const int MaxPasswordLength = 30;
    public const int LoginPasswordInputMaxLength = 128;
    public const int NewPasswordInputMaxLength = MaxPasswordLength;

    /// <summary>
    /// ValidateNickName rejects any nickname that contains one of these characters.
    /// </summary>
    public const string ProtocolReservedCharacters = "一丶丨｛｝";
    private static readonly char[] ReservedCharacters = ProtocolReservedCharacters.ToCharArray();

    public static string? ValidatePhone(string? value)
    {
        // Null or all-whitespace input trims to empty and fails the 11-digit check; only ASCII
        // digits count, starting with 1.
        var phone = value?.Trim() ?? string.Empty;
        if (phone.Length != 11
            || phone[0] != '1'
            || !phone.All(character => character is >= '0' and <= '9'))
        {
            return "请输入正确的手机号";
        }

        return null;
    }

    public static int GetNickNameLength(string? value)
    {
        var length = 0;
        var nickName = value?.Trim() ?? string.Empty;
        foreach (var character in nickName)
        {
            // ASCII counts 1 and every other UTF-16 unit counts 2, so "ab中" is 4 and a surrogate
            // pair counts 4.
            length += character <= 0x7f ? 1 : 2;
        }

        return length;
    }

    public static string? ValidateNickName(string? value, bool requireMinimumLength = true)
    {
        var rawNickName = value ?? string.Empty;
        var nickName = rawNickName.Trim();
        if (nickName.Length == 0)
        {
            return "请输入玩家名";
        }

        // This check uses the trimmed character count, not the weighted length, though the message
        // quotes the weighted maximum.
        if (nickName.Length > NickNameInputMaxLength)
        {
            return $"玩家名最多{MaxNickNameLength}位";
        }

        // The scan runs over the untrimmed text, so a trailing newline or other control character
        // is rejected even though Trim would drop it.
        for (var index = 0; index < rawNickName.Length; index++)
        {
            if (char.IsControl(rawNickName[index]))
            {
                return "玩家名不能包含换行或控制字符";
            }

            // The index-based overload reads a surrogate pair as one code point; zero-width
            // characters such as joiners fall in this category.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(rawNickName, index) == System.Globalization.UnicodeCategory.Format)
            {
                return "玩家名不能包含零宽或隐藏字符";
            }

            if (!char.IsSurrogate(rawNickName[index]))
            {
                continue;
            }

            // A low surrogate on its own, or a high surrogate without a low one after it, is
            // rejected; a valid pair skips its low half.
            if (!char.IsHighSurrogate(rawNickName[index])
                || index + 1 >= rawNickName.Length
                || !char.IsLowSurrogate(rawNickName[index + 1]))
            {
                return "玩家名包含无效字符，请重新输入";
            }

            index++;
        }

        // Leading and trailing whitespace was already trimmed, so this catches only whitespace
        // inside the name.
        if (nickName.Any(char.IsWhiteSpace))
        {
            return "玩家名不能包含空白字符";
        }

        if (nickName.IndexOfAny(ReservedCharacters) >= 0)
        {
            return "玩家名不能使用：一 丶 丨 ｛ ｝";
        }

        var length = GetNickNameLength(nickName);
        // With requireMinimumLength false, short names pass but the 10 cap still applies; "玩家名字"
        // weighs 8 and passes, "abcdefg" weighs 7 and fails.
        if (requireMinimumLength && length < MinNickNameLength)
        {
            return $"长度不足，当前{length}位，至少{MinNickNameLength}位";
        }

        if (length > MaxNickNameLength)
        {
            return $"长度超限，当前{length}位，最多{MaxNickNameLength}位";
        }

        return null;
    }

    public static string? ValidatePassword(string? value, bool requireMinimumLength = true)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "请输入密码";
        }

        if (value.Length > MaxPasswordLength)
        {
            return $"密码最多{MaxPasswordLength}位";
        }

        // Allowed characters are '!' through '~': printable ASCII without the space.
        if (value.Any(character => character is < '!' or > '~'))
        {
            return "密码仅支持英文字母、数字和半角符号";
        }

        // The minimum comes last, so a short password with a bad character reports the character
        // rule first.
        if (requireMinimumLength && value.Length < MinPasswordLength)
        {
            return $"密码至少{MinPasswordLength}位";
        }

        return null;
    }

    public static string? ValidateLoginPassword(string? value)
    {
        var result = ValidatePassword(value);
        // The reset hint is added only when something was typed and rejected; empty input gets the
        // plain prompt.
        if (result is not null && !string.IsNullOrEmpty(value))
        {
            return result + "\n旧密码不符合规则，可通过“忘记密码”重置";
        }

        return result;
    }

    public static string? ValidateSmsCode(string? value, int? expectedLength = null)
    {
        var code = value?.Trim() ?? string.Empty;
        if (code.Length == 0)
        {
            return "请输入短信验证码";
        }

        if (!code.All(character => character is >= '0' and <= '9'))
        {
            return "验证码只能包含数字";
        }

        // When a length is given it must match exactly; for example, with 6 expected, "12345"
        // fails. Otherwise 4 to 8 digits are accepted.
        var validLength = expectedLength is not null
            ? code.Length == expectedLength
            : code.Length is >= 4 and <= 8;
        if (!validLength)
        {
            return expectedLength is not null
                ? $"验证码应为{expectedLength}位数字"
                : "验证码应为4～8位数字";
        }

        return null;
    }

    public static string? ValidateInviteUid(string? value)
    {
        // A blank value is allowed because the field is optional; any other value must parse as a
        // positive int.
        if (!string.IsNullOrWhiteSpace(value)
            && (!int.TryParse(value, out var uid) || uid <= 0))
        {
            return "请输入正确的邀请人UID";
        }

        return null;
    }
}
