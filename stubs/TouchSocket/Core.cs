// Stand-in for the TouchSocket package (not served here): results, per-object values, plugins
// and the fixed-header framing that ServerConnect uses.
using System.Buffers;
using System.Collections.Concurrent;

namespace TouchSocket.Core
{
    public enum ResultCode
    {
        Default,
        Success,
        Exception,
    }

    public readonly struct Result
    {
        public Result(ResultCode resultCode, string message)
        {
            ResultCode = resultCode;
            Message = message;
        }

        public static readonly Result Success = new(ResultCode.Success, "Success");

        public ResultCode ResultCode { get; }
        public string Message { get; }
        public bool IsSuccess => ResultCode == ResultCode.Success;

        public static Result FromException(Exception exception) => new(ResultCode.Exception, exception.Message);
    }

    /// <summary>
    /// A typed key for a value kept on an object; GetValue returns the default until a value is set.
    /// </summary>
    public sealed class DependencyProperty<TValue>
    {
        public DependencyProperty(string name, TValue defaultValue) => DefaultValue = defaultValue;

        public TValue DefaultValue { get; }
    }

    public interface IDependencyObject
    {
        TValue GetValue<TValue>(DependencyProperty<TValue> property);
        void SetValue<TValue>(DependencyProperty<TValue> property, TValue value);
    }

    public abstract class DependencyObject : IDependencyObject
    {
        private readonly ConcurrentDictionary<object, object?> _values = new();

        public TValue GetValue<TValue>(DependencyProperty<TValue> property) =>
            _values.TryGetValue(property, out var value) ? (TValue)value! : property.DefaultValue;

        public void SetValue<TValue>(DependencyProperty<TValue> property, TValue value) => _values[property] = value;
    }

    public interface IPlugin
    {
    }

    public abstract class PluginBase : IPlugin
    {
    }

    public interface IPluginManager
    {
        IReadOnlyList<IPlugin> Plugins { get; }
        TPlugin Add<TPlugin>() where TPlugin : class, IPlugin, new();
        void Add(IPlugin plugin);
    }

    public sealed class PluginManager : IPluginManager
    {
        private readonly List<IPlugin> _plugins = new();

        public IReadOnlyList<IPlugin> Plugins => _plugins;

        public TPlugin Add<TPlugin>() where TPlugin : class, IPlugin, new()
        {
            var plugin = new TPlugin();
            _plugins.Add(plugin);
            return plugin;
        }

        public void Add(IPlugin plugin) => _plugins.Add(plugin);
    }

    public interface IRequestInfo
    {
    }

    /// <summary>
    /// A request read as a fixed-length header that declares the length of the body after it.
    /// </summary>
    public interface IFixedHeaderRequestInfo : IRequestInfo
    {
        int BodyLength { get; }
        bool OnParsingHeader(ReadOnlySpan<byte> header);
        bool OnParsingBody(ReadOnlySpan<byte> body);
    }

    /// <summary>
    /// Cuts one connection's byte stream into requests. One instance serves one connection.
    /// </summary>
    public abstract class SingleStreamDataHandlingAdapter
    {
        /// <summary>Returns null when the stream ended cleanly between two requests.</summary>
        public abstract Task<IRequestInfo?> ReadRequestAsync(Stream stream, CancellationToken token);
    }

    public abstract class CustomFixedHeaderDataHandlingAdapter<TFixedHeaderRequestInfo> : SingleStreamDataHandlingAdapter
        where TFixedHeaderRequestInfo : class, IFixedHeaderRequestInfo
    {
        public abstract int HeaderLength { get; }

        protected abstract TFixedHeaderRequestInfo GetInstance();

        public override async Task<IRequestInfo?> ReadRequestAsync(Stream stream, CancellationToken token)
        {
            var header = new byte[HeaderLength];
            var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, token);
            if (read == 0)
                return null;
            if (read < header.Length)
                throw new EndOfStreamException("connection closed inside a request header");

            var request = GetInstance();
            if (!request.OnParsingHeader(header))
                throw new InvalidDataException("request header rejected");
            var bodyLength = request.BodyLength;
            var body = ArrayPool<byte>.Shared.Rent(bodyLength);
            try
            {
                await stream.ReadExactlyAsync(body.AsMemory(0, bodyLength), token);
                if (!request.OnParsingBody(body.AsSpan(0, bodyLength)))
                    throw new InvalidDataException("request body rejected");
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(body);
            }
            return request;
        }
    }
}
