// Replaces Netcode for GameObjects' message buffers and value serialization: FastBufferWriter,
// FastBufferReader, INetworkSerializable, BufferSerializer<T> and IReaderWriter, plus the codec that
// turns a NetworkVariable<T> value into bytes and back.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// Writes and reads message bytes: BufferSerializer runs one field sequence against either a
    /// FastBufferWriter or a FastBufferReader, and Codec picks per type how a NetworkVariable value
    /// becomes bytes, through NetworkSerialize, UTF-8 text or the struct's raw bytes.
    /// </summary>
    public interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    /// <summary>
    /// An empty marker here, unlike Netcode's IReaderWriter, which declares IsReader, IsWriter and
    /// the serialize methods, so BufferSerializer here offers no IsReader or IsWriter either.
    /// </summary>
    public interface IReaderWriter { }
    struct Reading : IReaderWriter { }
    struct Writing : IReaderWriter { }

    /// A byte buffer with a fixed capacity (the size given); writing past it throws OverflowException.
    public sealed class FastBufferWriter : IDisposable
    {
        internal byte[] Buffer;
        internal int Position;
        readonly int max;

        /// <summary>
        /// The Allocator is ignored here and Dispose frees nothing, unlike Netcode, whose writer
        /// holds unmanaged memory from that allocator until it is disposed.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) : this(size, size) { }
        internal FastBufferWriter(int size = 256, int max = int.MaxValue) { Buffer = new byte[Math.Max(16, Math.Min(size, 1 << 16))]; this.max = max; }

        public void WriteValueSafe(string s)
        {
            s ??= "";
            int n = Encoding.UTF8.GetByteCount(s);
            Write(n);
            Reserve(n);
            Position += Encoding.UTF8.GetBytes(s, 0, s.Length, Buffer, Position);
        }

        void Reserve(int n)
        {
            if ((long)Position + n > max) throw new OverflowException("FastBufferWriter: not enough space (capacity " + max + ")");
            if (Position + n > Buffer.Length) Array.Resize(ref Buffer, Math.Max(Position + n, Buffer.Length * 2));
        }

        internal void Write<T>(T v) where T : unmanaged { Reserve(Unsafe.SizeOf<T>()); MemoryMarshal.Write(Buffer.AsSpan(Position), in v); Position += Unsafe.SizeOf<T>(); }
        internal void Write(ReadOnlySpan<byte> b) { Reserve(b.Length); b.CopyTo(Buffer.AsSpan(Position)); Position += b.Length; }
        internal ReadOnlySpan<byte> Span => Buffer.AsSpan(0, Position);
        public void Dispose() { }
    }

    /// Reads a received message; reading past its end throws OverflowException.
    public sealed class FastBufferReader
    {
        readonly byte[] buffer;
        readonly int start, end;
        internal int Position;

        internal FastBufferReader(byte[] b, int start, int end) { buffer = b; this.start = Position = start; this.end = end; }
        public int Length => end - start;
        internal int Remaining => end - Position;

        public void ReadValueSafe(out string s)
        {
            int n = Read<int>();
            Need(n);
            s = Encoding.UTF8.GetString(buffer, Position, n);
            Position += n;
        }

        void Need(int n) { if (n < 0 || n > end - Position) throw new OverflowException("FastBufferReader: reading past the end of the message"); }
        internal T Read<T>() where T : unmanaged { Need(Unsafe.SizeOf<T>()); T v = MemoryMarshal.Read<T>(buffer.AsSpan(Position)); Position += Unsafe.SizeOf<T>(); return v; }
        internal FastBufferReader Slice(int n) { Need(n); var r = new FastBufferReader(buffer, Position, Position + n); Position += n; return r; }
    }

    /// Runs the same field sequence for writing and reading, depending on the buffer it wraps.
    public readonly struct BufferSerializer<T> where T : IReaderWriter
    {
        readonly FastBufferWriter w;
        readonly FastBufferReader r;
        internal BufferSerializer(FastBufferWriter w, FastBufferReader r) { this.w = w; this.r = r; }

        void Raw<V>(ref V v) where V : unmanaged { if (w != null) w.Write(v); else v = r.Read<V>(); }
        public void SerializeValue(ref int value) => Raw(ref value);
        public void SerializeValue(ref float value) => Raw(ref value);
        public void SerializeValue(ref double value) => Raw(ref value);
        public void SerializeValue(ref Vector3 value) { Raw(ref value.x); Raw(ref value.y); Raw(ref value.z); }
        public void SerializeValue(ref FixedString64Bytes value)
        {
            if (w != null) w.WriteValueSafe(value.ToString());
            else { r.ReadValueSafe(out string s); value = s; }
        }
        public void SerializeValue<V>(ref V value) where V : INetworkSerializable, new()
        {
            if (r != null) value = new V();
            value.NetworkSerialize(this);
        }
    }

    /// How a NetworkVariable<T> value is written: INetworkSerializable types through their own
    /// NetworkSerialize, FixedStrings as text, other plain structs as their bytes.
    static class Codec<T>
    {
        internal static readonly Action<FastBufferWriter, T> Write;
        internal static readonly Func<FastBufferReader, T> Read;

        static Codec()
        {
            Type t = typeof(T);
            if (typeof(INetworkSerializable).IsAssignableFrom(t))
            {
                Write = (w, v) => ((INetworkSerializable)v).NetworkSerialize(new BufferSerializer<Writing>(w, null));
                Read = r =>
                {
                    object o = Activator.CreateInstance<T>();
                    ((INetworkSerializable)o).NetworkSerialize(new BufferSerializer<Reading>(null, r));
                    return (T)o;
                };
            }
            else if (t == typeof(FixedString64Bytes) || t == typeof(FixedString128Bytes) || t == typeof(FixedString512Bytes))
            {
                Write = (w, v) => w.WriteValueSafe(v.ToString());
                Read = r =>
                {
                    r.ReadValueSafe(out string s);
                    return (T)(t == typeof(FixedString64Bytes) ? (FixedString64Bytes)s : t == typeof(FixedString128Bytes) ? (FixedString128Bytes)s : (object)(FixedString512Bytes)s);
                };
            }
            else if (!RuntimeHelpers.IsReferenceOrContainsReferences<T>())
            {
                Write = (w, v) => { var b = new byte[Unsafe.SizeOf<T>()]; Unsafe.WriteUnaligned(ref b[0], v); w.Write(b); };
                Read = r => { var b = new byte[Unsafe.SizeOf<T>()]; for (int i = 0; i < b.Length; i++) b[i] = r.Read<byte>(); return Unsafe.ReadUnaligned<T>(ref b[0]); };
            }
            else throw new NotSupportedException("NetworkVariable<" + t.Name + "> cannot be serialized");
        }
    }
}
