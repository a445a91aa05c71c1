/*
 * Validates quick chat text by length, banned control characters and encoded size.
 */
namespace ValraLor.ServerCommon;

public static class QuickChatRules
{
    public const int MaxLength = 84;
    public const int MaxUtf8Bytes = 254;

    public static bool IsValidContent(string content)
    {
        if (content.Length > MaxLength)
        {
            return false;
        }

        var byteCount = 0;
        foreach (var character in content)
        {
            if (character is '\0' or '\n' or '\r')
            {
                return false;
            }

            // ASCII counts as 1 and other chars as 2, measured against MaxLength. For example, 42
            // CJK chars weigh 84 and pass.
            byteCount += character <= 0x7F ? 1 : 2;
            if (byteCount > MaxLength)
            {
                return false;
            }
        }

        // A final check on the actual UTF-8 byte count, which must be at most 254.
        return System.Text.Encoding.UTF8.GetByteCount(content) <= MaxUtf8Bytes;
    }
}
