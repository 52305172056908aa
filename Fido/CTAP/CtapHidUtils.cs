/*
 * Classifies CTAPHID packets by command byte and CBOR subcommand, and reads the up and uv options,
 * the pinAuth and the authenticator data flags out of their CBOR bodies. It also builds
 * keep-alive, status-only CBOR and INIT responses. All CBOR reading goes through Decode, which
 * returns null instead of throwing, so the Is and Has checks fall back to false or to their
 * defaults on malformed input. s_nextChannel is shared process-wide and advanced once per
 * broadcast INIT.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using PeterO.Cbor;

namespace Fido.CTAP
{
    public static class CtapHidUtils
    {
        public const byte CTAPHID_INIT = 0x86, CTAPHID_CBOR = 0x90, CTAPHID_CANCEL = 0x91, CTAPHID_KEEPALIVE = 0xBB;
        const byte FlagUserPresent = 0x01, FlagUserVerified = 0x04;
        static readonly byte[] Broadcast = { 0xFF, 0xFF, 0xFF, 0xFF };
        static uint s_nextChannel = 1;

        public enum PacketType
        {
            Request,
            Response
        }

        public static bool IsPacketReceivedCompletely(CtapHid packet) { return packet.IsComplete; }
        public static bool IsKeepAlivePacket(CtapHid packet) { return packet.Command == CTAPHID_KEEPALIVE; }
        public static bool IsInitPacket(CtapHid packet) { return packet.Command == CTAPHID_INIT; }
        public static bool IsCancelCommand(CtapHid packet) { return packet.Command == CTAPHID_CANCEL; }
        /// <summary>
        /// The subcommand checks below read Data[0] only after this Length test passes.
        /// </summary>
        public static bool IsCborPacket(CtapHid packet) { return packet.Command == CTAPHID_CBOR && packet.Length > 0; }
        public static bool IsGetInfoPacket(CtapHid packet) { return IsCborPacket(packet) && packet.Data[0] == (byte)CborSubCommands.authenticatorGetInfo; }
        public static bool IsMakeCredential(CtapHid packet) { return IsCborPacket(packet) && packet.Data[0] == (byte)CborSubCommands.authenticatorMakeCredential; }
        public static bool IsGetAssertion(CtapHid packet) { return IsCborPacket(packet) && packet.Data[0] == (byte)CborSubCommands.authenticatorGetAssertion; }
        public static bool IsClientPin(CtapHid packet) { return IsCborPacket(packet) && packet.Data[0] == (byte)CborSubCommands.authenticatorClientPin; }

        /// <summary>A ClientPin request with subcommand getRetries (1).</summary>
        public static bool IsGetRetries(CtapHid packet)
        {
            if (!IsClientPin(packet))
                return false;
            CBORObject request = Decode(packet, PacketType.Request);
            // Key 2 of a ClientPin request is the subCommand; a body that Decode rejects gives
            // false.
            return request != null && request.ContainsKey(2) && request[2].AsInt32() == 1;
        }

        /// <summary>Status 1 (processing) while verifying, status 2 (user presence needed) otherwise.</summary>
        public static CtapHid MakeKeepAlivePacket(byte[] channelId, KeepAliveType type)
        {
            byte status = type == KeepAliveType.UpVerification ? (byte)1 : (byte)2;
            return new CtapHid(channelId, CTAPHID_KEEPALIVE, 0, 1, new[] { status });
        }

        public static CtapHid MakeCborResponse(CtapStatusCode status, byte[] channelId)
        {
            // The payload is the status byte alone, with no CBOR body after it.
            return new CtapHid(channelId, CTAPHID_CBOR, 0, 1, new[] { (byte)status });
        }

        /// <summary>
        /// Echoes the nonce and gives the channel: a new one for a broadcast request, else the request's own.
        /// The device version tells which product the device emulates; the capabilities are CBOR and NMSG.
        /// </summary>
        public static CtapHid MakeInitResponse(CtapHid request, string emulatedDevice)
        {
            byte[] channel = request.ChannelId;
            if (channel.SequenceEqual(Broadcast))
            {
                // The counter is packed big-endian: a value of 258 gives channel bytes 00 00 01
                // 02, and the first broadcast gets 00 00 00 01.
                uint next = s_nextChannel++;
                channel = new[] { (byte)(next >> 24), (byte)(next >> 16), (byte)(next >> 8), (byte)next };
            }
            // The five bytes after the channel are the CTAPHID protocol version 2, the major
            // version chosen here ("PairingTool" gives 2, "PassKey" gives 3, anything else 1),
            // zero minor and build versions, and the capability byte.
            byte major = emulatedDevice == "PairingTool" ? (byte)2 : emulatedDevice == "PassKey" ? (byte)3 : (byte)1;
            byte[] data = request.Data.Take(8).Concat(channel).Concat(new byte[] { 2, major, 0, 0, 0x0C }).ToArray();
            // The reply goes out on the request's own channel, broadcast included; the assigned
            // channel travels only inside the data, which is 8 nonce + 4 channel + 5 = 17 bytes.
            return new CtapHid(request.ChannelId, CTAPHID_INIT, 0, (byte)data.Length, data);
        }

        /// <summary>Whether a MakeCredential or GetAssertion request leaves user presence on (the default).</summary>
        public static bool HasUP(CtapHid request)
        {
            return HasUP(request, PacketType.Request);
        }

        public static bool HasUP(CtapHid packet, PacketType type)
        {
            if (type == PacketType.Response)
                return (Flags(packet) & FlagUserPresent) != 0;
            CBORObject options = Options(packet);
            // Up defaults to true: a missing options map or a missing up key counts as presence
            // requested.
            return options == null || !options.ContainsKey("up") || options["up"].AsBoolean();
        }

        /// <summary>A request asks for verification by its uv option or a pinAuth; a response has the UV flag.</summary>
        public static bool HasUV(CtapHid packet, PacketType type)
        {
            if (type == PacketType.Response)
                return (Flags(packet) & FlagUserVerified) != 0;
            CBORObject request = Decode(packet, type);
            CBORObject options = Options(packet);
            // The pinAuth parameter is key 8 in MakeCredential and key 6 in GetAssertion; for any
            // other command, key 6 is tested as well.
            int pinAuthKey = IsMakeCredential(packet) ? 8 : 6;
            return (request != null && request.ContainsKey(pinAuthKey)) || (options != null && options.ContainsKey("uv") && options["uv"].AsBoolean());
        }

        static CBORObject Options(CtapHid request)
        {
            CBORObject body = Decode(request, PacketType.Request);
            // The options map is key 7 of MakeCredential and key 5 of GetAssertion.
            int key = IsMakeCredential(request) ? 7 : 5;
            return body != null && body.ContainsKey(key) ? body[key] : null;
        }

        /// <summary>The authenticator data flags of a successful MakeCredential or GetAssertion answer.</summary>
        static byte Flags(CtapHid response)
        {
            CBORObject body = Decode(response, PacketType.Response);
            if (body == null || !body.ContainsKey(2) || body[2].Type != CBORType.ByteString)
                return 0;
            byte[] authData = body[2].GetByteString();
            // The first 32 bytes of authenticator data are the RP id hash, so the flags byte sits
            // at index 32; shorter data counts as no flags.
            return authData.Length > 32 ? authData[32] : (byte)0;
        }

        static CBORObject Decode(CtapHid packet, PacketType type)
        {
            // A response whose first byte, the status, is not 0 has no body to read. A Length
            // below 2 leaves no CBOR after the subcommand or status byte.
            if (!IsCborPacket(packet) || packet.Length < 2 || (type == PacketType.Response && packet.Data[0] != 0))
                return null;
            try
            {
                CBORObject body = CBORObject.DecodeFromBytes(packet.CborData);
                return body.Type == CBORType.Map ? body : null;
            }
            catch (CBORException)
            {
                return null;
            }
        }
    }
}
