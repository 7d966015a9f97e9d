// Replaces Unity.Collections for the game: the Allocator label and the FixedString value types
// (text whose UTF-8 form is cut to 61, 125 or 509 bytes; equal when the texts are equal).
using System;
using System.Text;

namespace Unity.Collections
{
    /// <summary>
    /// Only Temp is declared here; Unity's Allocator also has TempJob, Persistent and other labels.
    /// </summary>
    public enum Allocator { Temp }

    static class Utf8Cut
    {
        internal static string Cut(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (Encoding.UTF8.GetByteCount(s) <= max) return s;
            byte[] b = Encoding.UTF8.GetBytes(s);
            int n = max;
            while (n > 0 && (b[n] & 0xC0) == 0x80) n--; // never split a character
            return Encoding.UTF8.GetString(b, 0, n);
        }
    }

    public struct FixedString64Bytes : IEquatable<FixedString64Bytes>
    {
        string text;
        public static implicit operator FixedString64Bytes(string s) => new FixedString64Bytes { text = Utf8Cut.Cut(s, 61) };
        public override string ToString() => text ?? "";
        public bool Equals(FixedString64Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString64Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public struct FixedString128Bytes : IEquatable<FixedString128Bytes>
    {
        string text;
        public static implicit operator FixedString128Bytes(string s) => new FixedString128Bytes { text = Utf8Cut.Cut(s, 125) };
        public override string ToString() => text ?? "";
        public bool Equals(FixedString128Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString128Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public struct FixedString512Bytes : IEquatable<FixedString512Bytes>
    {
        string text;
        public static implicit operator FixedString512Bytes(string s) => new FixedString512Bytes { text = Utf8Cut.Cut(s, 509) };
        public override string ToString() => text ?? "";
        public bool Equals(FixedString512Bytes o) => ToString() == o.ToString();
        public override bool Equals(object o) => o is FixedString512Bytes f && Equals(f);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
