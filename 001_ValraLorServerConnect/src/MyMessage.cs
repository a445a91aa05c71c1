/*
 * Parses frames laid out as [u16 length][u8 package type][u16 index][body] into pooled MyMessage
 * objects for TouchSocket's fixed-header adapter. The adapter takes messages from
 * MyTcp.MessagePool. OnParsingHeader rents a buffer and copies the header into it, OnParsingBody
 * fills in the rest, and Return releases both the buffer and the message.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using TouchSocket.Core;

namespace ValraLor.ServerConnect
{
    public class MyMessage : IFixedHeaderRequestInfo
    {
        // 协议常量
        private const int FrameMetadataLength = 1 + 2;
        private const int MaxBodyLength = 65532;

        public PackageType packageType { get; private set; }
        public ushort index { get; private set; }
        public ReadOnlyMemory<byte> originData { get; private set; }

        // FixedHeader: [u16 totalFrameLength][u8 packageType][u16 index]
        public bool OnParsingHeader(ReadOnlySpan<byte> header)
        {
            // 读取16位frame length，不包含总长度字段本身
            var frameLength = BinaryPrimitives.ReadUInt16LittleEndian(header[..2]);
            // The length counts the type and index bytes but not its own two bytes, so any value
            // under 3 is rejected.
            if (frameLength < FrameMetadataLength)
            {
                throw new InvalidDataException($"invalid frame length {frameLength}");
            }

            // For example, a length of 10 gives a 7-byte body and a 12-byte frame.
            var bodyLength = frameLength - FrameMetadataLength;
            if (bodyLength > MaxBodyLength)
            {
                throw new InvalidDataException($"frame body too large {bodyLength}");
            }

            packageType = (PackageType)header[2];
            index = BinaryPrimitives.ReadUInt16LittleEndian(header[3..5]);
            m_bodyLength = bodyLength;
            // The pooled array may be longer than asked for, so originData is cut to exactly
            // header plus body and holds the whole frame.
            _rentedBuffer = ArrayPool<byte>.Shared.Rent(5 + m_bodyLength);
            header.CopyTo(_rentedBuffer);
            originData = _rentedBuffer.AsMemory(0, 5 + m_bodyLength);
            return true;
        }

        public bool OnParsingBody(ReadOnlySpan<byte> body)
        {
            if (body.Length != m_bodyLength) throw new Exception($"{body.Length}数据长度错误{m_bodyLength}");
            // The body must match the length the header announced, and it is placed right after
            // the five header bytes.
            body.CopyTo(_rentedBuffer.AsSpan(5));
            return true;
        }

        public void Return()
        {
            if (_rentedBuffer is not null)
            {
                ArrayPool<byte>.Shared.Return(_rentedBuffer);
                _rentedBuffer = null;
                originData = ReadOnlyMemory<byte>.Empty;
            }

            // After Return, neither originData nor the message may be used, because both are back
            // in their pools.
            MyTcp.MessagePool.Return(this);
        }

        internal void ResetForPool()
        {
            m_bodyLength = 0;
            packageType = PackageType.魔兽信息给所有人;
            index = 0;
        }

        private int m_bodyLength;
        private byte[]? _rentedBuffer;

        public int BodyLength => m_bodyLength;
    }

    public class MyCustomDataHandlingAdapter : CustomFixedHeaderDataHandlingAdapter<MyMessage>
    {
        protected override MyMessage GetInstance()
        {
            return MyTcp.MessagePool.Get();
        }

        public override int HeaderLength => 2 + 1 + 2;
    }

    public sealed class MyMessagePool
    {
        private readonly ConcurrentBag<MyMessage> _bag = new();

        public MyMessagePool(int warmup = 64)
        {
            for (int i = 0; i < warmup; i++)
                _bag.Add(new MyMessage());
        }

        public MyMessage Get()
        {
            // An empty bag yields a new instance instead of waiting for one to be returned.
            return _bag.TryTake(out var m) ? m : new MyMessage();
        }

        public void Return(MyMessage obj)
        {
            obj.ResetForPool();
            _bag.Add(obj);
        }
    }
}
