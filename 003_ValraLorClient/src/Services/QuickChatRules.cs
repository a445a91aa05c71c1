/*
 * Checks quick chat text against three limits: 84 UTF-16 units, 84 display columns with each
 * non-ASCII unit counting two, and 254 UTF-8 bytes. It rejects NUL, line feed and carriage return.
 */
namespace ValraLor.Client.Services;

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

        var warcraftDisplayColumns = 0;
        foreach (var character in content)
        {
            if (character is '\0' or '\n' or '\r')
            {
                return false;
            }

            warcraftDisplayColumns += character <= 0x7f ? 1 : 2;
            // The check returns as soon as the column count passes the limit; for example, 43
            // Chinese characters make 86 columns.
            if (warcraftDisplayColumns > MaxLength)
            {
                return false;
            }
        }

        return System.Text.Encoding.UTF8.GetByteCount(content) <= MaxUtf8Bytes;
    }
}
