// Stand-in for Lextm.SharpSnmpLib's wire format, written from its callers in Garbedor.Infra.Sensor.SNMP (SnmpLib.cs): SNMP v1/v2c
// messages in BER (community string, get / get-next / get-bulk requests, response PDUs with their variable bindings).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Lextm.SharpSnmpLib
{
    internal static class Ber
    {
        internal const byte Integer = 0x02, OctetStringTag = 0x04, Null = 0x05, Oid = 0x06, Sequence = 0x30;
        internal const byte IpAddress = 0x40, Counter32 = 0x41, Gauge32 = 0x42, TimeTicks = 0x43, Counter64 = 0x46;
        internal const byte NoSuchObject = 0x80, NoSuchInstance = 0x81, EndOfMibView = 0x82;
        internal const byte GetRequest = 0xA0, GetNextRequest = 0xA1, Response = 0xA2, GetBulkRequest = 0xA5;

        /// <summary>A request message; for get-bulk, <paramref name="a"/> and <paramref name="b"/> are non-repeaters and
        /// max-repetitions, otherwise both 0 (error status and index).</summary>
        internal static byte[] EncodeRequest(VersionCode version, OctetString community, byte pduTag, int requestId, int a, int b, IEnumerable<ObjectIdentifier> ids)
        {
            byte[] bindings = Tlv(Sequence, ids.SelectMany(id => Tlv(Sequence, Tlv(Oid, EncodeOid(id)).Concat(Tlv(Null)).ToArray())).ToArray());
            byte[] pdu = Tlv(pduTag, EncodeInt(requestId).Concat(EncodeInt(a)).Concat(EncodeInt(b)).Concat(bindings).ToArray());
            return Tlv(Sequence, EncodeInt((int)version).Concat(Tlv(OctetStringTag, community.Raw)).Concat(pdu).ToArray());
        }

        /// <summary>Reads a response message: its request id, error status, error index and bindings.</summary>
        internal static (int RequestId, int ErrorStatus, int ErrorIndex, List<Variable> Variables) DecodeResponse(byte[] message)
        {
            var outer = new Reader(Expect(new Reader(message), Sequence));
            Expect(outer, Integer);           // version
            Expect(outer, OctetStringTag);    // community
            // Only a Response PDU is accepted here, and any other PDU tag, such as a report or a
            // trap, throws InvalidDataException, whereas SharpSnmpLib also reads those PDU types.
            var pdu = new Reader(Expect(outer, Response));
            int requestId = (int)ToSigned(Expect(pdu, Integer));
            int errorStatus = (int)ToSigned(Expect(pdu, Integer));
            int errorIndex = (int)ToSigned(Expect(pdu, Integer));
            var list = new Reader(Expect(pdu, Sequence));
            var variables = new List<Variable>();
            while (!list.AtEnd)
            {
                var binding = new Reader(Expect(list, Sequence));
                var id = new ObjectIdentifier(DecodeOid(Expect(binding, Oid)));
                binding.Read(out byte tag, out byte[] content);
                variables.Add(new Variable(id, DecodeValue(tag, content)));
            }
            return (requestId, errorStatus, errorIndex, variables);
        }

        private static ISnmpData DecodeValue(byte tag, byte[] content)
        {
            switch (tag)
            {
                case Integer:
                    return new Integer32((int)ToSigned(content));
                case OctetStringTag:
                    return new OctetString(content);
                case Oid:
                    return new ObjectIdentifier(DecodeOid(content));
                default:
                    // Tags other than INTEGER, OCTET STRING and OBJECT IDENTIFIER become a
                    // PrintedValue in this stub, unlike SharpSnmpLib, which decodes Counter32,
                    // Gauge32, TimeTicks, IpAddress, Counter64 and the noSuchObject,
                    // noSuchInstance and endOfMibView markers into their own types.
                    return new PrintedValue(tag, content);
            }
        }

        internal static ulong ToUnsigned(byte[] content)
        {
            return content.Aggregate(0UL, (value, b) => (value << 8) | b);
        }

        private static long ToSigned(byte[] content)
        {
            long value = content.Length > 0 && content[0] >= 0x80 ? -1 : 0;
            return content.Aggregate(value, (v, b) => (v << 8) | b);
        }

        private static byte[] EncodeInt(int value)
        {
            var bytes = new List<byte>();
            do
            {
                bytes.Insert(0, (byte)value);
                value >>= 8;
            }
            while (!((value == 0 && bytes[0] < 0x80) || (value == -1 && bytes[0] >= 0x80)));
            return Tlv(Integer, bytes.ToArray());
        }

        private static byte[] EncodeOid(ObjectIdentifier id)
        {
            var bytes = new List<byte>();
            var arcs = new[] { id.Arcs[0] * 40 + id.Arcs[1] }.Concat(id.Arcs.Skip(2));
            foreach (uint arc in arcs)
            {
                var group = new List<byte> { (byte)(arc & 0x7F) };
                for (uint rest = arc >> 7; rest > 0; rest >>= 7)
                {
                    group.Insert(0, (byte)(0x80 | (rest & 0x7F)));
                }
                bytes.AddRange(group);
            }
            return bytes.ToArray();
        }

        private static uint[] DecodeOid(byte[] content)
        {
            var arcs = new List<uint>();
            uint arc = 0;
            foreach (byte b in content)
            {
                arc = (arc << 7) | (uint)(b & 0x7F);
                if (b < 0x80)
                {
                    if (arcs.Count == 0)
                    {
                        uint first = Math.Min(arc / 40, 2);
                        arcs.Add(first);
                        arc -= first * 40;
                    }
                    arcs.Add(arc);
                    arc = 0;
                }
            }
            return arcs.ToArray();
        }

        private static byte[] Tlv(byte tag, byte[] content = null)
        {
            content ??= Array.Empty<byte>();
            byte[] length = content.Length < 0x80
                ? new[] { (byte)content.Length }
                : new[] { (byte)0x84 }.Concat(BitConverter.GetBytes(content.Length).Reverse()).ToArray();
            return new[] { tag }.Concat(length).Concat(content).ToArray();
        }

        private static byte[] Expect(Reader reader, byte expected)
        {
            reader.Read(out byte tag, out byte[] content);
            if (tag != expected)
            {
                throw new InvalidDataException(string.Format("Unexpected BER tag 0x{0:X2}, expected 0x{1:X2}.", tag, expected));
            }
            return content;
        }

        private sealed class Reader
        {
            private readonly byte[] _data;
            private int _position;

            internal Reader(byte[] data)
            {
                _data = data;
            }

            internal bool AtEnd => _position >= _data.Length;

            internal void Read(out byte tag, out byte[] content)
            {
                tag = _data[_position++];
                int length = _data[_position++];
                if (length >= 0x80)
                {
                    int count = length & 0x7F;
                    length = 0;
                    for (int i = 0; i < count; i++)
                    {
                        length = (length << 8) | _data[_position++];
                    }
                }
                content = _data.AsSpan(_position, length).ToArray();
                _position += length;
            }
        }
    }
}
