using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using ValraLor.ServerCommon;

namespace ValraLor.Tests.ServerConnect;

/// <summary>One frame the peer got: a plain frame, or what a transport v2 frame carried.</summary>
internal sealed record Received(byte Type, ushort Index, byte[] Body, byte Kind = 0, ulong Sequence = 0, ushort Flags = 0)
{
    /// <summary>The W3GS packet of a host-to-client (F7 FA index prefix) or LAN frame.</summary>
    public byte[] W3gs => Type == JobsPeer.HostToClient ? Body[4..] : Body;
    public bool IsW3gs(byte op) => Kind == JobsPeer.Data && Type is JobsPeer.HostToClient or JobsPeer.Lan
        && W3gs.Length >= 4 && W3gs[0] == 0xF7 && W3gs[1] == op;
}

/// <summary>
/// Plays the War3 forwarder on one TCP connection to ServerConnect: frames are
/// [u16 length][type][u16 index][body], transport v2 rides in type 8, and every reliable frame
/// applied in order is acked. Incoming action ticks are answered with a keepalive.
/// </summary>
internal sealed class JobsPeer : IAsyncDisposable
{
    public const byte Lan = 0, ClientData = 3, HostToClient = 2, Ping = 6, ConnectionInfo = 7, Transport = 8, Probe = 9;
    public const byte Hello = 1, HelloAck = 2, Data = 3, Ack = 4, Control = 5;
    private static readonly byte[] LaunchTokenKey = "LAUNCH_TOKEN_KEY"u8.ToArray();
    private static readonly byte[] LaunchTokenIv = "LAUNCH_TOKEN_IV_"u8.ToArray();

    private readonly TcpClient _tcp = new();
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly Channel<Received> _inbox = Channel.CreateUnbounded<Received>();
    private NetworkStream _stream = null!;
    private Task _reader = Task.CompletedTask;

    public ulong InstanceLow { get; private init; } = (ulong)Random.Shared.NextInt64(1, long.MaxValue);
    public ulong Epoch { get; private init; } = 1;
    public ulong NextSequence { get; private set; } = 1;
    public ulong LastServerSequence { get; private set; }
    /// <summary>Completes when the server closes the connection.</summary>
    public Task Closed => _reader;

    public static async Task<JobsPeer> ConnectAsync(int port, JobsPeer? resumeOf = null)
    {
        var peer = resumeOf == null ? new JobsPeer() : new JobsPeer
        {
            InstanceLow = resumeOf.InstanceLow,
            Epoch = resumeOf.Epoch + 1,
            NextSequence = resumeOf.NextSequence,
            LastServerSequence = resumeOf.LastServerSequence,
        };
        await peer._tcp.ConnectAsync("127.0.0.1", port);
        peer._stream = peer._tcp.GetStream();
        peer._reader = Task.Run(peer.ReadLoopAsync);
        return peer;
    }

    /// <summary>The launch token as the hub hands it out in GameStart: AES-CBC JSON, base64.</summary>
    public static string Token(ArchiveUser user)
    {
        using var aes = Aes.Create();
        aes.Key = LaunchTokenKey;
        aes.IV = LaunchTokenIv;
        return Convert.ToBase64String(aes.EncryptCbc(JsonSerializer.SerializeToUtf8Bytes(user), LaunchTokenIv));
    }

    public Task SendFrameAsync(byte type, ushort index, byte[] body)
    {
        var frame = new byte[5 + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)(3 + body.Length));
        frame[2] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(3), index);
        body.CopyTo(frame, 5);
        return WriteAsync(frame);
    }

    public Task LoginAsync(ArchiveUser user) => SendFrameAsync(ConnectionInfo, 0, Encoding.ASCII.GetBytes(Token(user)));

    /// <summary>Logs in and says hello with what this instance last saw; returns the HelloAck.</summary>
    public async Task<Received> JoinTransportAsync(ArchiveUser user)
    {
        await LoginAsync(user);
        await SendV2Async(Hello, NextSequence - 1, []);
        return await ExpectAsync(r => r.Kind == HelloAck, "hello ack");
    }

    /// <summary>A legacy frame inside transport v2 data, with the next client sequence.</summary>
    public async Task SendDataAsync(byte type, ushort index, byte[] body)
    {
        var legacy = new byte[5 + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(legacy, (ushort)(3 + body.Length));
        legacy[2] = type;
        BinaryPrimitives.WriteUInt16LittleEndian(legacy.AsSpan(3), index);
        body.CopyTo(legacy, 5);
        await SendReliableAsync(Data, legacy);
    }

    /// <summary>The forwarder's word that War3 opened its game socket on the seat.</summary>
    public Task SendGameSocketOpenedAsync(ushort seat, uint generation)
    {
        var control = new byte[14];
        control[0] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(control.AsSpan(2), seat);
        BinaryPrimitives.WriteUInt32LittleEndian(control.AsSpan(4), generation);
        return SendReliableAsync(Control, control);
    }

    public Task SendW3gsAsync(byte type, byte op, byte[] rest)
    {
        var packet = new byte[4 + rest.Length];
        packet[0] = 0xF7;
        packet[1] = op;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), (ushort)packet.Length);
        rest.CopyTo(packet, 4);
        return SendDataAsync(type, 0, packet);
    }

    /// <summary>Skips frames until one matches.</summary>
    public async Task<Received> ExpectAsync(Func<Received, bool> match, string what, int timeoutMs = 10000)
    {
        using var timeout = new CancellationTokenSource(timeoutMs);
        try
        {
            while (true)
            {
                var received = await _inbox.Reader.ReadAsync(timeout.Token);
                if (match(received))
                    return received;
            }
        }
        catch (Exception e) when (e is OperationCanceledException or ChannelClosedException)
        {
            throw new TimeoutException($"no {what} within {timeoutMs} ms");
        }
    }

    public Task<Received> ExpectW3gsAsync(byte op, string what) => ExpectAsync(r => r.IsW3gs(op), what);

    /// <summary>Drops the connection without a word, as a lost network does.</summary>
    public ValueTask DisposeAsync()
    {
        _tcp.Client.LingerState = new LingerOption(true, 0);
        _tcp.Dispose();
        return ValueTask.CompletedTask;
    }

    private Task SendV2Async(byte kind, ulong sequence, byte[] payload) => WriteAsync(V2Frame(kind, sequence, payload));

    private async Task SendReliableAsync(byte kind, byte[] payload)
    {
        await _send.WaitAsync();
        try
        {
            await _stream.WriteAsync(V2Frame(kind, NextSequence++, payload));
        }
        finally
        {
            _send.Release();
        }
    }

    private async Task WriteAsync(byte[] frame)
    {
        await _send.WaitAsync();
        try
        {
            await _stream.WriteAsync(frame);
        }
        finally
        {
            _send.Release();
        }
    }

    private byte[] V2Frame(byte kind, ulong sequence, byte[] payload)
    {
        var frame = new byte[5 + 60 + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)(frame.Length - 2));
        frame[2] = Transport;
        var v2 = frame.AsSpan(5);
        "WFV2"u8.CopyTo(v2);
        v2[4] = 2;
        v2[5] = kind;
        BinaryPrimitives.WriteUInt64LittleEndian(v2[8..], InstanceLow);
        BinaryPrimitives.WriteUInt64LittleEndian(v2[24..], Epoch);
        BinaryPrimitives.WriteUInt64LittleEndian(v2[32..], sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(v2[40..], LastServerSequence);
        BinaryPrimitives.WriteUInt32LittleEndian(v2[56..], (uint)payload.Length);
        payload.CopyTo(v2[60..]);
        return frame;
    }

    private async Task ReadLoopAsync()
    {
        var header = new byte[5];
        try
        {
            while (await _stream.ReadAtLeastAsync(header, 5, throwOnEndOfStream: false) == 5)
            {
                var body = new byte[BinaryPrimitives.ReadUInt16LittleEndian(header) - 3];
                await _stream.ReadExactlyAsync(body);
                var index = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(3));
                if (header[2] != Transport)
                {
                    await _inbox.Writer.WriteAsync(new Received(header[2], index, body));
                    continue;
                }
                var kind = body[5];
                var flags = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(6));
                var sequence = BinaryPrimitives.ReadUInt64LittleEndian(body.AsSpan(32));
                var payload = body[60..];
                if (kind is Data or Control)
                {
                    // Only the next frame in order is applied and acked; a repeat is dropped.
                    if (sequence != LastServerSequence + 1)
                        continue;
                    LastServerSequence = sequence;
                    await SendV2Async(Ack, 0, []);
                }
                var received = kind == Data
                    ? new Received(payload[2], BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(3)), payload[5..], kind, sequence, flags)
                    : new Received(Transport, 0, payload, kind, sequence, flags);
                await _inbox.Writer.WriteAsync(received);
                if (received.IsW3gs(0x0C))
                    await SendW3gsAsync(ClientData, 0x27, new byte[5]);
            }
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException)
        {
        }
        _inbox.Writer.TryComplete();
    }
}
