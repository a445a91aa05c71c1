// Stand-in for the platform's main server (not part of this code base): a SignalR hub at
// /signalrclient that ServerConnect nodes connect to. It accepts a node's registration, logs
// what the node reports, answers a reconcile with no pending commands, and sends a control
// command to a connected node on POST /nodes/{nodeId}/commands. It computes nothing else.
namespace ValraLor.MainServer;

public static class Program
{
    public static Task Main(string[] args) => MainServerStandIn.Build(args).RunAsync();
}
