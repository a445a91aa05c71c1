using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using ValraLor.Client.Utils;
using Xunit;

namespace ValraLor.Tests.Client;

public class DataManageRulesTests
{
    [Fact]
    public void BaseUrlComesFromTheInstallSettingOrTheDefaultHost()
    {
        Assert.Equal("http://127.0.0.1:5000/", DataManage.ParseBaseUrl("[platform]\r\nbaseUrl = http://127.0.0.1:5000\r\n"));
        Assert.Equal(DataManage.DefaultBaseUrl, DataManage.ParseBaseUrl(null));
        Assert.Equal(DataManage.DefaultBaseUrl, DataManage.ParseBaseUrl("baseUrl=ftp://host/"));
        Assert.Equal("https://api.platform.example/", DataManage.ReadBaseUrl(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))));
    }

    [Fact]
    public void OnlyGatewayStatusesCountAsServiceUnavailable()
    {
        Assert.True(DataManage.IsServiceUnavailableStatusCode(HttpStatusCode.ServiceUnavailable));
        Assert.False(DataManage.IsServiceUnavailableStatusCode(HttpStatusCode.InternalServerError));
        Assert.Contains("503", DataManage.BuildServiceUnavailableMessage(HttpStatusCode.ServiceUnavailable));
        Assert.NotEqual(DataManage.BuildServiceUnavailableMessage(HttpStatusCode.ServiceUnavailable),
            DataManage.BuildServiceUnavailableMessage(HttpStatusCode.InternalServerError));
    }

    [Fact]
    public void NetworkFailureMessageOnlyForFailuresWithoutAnAnswer()
    {
        Assert.True(DataManage.TryBuildNetworkFailureMessage(
            new HttpRequestException("dns", new SocketException((int)SocketError.HostNotFound)), out var dns));
        Assert.True(DataManage.TryBuildNetworkFailureMessage(
            new TaskCanceledException("timeout", new TimeoutException()), out var timeout));
        Assert.True(DataManage.TryBuildNetworkFailureMessage(
            new HttpRequestException("refused", new SocketException((int)SocketError.ConnectionRefused)), out var refused));
        Assert.Equal(3, new[] { dns, timeout, refused }.Distinct().Count());
        Assert.False(DataManage.TryBuildNetworkFailureMessage(
            new HttpRequestException("500", null, HttpStatusCode.InternalServerError), out var answered));
        Assert.Empty(answered);
        Assert.False(DataManage.TryBuildNetworkFailureMessage(new InvalidOperationException(), out _));
    }

    [Fact]
    public void AuthenticationRejectedOnlyOnUnauthorizedAnywhereInTheChain()
    {
        Assert.True(DataManage.IsAuthenticationRejected(
            new InvalidOperationException("negotiate", new HttpRequestException("401", null, HttpStatusCode.Unauthorized))));
        Assert.False(DataManage.IsAuthenticationRejected(new HttpRequestException("403", null, HttpStatusCode.Forbidden)));
        Assert.False(DataManage.IsAuthenticationRejected(null));
    }

    [Fact]
    public void RoutePreferenceFavoursIpv4ThenIpv6ThenNames()
    {
        Assert.Equal(0, DataManage.GetConnectEndpointRoutePreference(" 127.0.0.1 "));
        Assert.Equal(1, DataManage.GetConnectEndpointRoutePreference("::1"));
        Assert.Equal(2, DataManage.GetConnectEndpointRoutePreference("relay.example"));
    }
}
