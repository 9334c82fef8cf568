/*
 * Wraps a stream for binary reading and a MemoryStream for binary writing, with matching formats
 * so values written by PettingWriter read back in PettingReader in the same order. The writer
 * copies numbers into an eight-byte scratch buffer by pointer and appends the bytes, so they come
 * out in the machine's native byte order, while the reader uses BinaryReader, which reads
 * little-endian. A filled writer can be sent as one reliable Steam peer-to-peer packet.
 */
using UnityEngine;
using Steamworks;
using System;
using System.IO;

public class PettingReader : IDisposable {
    BinaryReader backingReader;
    Stream backingStream;

    public PettingReader (Stream stream, bool seekToBeginning = true) {
        this.backingStream = stream;
        // Seeking to the start by default lets a stream that was just written be read from its
        // first byte.
        if(seekToBeginning) backingStream.Seek(0, SeekOrigin.Begin);

        backingReader = new BinaryReader(stream);
    }

    public void SeekZero() {
        backingReader.BaseStream.Seek(0, SeekOrigin.Begin);
    }

    public int Position => (int)backingStream.Position;

    public void Dispose() {
        backingReader.Dispose();
    }

    public int Read(byte[] buffer, int start, int count) {
        return backingReader.Read(buffer, start, count);
    }

    public int Read(char[] buffer, int start, int count) {
        return backingReader.Read(buffer, start, count);
    }
    /// <summary>
    /// Each typed read returns a default (false, 0, null, zero vector, identity rotation) instead
    /// of reading when the position is already at or past the end of the stream.
    /// </summary>
    public bool ReadBoolean() { return backingStream.Position < backingStream.Length ? backingReader.ReadBoolean() : false; }
    public byte ReadByte() {
        return backingStream.Position < backingStream.Length ? backingReader.ReadByte() : (byte)0;
    }

    public byte[] ReadBytes(int count) { return backingStream.Position < backingStream.Length ? backingReader.ReadBytes(count) : null; }
    public char ReadChar() { return backingStream.Position < backingStream.Length ? (char)backingReader.ReadUInt16() : '\0'; }
    public char[] ReadChars(int count) { return backingStream.Position < backingStream.Length ? backingReader.ReadChars(count) : null; }
    public decimal ReadDecimal() { return backingStream.Position < backingStream.Length ? backingReader.ReadDecimal() : decimal.Zero; }
    public double ReadDouble() { return backingStream.Position < backingStream.Length ? backingReader.ReadDouble() : 0; }
    public short ReadInt16() { return backingStream.Position < backingStream.Length ? backingReader.ReadInt16() : (short)0; }
    public int ReadInt32() { return backingStream.Position < backingStream.Length ? backingReader.ReadInt32() : 0; }
    public long ReadInt64() { return backingStream.Position < backingStream.Length ? backingReader.ReadInt64() : (long)0; }
    public sbyte ReadSByte() { return backingStream.Position < backingStream.Length ? backingReader.ReadSByte() : (sbyte)0; }
    public float ReadSingle() { return backingStream.Position < backingStream.Length ? backingReader.ReadSingle() : 0; }
    public string ReadString() { return backingStream.Position < backingStream.Length ? backingReader.ReadString() : null; }
    public ushort ReadUInt16() { return backingStream.Position < backingStream.Length ? backingReader.ReadUInt16() : (ushort)0; }
    public uint ReadUInt32() { return backingStream.Position < backingStream.Length ? backingReader.ReadUInt32() : 0; }
    public ulong ReadUInt64() { return backingStream.Position < backingStream.Length ? backingReader.ReadUInt64() : (ulong)0; }
    public byte[] ReadBytesAndSize() {
        if(backingStream.Position >= backingStream.Length) return null;

        // Reads the 16-bit length prefix written by WriteBytesAndSize and then that many bytes, so
        // a block holds at most 65535 bytes.
        ushort size = ReadUInt16();
        byte[] buffer = new byte[size];
        Read(buffer, 0, size);
        return buffer;
    }

    public Vector3 ReadVector3() { return backingStream.Position < backingStream.Length ? new Vector3(backingReader.ReadSingle(), backingReader.ReadSingle(), backingReader.ReadSingle()) : Vector3.zero; }
    public Quaternion ReadQuaternion() { return backingStream.Position < backingStream.Length ? new Quaternion(backingReader.ReadSingle(), backingReader.ReadSingle(), backingReader.ReadSingle(), backingReader.ReadSingle())
            : Quaternion.identity; }
}

public class PettingWriter : IDisposable {
    public MemoryStream backingStream {
        get; private set;
    }
    /// <summary>
    /// True only when this writer created the stream, so Dispose leaves a caller-supplied stream
    /// open.
    /// </summary>
    bool ownStream;
    BinaryWriter stringWriter;

    /// <summary>
    /// Scratch space for the pointer writes below; eight bytes fits the largest value, a long.
    /// </summary>
    byte[] buffer = new byte[8];

    public PettingWriter(MemoryStream stream, bool seekToBeginning = true) {
        this.backingStream = stream;
        if(seekToBeginning) backingStream.Seek(0, SeekOrigin.Begin);

        this.stringWriter = new BinaryWriter(backingStream);
        ownStream = false;
    }

    public PettingWriter() {
        backingStream = new MemoryStream();
        stringWriter = new BinaryWriter(backingStream);
        ownStream = true;
    }

    public void SeekZero() {
        backingStream.Seek(0, SeekOrigin.Begin);
    }

    public int Position => (int)backingStream.Position;

    public void Dispose() {
        if(ownStream) backingStream.Dispose();
    }

    public void SteamSendReliable(CSteamID steamId) {
        // Sends the buffer from its start up to Position rather than the stream length, so after
        // SeekZero and a shorter write the older bytes past Position are not sent.
        SteamNetworking.SendP2PPacket(steamId, backingStream.GetBuffer(), (uint)backingStream.Position, EP2PSend.k_EP2PSendReliable, 0);
    }

    public void Write(byte[] buffer, int start, int count) {
        backingStream.Write(buffer, start, count);
    }

    /// <summary>
    /// One byte, 1 or 0, which BinaryReader.ReadBoolean reads back as true for any nonzero byte.
    /// </summary>
    public void Write(bool val) { backingStream.WriteByte(val ? (byte)1 : (byte)0); }
    public void Write(byte val) { backingStream.WriteByte(val); }
    void Write(byte[] buffer) { backingStream.Write(buffer, 0, buffer.Length); }
    /// <summary>
    /// The BinaryWriter shares this stream and writes a 7-bit encoded length followed by UTF-8
    /// bytes, which ReadString decodes.
    /// </summary>
    public void Write(string val) { stringWriter.Seek((int)backingStream.Position, SeekOrigin.Begin); stringWriter.Write(val); }
    /// <summary>
    /// A char goes out as 2 bytes, which PettingReader.ReadChar reads back.
    /// </summary>
    public void Write(char val) { Write((short)val); }

    public unsafe void Write(short val) {
        // Fixed pins the scratch array so the value can be stored through a pointer, and only its
        // first two bytes are then written.
        fixed(byte* pointer = buffer) { *((short*)pointer) = val; }
        backingStream.Write(buffer, 0, 2);
    }
    public unsafe void Write(int val) {
        fixed(byte* pointer = buffer) { *((int*)pointer) = val; }
        backingStream.Write(buffer, 0, 4);
    }
    public unsafe void Write(long val) {
        fixed(byte* pointer = buffer) { *((long*)pointer) = val; }
        backingStream.Write(buffer, 0, 8);
    }

    public unsafe void Write(float val) {
        // The float's bits are reinterpreted as an int and written as four bytes, which ReadSingle
        // turns back into the same float.
        Write(*(int*)&val);
    }

    public unsafe void Write(double val) {
        Write(*(long*)&val);
    }

    public unsafe void Write(ushort val) {
        fixed(byte* pointer = buffer) { *((ushort*)pointer) = val; }
        backingStream.Write(buffer, 0, 2);
    }
    public unsafe void Write(uint val) {
        // Casting to int keeps the same bit pattern, so ReadUInt32 gets the original value back.
        fixed(byte* pointer = buffer) { *((int*)pointer) = (int)val; }
        backingStream.Write(buffer, 0, 4);
    }
    public unsafe void Write(ulong val) {
        fixed(byte* pointer = buffer) { *((long*)pointer) = (long)val; }
        backingStream.Write(buffer, 0, 8);
    }
    /// <summary>
    /// Writes the size as a uint16, then the first size bytes
    /// </summary>
    /// <param name="bytes"></param>
    public void WriteBytesAndSize(byte[] bytes, int size) {
        // size must fit in a ushort, 0–65535, for ReadBytesAndSize to read back the same count.
        Write((ushort)size);
        Write(bytes, 0, size);
    }
    /// <summary>
    /// Writes the length as a uint16, then all bytes
    /// </summary>
    /// <param name="bytes"></param>
    public void WriteBytesAndSize(byte[] bytes) {
        Write((ushort)bytes.Length);
        Write(bytes);
    }

    public void Write(Vector3 val) { Write(val.x); Write(val.y); Write(val.z); }
    public void Write(Quaternion val) { Write(val.x); Write(val.y); Write(val.z); Write(val.w); }
}
