// Stand-in for the Unity engine (UnityEngine.JsonUtility), with the rules the game relies on: the public
// and [SerializeField] fields of [Serializable] types (the top object's type may be any), [NonSerialized],
// readonly and static fields skipped, no properties or dictionaries; engine structs such as Vector3 as
// their fields ({"x","y","z"}); enums as numbers; long, ulong and double kept exactly; a null string is
// written as "", a null array or list as [], a null class-typed field as null (and read back as null);
// FromJsonOverwrite fills the given object; types without a parameterless constructor still load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            object tree = new Parser(json).Document();
            if (tree is not Dictionary<string, object> map) throw new ArgumentException("JSON must represent an object type.");
            // Any type is constructed here, MonoBehaviour and ScriptableObject subclasses
            // included. Unity's FromJson throws an ArgumentException for those types and accepts
            // them only through FromJsonOverwrite.
            object target = Create(type);
            Fill(target, map);
            return target;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            if (new Parser(json).Document() is Dictionary<string, object> map) Fill(objectToOverwrite, map);
            else throw new ArgumentException("JSON must represent an object type.");
        }

        // ---- which fields and types take part ----

        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static FieldInfo[] FieldsOf(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out var cached)) return cached;
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object)
                     && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && Supported(f.FieldType))
                            list.Add(f);
                return fieldCache[type] = list.ToArray();
            }
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type ElementOf(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        static bool Scalar(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);
        /// <summary>
        /// Fields that hold UnityEngine.Object references fail this test, so they are neither
        /// written nor read. Unity's JsonUtility instead writes such a reference as an object with
        /// an instanceID member.
        /// </summary>
        static bool Composite(Type t) =>
            !t.IsPrimitive && !t.IsEnum && !t.IsAbstract && !t.IsInterface && !t.IsGenericType && !typeof(Delegate).IsAssignableFrom(t)
            && !typeof(Object).IsAssignableFrom(t)
            && (t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Assembly == typeof(Vector3).Assembly));
        static bool Supported(Type t)
        {
            if (t.IsArray || IsList(t))
            {
                if (t.IsArray && t.GetArrayRank() != 1) return false;
                Type e = ElementOf(t);
                return !e.IsArray && !IsList(e) && (Scalar(e) || Composite(e));
            }
            return Scalar(t) || Composite(t);
        }

        static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        // ---- writing ----

        static void Indent(StringBuilder sb, bool pretty, int depth) { if (pretty) sb.Append('\n').Append(' ', depth * 4); }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in FieldsOf(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                Indent(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first) Indent(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (type.IsArray || IsList(type))
            {
                sb.Append('[');
                bool first = true;
                if (v != null)
                    foreach (object item in (IEnumerable)v)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        Indent(sb, pretty, depth + 1);
                        WriteValue(sb, item, ElementOf(type), pretty, depth + 1);
                    }
                if (!first) Indent(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            switch (v)
            {
                case null: sb.Append("null"); break;
                case bool b: sb.Append(b ? "true" : "false"); break;
                case float f: sb.Append(float.IsNaN(f) ? "NaN" : float.IsPositiveInfinity(f) ? "Infinity" : float.IsNegativeInfinity(f) ? "-Infinity" : f.ToString("R", Inv)); break;
                case double d: sb.Append(double.IsNaN(d) ? "NaN" : double.IsPositiveInfinity(d) ? "Infinity" : double.IsNegativeInfinity(d) ? "-Infinity" : d.ToString("R", Inv)); break;
                case char c: sb.Append(((int)c).ToString(Inv)); break;
                case Enum e: sb.Append(System.Convert.ToInt64(e, Inv).ToString(Inv)); break;
                case IFormattable n when type.IsPrimitive: sb.Append(n.ToString(null, Inv)); break;
                default: WriteObject(sb, v, pretty, depth); break;
            }
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", Inv)); else sb.Append(c);
                        break;
                }
            sb.Append('"');
        }

        // ---- reading ----

        static void Fill(object target, Dictionary<string, object> map)
        {
            foreach (var f in FieldsOf(target.GetType()))
                if (map.TryGetValue(f.Name, out object node) && Convert(node, f.FieldType, f.GetValue(target), out object value))
                    f.SetValue(target, value);
        }

        static bool Convert(object node, Type type, object existing, out object value)
        {
            value = null;
            if (type.IsArray || IsList(type))
            {
                Type e = ElementOf(type);
                var items = new List<object>();
                if (node is List<object> nodes)
                    foreach (var n in nodes) items.Add(Convert(n, e, null, out object item) ? item : e.IsValueType ? Activator.CreateInstance(e) : null);
                else if (node != null) return false;
                if (type.IsArray)
                {
                    var array = Array.CreateInstance(e, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    value = array;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var item in items) list.Add(item);
                    value = list;
                }
                return true;
            }
            if (node == null) { value = type.IsValueType ? Activator.CreateInstance(type) : null; return !type.IsValueType; }
            if (type == typeof(string)) { value = node as string; return node is string; }
            if (type == typeof(bool)) { value = node is bool b && b; return node is bool; }
            if (node is Number num)
            {
                try
                {
                    Type t = type.IsEnum ? Enum.GetUnderlyingType(type) : type;
                    object n = Type.GetTypeCode(t) switch
                    {
                        TypeCode.Single => num.Float(),
                        TypeCode.Double => num.Double(),
                        TypeCode.Char => (char)(long)num.Double(),
                        TypeCode.UInt64 => num.Integral ? ulong.Parse(num.text, Inv) : (ulong)num.Double(),
                        TypeCode.Int64 => num.Integral ? long.Parse(num.text, Inv) : (long)num.Double(),
                        _ when t.IsPrimitive => System.Convert.ChangeType(num.Integral ? long.Parse(num.text, Inv) : (long)num.Double(), t, Inv),
                        _ => null
                    };
                    if (n == null) return false;
                    value = type.IsEnum ? Enum.ToObject(type, n) : n;
                    return true;
                }
                catch (Exception e) when (e is FormatException || e is OverflowException) { return false; }
            }
            if (node is Dictionary<string, object> map && Composite(type))
            {
                object target = existing ?? Create(type);
                Fill(target, map);
                value = target;
                return true;
            }
            return false;
        }

        sealed class Number
        {
            public readonly string text;
            public Number(string text) { this.text = text; }
            public bool Integral => text.IndexOfAny(new[] { '.', 'e', 'E', 'N', 'I' }) < 0;
            public double Double() => text switch
            {
                "NaN" => double.NaN, "Infinity" => double.PositiveInfinity, "-Infinity" => double.NegativeInfinity,
                _ => double.Parse(text, NumberStyles.Float, Inv)
            };
            public float Float() => text switch
            {
                "NaN" => float.NaN, "Infinity" => float.PositiveInfinity, "-Infinity" => float.NegativeInfinity,
                _ => float.Parse(text, NumberStyles.Float, Inv)
            };
        }

        /// <summary>JSON to Dictionary / List / string / Number / bool / null; NaN and Infinity are read as numbers.</summary>
        sealed class Parser
        {
            readonly string s;
            int i;
            public Parser(string s) { this.s = s; }

            Exception Error(string what) => new ArgumentException($"JSON parse error: {what} at offset {i}.");
            void Skip() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
            bool Take(string word) { if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false; i += word.Length; return true; }

            public object Document()
            {
                object v = Value();
                Skip();
                if (i < s.Length) throw Error("unexpected text after the document");
                return v;
            }

            object Value()
            {
                Skip();
                if (i >= s.Length) throw Error("the document ends early");
                char c = s[i];
                if (c == '{')
                {
                    i++;
                    var map = new Dictionary<string, object>();
                    Skip();
                    if (i < s.Length && s[i] == '}') { i++; return map; }
                    while (true)
                    {
                        Skip();
                        if (i >= s.Length || s[i] != '"') throw Error("a name was expected");
                        string key = String();
                        Skip();
                        if (i >= s.Length || s[i] != ':') throw Error("':' was expected");
                        i++;
                        map[key] = Value();
                        Skip();
                        if (i < s.Length && s[i] == ',') { i++; continue; }
                        if (i < s.Length && s[i] == '}') { i++; return map; }
                        throw Error("',' or '}' was expected");
                    }
                }
                if (c == '[')
                {
                    i++;
                    var list = new List<object>();
                    Skip();
                    if (i < s.Length && s[i] == ']') { i++; return list; }
                    while (true)
                    {
                        list.Add(Value());
                        Skip();
                        if (i < s.Length && s[i] == ',') { i++; continue; }
                        if (i < s.Length && s[i] == ']') { i++; return list; }
                        throw Error("',' or ']' was expected");
                    }
                }
                if (c == '"') return String();
                if (Take("true")) return true;
                if (Take("false")) return false;
                if (Take("null")) return null;
                if (Take("NaN")) return new Number("NaN");
                if (Take("Infinity")) return new Number("Infinity");
                if (Take("-Infinity")) return new Number("-Infinity");
                int start = i;
                while (i < s.Length && ("+-.eE".IndexOf(s[i]) >= 0 || char.IsDigit(s[i]))) i++;
                if (start == i) throw Error("a value was expected");
                string text = s.Substring(start, i - start);
                if (!double.TryParse(text, NumberStyles.Float, Inv, out _)) throw Error("bad number");
                return new Number(text);
            }

            string String()
            {
                i++;
                var sb = new StringBuilder();
                while (true)
                {
                    if (i >= s.Length) throw Error("unterminated string");
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (i >= s.Length) throw Error("unterminated string");
                    char e = s[i++];
                    switch (e)
                    {
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'u':
                            if (i + 4 > s.Length || !int.TryParse(s.AsSpan(i, 4), NumberStyles.HexNumber, Inv, out int code)) throw Error("bad escape");
                            sb.Append((char)code); i += 4; break;
                        default: sb.Append(e); break;
                    }
                }
            }
        }
    }
}
