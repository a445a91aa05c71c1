using ValraLor.ServerCommon;
using Xunit;

namespace ValraLor.Tests.ServerCommon;

public class RulesTests
{
    [Fact]
    public void QuickChatCountsWideCharactersTwiceAndRejectsLineBreaks()
    {
        Assert.True(QuickChatRules.IsValidContent(new string('a', 84)));
        Assert.False(QuickChatRules.IsValidContent(new string('a', 85)));
        Assert.True(QuickChatRules.IsValidContent(new string('好', 42)));
        Assert.False(QuickChatRules.IsValidContent(new string('好', 43)));
        Assert.False(QuickChatRules.IsValidContent("gg\nwp"));
    }

    [Fact]
    public void ProtocolGameNameIsBuiltWireSafeAndRejectsBadInput()
    {
        Assert.Equal("SELVARIO-12-1700000000", WarcraftProtocolGameName.Build(12, 1700000000));
        Assert.Throws<ArgumentOutOfRangeException>(() => WarcraftProtocolGameName.Build(0, 1700000000));
        Assert.False(WarcraftProtocolGameName.IsWireSafe(new string('x', 32)));
    }

    [Fact]
    public void StorePricingTakesTheLowerSavingAndAddsMarkup()
    {
        Assert.Equal(8, StorePricingHelper.GetEffectiveSaving(0, StorePricingHelper.Vip3Saving));
        Assert.Equal(16, StorePricingHelper.CalculateDiscountedAmount(10m, 2, 8));
        Assert.Equal(1, StorePricingHelper.CalculateDiscountedAmount(0.01m, 1, 10));
        Assert.Equal(106, StorePricingHelper.CalculatePaymentAmount(100, 6));
    }

    [Theory]
    [InlineData("../outside.dll")]
    [InlineData("data.db")]
    [InlineData(".update/transaction.json")]
    [InlineData("lib/CON.txt")]
    public void UpdatePathsStayInsideTheInstallAndOffLocalData(string path)
    {
        Assert.Throws<InvalidDataException>(() => ClientUpdatePackage.PathUnder("/install", path));
    }
}
