// Stands for Lidgren.Network's message buffers (NetBuffer, NetOutgoingMessage, NetIncomingMessage):
// own code written from the repo's calls. Bit-level like Lidgren: a bool is one bit, strings are a
// variable-length byte count and UTF-8, reads past the end give zero values.
using System;
using System.Net;
using System.Text;
using UnityEngine;

namespace Lidgren.Network
{
    public class NetBuffer
    {
        internal byte[] data;
        internal int bitLength;
        int readBit;

        internal NetBuffer(byte[] bytes = null)
        {
            data = bytes ?? new byte[16];
            bitLength = bytes == null ? 0 : bytes.Length * 8;
        }

        internal byte[] ToArray()
        {
            var bytes = new byte[(bitLength + 7) >> 3];
            Array.Copy(data, bytes, bytes.Length);
            return bytes;
        }

        void WriteBits(ulong value, int bits)
        {
            int need = (bitLength + bits + 7) >> 3;
            if (need > data.Length)
            {
                Array.Resize(ref data, Math.Max(need, data.Length * 2));
            }
            for (int i = 0; i < bits; i++, bitLength++)
            {
                int mask = 1 << (bitLength & 7);
                if (((value >> i) & 1) != 0)
                {
                    data[bitLength >> 3] |= (byte)mask;
                }
                else
                {
                    data[bitLength >> 3] &= (byte)~mask;
                }
            }
        }

        ulong ReadBits(int bits)
        {
            ulong value = 0;
            for (int i = 0; i < bits; i++, readBit++)
            {
                if (readBit < bitLength && (data[readBit >> 3] & (1 << (readBit & 7))) != 0)
                {
                    value |= 1UL << i;
                }
            }
            return value;
        }

        public void Write(bool value) { WriteBits(value ? 1UL : 0UL, 1); }
        public void Write(byte source) { WriteBits(source, 8); }
        public void Write(short source) { WriteBits((ushort)source, 16); }
        public void Write(int source) { WriteBits((uint)source, 32); }
        public void Write(float source) { WriteBits((uint)BitConverter.SingleToInt32Bits(source), 32); }
        public void Write(double source) { WriteBits((ulong)BitConverter.DoubleToInt64Bits(source), 64); }
        public void Write(Vector3 vector) { Write(vector.x); Write(vector.y); Write(vector.z); }
        public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }

        public void Write(byte[] source)
        {
            foreach (byte b in source)
            {
                WriteBits(b, 8);
            }
        }

        public void Write(string source)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(source ?? string.Empty);
            uint n = (uint)bytes.Length;
            for (; n >= 0x80; n >>= 7)
            {
                WriteBits((n & 0x7F) | 0x80, 8);
            }
            WriteBits(n, 8);
            Write(bytes);
        }

        public void Write(IPEndPoint endPoint)
        {
            byte[] address = endPoint.Address.GetAddressBytes();
            Write((byte)address.Length);
            Write(address);
            WriteBits((ushort)endPoint.Port, 16);
        }

        public void WriteRangedSingle(float value, float min, float max, int numberOfBits)
        {
            float unit = Math.Clamp((value - min) / (max - min), 0f, 1f);
            WriteBits((uint)(((1 << numberOfBits) - 1) * unit), numberOfBits);
        }

        public void WritePadBits() { WriteBits(0, (8 - (bitLength & 7)) & 7); }

        public bool ReadBoolean() { return ReadBits(1) != 0; }
        public byte ReadByte() { return (byte)ReadBits(8); }
        public short ReadInt16() { return (short)ReadBits(16); }
        public int ReadInt32() { return (int)ReadBits(32); }
        public float ReadSingle() { return BitConverter.Int32BitsToSingle((int)ReadBits(32)); }
        public float ReadFloat() { return ReadSingle(); }
        public double ReadDouble() { return BitConverter.Int64BitsToDouble((long)ReadBits(64)); }
        public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
        public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
        public void ReadPadBits() { readBit = (readBit + 7) & ~7; }

        public byte[] ReadBytes(int numberOfBytes)
        {
            var bytes = new byte[numberOfBytes];
            for (int i = 0; i < numberOfBytes; i++)
            {
                bytes[i] = ReadByte();
            }
            return bytes;
        }

        public string ReadString()
        {
            uint n = 0;
            for (int shift = 0; shift < 35; shift += 7)
            {
                byte b = ReadByte();
                n |= (uint)(b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    break;
                }
            }
            if (n == 0 || n * 8L > bitLength - readBit)
            {
                readBit = Math.Max(readBit, bitLength);
                return string.Empty;
            }
            return Encoding.UTF8.GetString(ReadBytes((int)n));
        }

        public IPEndPoint ReadIPEndPoint()
        {
            byte[] address = ReadBytes(ReadByte());
            return new IPEndPoint(new IPAddress(address), (ushort)ReadBits(16));
        }

        public float ReadRangedSingle(float min, float max, int numberOfBits)
        {
            return min + (max - min) * ReadBits(numberOfBits) / ((1 << numberOfBits) - 1);
        }
    }

    public class NetOutgoingMessage : NetBuffer
    {
        internal NetOutgoingMessage()
        {
        }
    }

    public class NetIncomingMessage : NetBuffer
    {
        internal NetIncomingMessage(NetIncomingMessageType type, byte[] bytes, NetConnection sender, IPEndPoint endPoint)
            : base(bytes)
        {
            MessageType = type;
            SenderConnection = sender;
            SenderEndPoint = endPoint;
        }

        internal double due;

        public NetIncomingMessageType MessageType { get; internal set; }
        public NetConnection SenderConnection { get; internal set; }
        public IPEndPoint SenderEndPoint { get; }
    }
}
