namespace ValraLor.Client.Utils;

/// <summary>Relay endpoint a game launch hands to the network hook.</summary>
internal readonly record struct LaunchConnectServerEndpoint(string ServerIp, int ServerPort);

/// <summary>
/// Endpoint of the selected connect server for latency probes; Password is the probe token the
/// node checks.
/// </summary>
internal readonly record struct ConnectServerProbeEndpoint(string Host, int Port, string Password);
