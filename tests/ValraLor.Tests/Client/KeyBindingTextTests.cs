using ValraLor.Client.Utils;
using Xunit;

namespace ValraLor.Tests.Client;

public class KeyBindingTextTests
{
    [Theory]
    [InlineData(0x41, "A")]
    [InlineData(0x35, "5")]
    [InlineData(0x76, "F7")]
    [InlineData(0x63, "小键盘3")]
    [InlineData(0xBC, ",")]
    [InlineData(0xE9, "0xE9")]
    public void FormatKeyNamesVirtualKeys(int virtualKey, string expected)
    {
        Assert.Equal(expected, KeyBindingText.FormatKey(virtualKey));
    }

    [Fact]
    public void ReservedKeyMessageNamesTheReasonAndSystemChords()
    {
        Assert.Contains("F7", KeyBindingText.ReservedKeyMessage(0x76));
        Assert.Contains("Alt+F4", KeyBindingText.ReservedKeyMessage(0x73, 4));
        Assert.DoesNotContain("Alt+", KeyBindingText.ReservedKeyMessage(0x73));
        Assert.Contains("修饰键", KeyBindingText.ReservedKeyMessage(0xA2));
    }
}
