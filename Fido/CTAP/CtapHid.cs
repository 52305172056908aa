using System;
using System.Collections.Generic;
using System.Linq;
using PeterO.Cbor;

namespace Fido.CTAP
{
    /// <summary>
    /// A CTAPHID message: channel, command and payload, read from 64-byte reports (an initialization
    /// report followed by continuation reports) and written back as such reports.
    /// </summary>
    public class CtapHid
    {
        public const int ReportSize = 64;
        const int InitDataSize = ReportSize - 7, ContDataSize = ReportSize - 5;

        readonly List<byte> _data;
        byte _nextSequence;

        public byte[] ChannelId { get; set; }
        public byte Command { get; }
        /// <summary>The payload length the initialization report announces.</summary>
        public int Length { get; }
        public byte[] Data { get { return _data.ToArray(); } }
        /// <summary>The CBOR after the first payload byte (the authenticator command, or a response's status).</summary>
        public byte[] CborData { get { return _data.Skip(1).ToArray(); } }

        public CtapHid(byte[] report)
        {
            ChannelId = report.Take(4).ToArray();
            Command = report[4];
            Length = (report[5] << 8) | report[6];
            _data = report.Skip(7).Take(Math.Min(Length, InitDataSize)).ToList();
        }

        public CtapHid(byte[] channelId, byte command, byte bcntH, byte bcntL, byte[] data)
        {
            ChannelId = channelId;
            Command = command;
            Length = (bcntH << 8) | bcntL;
            _data = data.Take(Length).ToList();
        }

        /// <summary>A CBOR answer with status 0 and the given body.</summary>
        public CtapHid(byte[] channelId, byte command, CBORObject body)
        {
            ChannelId = channelId;
            Command = command;
            _data = new List<byte> { (byte)CtapStatusCode.CTAP2_OK };
            _data.AddRange(body.EncodeToBytes());
            Length = _data.Count;
        }

        /// <summary>Adds a continuation report; reports out of sequence are refused.</summary>
        public void Append(byte[] report)
        {
            if (report[4] != _nextSequence)
                throw new CTAPException(CtapStatusCode.CTAP1_ERR_INVALID_SEQ);
            _nextSequence++;
            _data.AddRange(report.Skip(5).Take(Math.Min(Length - _data.Count, ContDataSize)));
        }

        public bool IsComplete { get { return _data.Count >= Length; } }

        public List<byte[]> ToPackets()
        {
            var packets = new List<byte[]>();
            byte[] data = Data;
            var first = new byte[ReportSize];
            Array.Copy(ChannelId, first, 4);
            first[4] = Command;
            first[5] = (byte)(data.Length >> 8);
            first[6] = (byte)data.Length;
            Array.Copy(data, 0, first, 7, Math.Min(data.Length, InitDataSize));
            packets.Add(first);
            for (int offset = InitDataSize, sequence = 0; offset < data.Length; offset += ContDataSize, sequence++)
            {
                var next = new byte[ReportSize];
                Array.Copy(ChannelId, next, 4);
                next[4] = (byte)sequence;
                Array.Copy(data, offset, next, 5, Math.Min(data.Length - offset, ContDataSize));
                packets.Add(next);
            }
            return packets;
        }

        /// <summary>The payload as a BLE MSG frame, as the server and the phone take it.</summary>
        public CtapBle ToFidoBle()
        {
            return new CtapBle(CtapBle.MSG, Data);
        }

        public override string ToString()
        {
            return CtapBle.Hex(ChannelId) + Command.ToString("X2") + Length.ToString("X4") + CtapBle.Hex(Data);
        }
    }

    /// <summary>A BLE frame: command byte, two-byte big-endian length, payload; written as hex.</summary>
    public class CtapBle
    {
        public const byte MSG = 0x83;
        public byte Command { get; }
        public byte[] Data { get; }

        public CtapBle(byte command, byte[] data)
        {
            Command = command;
            Data = data;
        }

        public CtapBle(string hex)
        {
            byte[] frame = FromHex(hex);
            Command = frame[0];
            Data = frame.Skip(3).ToArray();
        }

        /// <summary>The frame as a CTAPHID message on the channel: a MSG frame is a CBOR message.</summary>
        public CtapHid ToFidoCtapHid(byte[] channelId)
        {
            byte command = Command == MSG ? (byte)0x90 : Command;
            return new CtapHid(channelId, command, (byte)(Data.Length >> 8), (byte)Data.Length, Data);
        }

        public override string ToString()
        {
            return Command.ToString("X2") + Data.Length.ToString("X4") + Hex(Data);
        }

        internal static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        public static byte[] FromHex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
