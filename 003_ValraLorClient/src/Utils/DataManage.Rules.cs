using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace ValraLor.Client.Utils;

public static partial class DataManage
{
    internal const string DefaultBaseUrl = "https://api.platform.example/";
    internal const string BaseUrlSettingFile = "platform.ini";

    /// <summary>
    /// Reads "baseUrl=" from platform.ini beside the executable. A missing file, key or an
    /// unusable address keeps the default host. The result always ends with "/".
    /// </summary>
    internal static string ReadBaseUrl(string directory)
    {
        var path = Path.Combine(directory, BaseUrlSettingFile);
        return ParseBaseUrl(File.Exists(path) ? File.ReadAllText(path) : null);
    }

    internal static string ParseBaseUrl(string? settingText)
    {
        foreach (var line in (settingText ?? string.Empty).Split('\n'))
        {
            var separator = line.IndexOf('=');
            if (separator <= 0 || !line[..separator].Trim().Equals("baseUrl", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = line[(separator + 1)..].Trim();
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            {
                return value.EndsWith('/') ? value : value + "/";
            }
        }

        return DefaultBaseUrl;
    }

    /// <summary>
    /// 502, 503 and 504 mean the gateway is up but the platform service behind it is not.
    /// </summary>
    public static bool IsServiceUnavailableStatusCode(HttpStatusCode statusCode)
    {
        return statusCode is HttpStatusCode.BadGateway
            or HttpStatusCode.ServiceUnavailable
            or HttpStatusCode.GatewayTimeout;
    }

    public static string BuildServiceUnavailableMessage(HttpStatusCode statusCode)
    {
        return IsServiceUnavailableStatusCode(statusCode)
            ? $"平台服务暂时不可用（{(int)statusCode}），请稍后再试\r\n长时间未恢复请联系客服"
            : $"平台服务响应异常（{(int)statusCode}），请稍后再试\r\n长时间未恢复请联系客服";
    }

    /// <summary>
    /// True only for failures where the server gave no answer: name resolution, refused or reset
    /// connections and timeouts. A failure that carries a status code is not a network failure.
    /// </summary>
    public static bool TryBuildNetworkFailureMessage(Exception exception, out string message)
    {
        message = string.Empty;
        if (exception is HttpRequestException { StatusCode: not null })
        {
            return false;
        }

        // The whole chain is searched for the most telling cause, because HttpClient wraps a DNS
        // failure or a timeout in exceptions of its own.
        if (FindInChain(exception, current =>
                current is SocketException { SocketErrorCode: SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoRecovery }
                || current is HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError }))
        {
            message = "无法解析平台服务器地址，请检查网络或 DNS 设置后重试";
            return true;
        }

        if (FindInChain(exception, current => current is TimeoutException))
        {
            message = "连接平台服务器超时，请检查网络后重试";
            return true;
        }

        if (FindInChain(exception, current => current is SocketException or HttpRequestException or IOException))
        {
            message = "无法连接平台服务器，请检查网络后重试\r\n长时间未恢复请联系客服";
            return true;
        }

        return false;
    }

    private static bool FindInChain(Exception exception, Func<Exception, bool> match)
    {
        for (var current = exception; current != null; current = current.InnerException)
        {
            if (match(current))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A 401 anywhere in the failure chain means the server refused the login token, so
    /// reconnecting with the same token cannot succeed.
    /// </summary>
    public static bool IsAuthenticationRejected(Exception? reason)
    {
        return reason != null
            && FindInChain(reason, current => current is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized });
    }

    /// <summary>
    /// 0 for an IPv4 literal, 1 for an IPv6 literal and 2 for a host name, which needs a DNS
    /// lookup before it can be dialled.
    /// </summary>
    internal static int GetConnectEndpointRoutePreference(string address)
    {
        if (!IPAddress.TryParse(address?.Trim(), out var ip))
        {
            return 2;
        }

        return ip.AddressFamily == AddressFamily.InterNetwork ? 0 : 1;
    }
}
