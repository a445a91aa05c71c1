using ValraLor.Client.Utils;
using Xunit;

namespace ValraLor.Tests.Client;

public class ClientComponentManifestTests
{
    private const string Hash = "E04D1716603C075EB0C8E1E21CF1093A664ADC5249EFAB396BFA08D7B09D0C3A";

    [Fact]
    public void OnlyThePluginWithAFullHashIsAccepted()
    {
        Assert.True(ClientComponentManifest.IsSupported("8hWar3Plugin.dll"));
        Assert.False(ClientComponentManifest.IsSupported("8hdll1.dll"));
        Assert.False(ClientComponentManifest.IsSupported("8hwar3plugin.dll"));
        Assert.True(ClientComponentManifest.IsValidHash(Hash));
        Assert.False(ClientComponentManifest.IsValidHash(Hash[1..]));
        Assert.False(ClientComponentManifest.IsValidHash(Hash[1..] + "G"));
        Assert.False(ClientComponentManifest.IsValidHash(null));
    }

    [Fact]
    public void ObjectNameIsTheLowerCaseHash()
    {
        Assert.Equal(Hash.ToLowerInvariant() + ".dll", ClientComponentManifest.ObjectName(Hash));
    }
}
