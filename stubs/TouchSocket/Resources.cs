// Stand-in for the TouchSocket package (not served here): the messages its results carry.
namespace TouchSocket.Resources
{
    public static class TouchSocketResource
    {
        public const string ServiceNotRunning = "The service is not running.";
        public const string ServiceAlreadyStarted = "The service has already started.";
        public const string NoListenHost = "No listen host was configured.";
        public const string IdAlreadyExists = "The id is already used by another session.";
        public const string SessionClosed = "The session is closed.";
        public const string IdleTimeout = "No data within the check-clear period.";
        public const string RemoteClosed = "The remote end closed the connection.";
    }
}
