// Stand-in for BepInEx.Configuration's TomlTypeConverter and KeyboardShortcut: how each setting type is written
// to and read from a .cfg file (strings escaped, numbers invariant, enums by name, colours as RRGGBBAA, vectors as
// {"x":..}, shortcuts as "Main + Modifier").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace BepInEx.Configuration
{
    public partial class TypeConverter
    {
        /// <summary>
        /// Turns setting values into the text a .cfg file stores and back. GetConverter picks a
        /// converter by exact type and sends every enum to the shared Enum entry, and
        /// ConvertToString and ConvertToValue throw InvalidOperationException for a type with none.
        /// KeyboardShortcut keeps its main key first, then its distinct modifiers other than None
        /// and the main key.
        /// </summary>
        public Func<object, Type, string> ConvertToString { get; set; }
        public Func<string, Type, object> ConvertToObject { get; set; }
    }

    public static partial class TomlTypeConverter
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Strings are always unescaped on reading, while BepInEx first returns a value that looks
        /// like an unescaped Windows path, such as C:\dir, untouched.
        /// </summary>
        private static readonly Dictionary<Type, TypeConverter> Converters = new()
        {
            [typeof(string)] = new TypeConverter { ConvertToString = (o, t) => Escape((string)o), ConvertToObject = (s, t) => Unescape(s) },
            [typeof(bool)] = new TypeConverter { ConvertToString = (o, t) => o.ToString().ToLowerInvariant(), ConvertToObject = (s, t) => bool.Parse(s) },
            [typeof(byte)] = Number(), [typeof(sbyte)] = Number(), [typeof(short)] = Number(), [typeof(ushort)] = Number(),
            [typeof(int)] = Number(), [typeof(uint)] = Number(), [typeof(long)] = Number(), [typeof(ulong)] = Number(),
            [typeof(float)] = Number(), [typeof(double)] = Number(), [typeof(decimal)] = Number(),
            [typeof(Enum)] = new TypeConverter { ConvertToString = (o, t) => o.ToString(), ConvertToObject = (s, t) => Enum.Parse(t, s, true) },
            [typeof(KeyboardShortcut)] = new TypeConverter
            {
                ConvertToString = (o, t) => ((KeyboardShortcut)o).Serialize(),
                ConvertToObject = (s, t) => KeyboardShortcut.Deserialize(s)
            },
            [typeof(Color)] = new TypeConverter
            {
                ConvertToString = (o, t) => { Color32 c = (Color)o; return $"{c.r:X2}{c.g:X2}{c.b:X2}{c.a:X2}"; },
                ConvertToObject = (s, t) => ParseColor(s)
            },
            [typeof(Vector2)] = Json(v => new[] { ((Vector2)v).x, ((Vector2)v).y }, f => new Vector2(f[0], f[1]), "x", "y"),
            [typeof(Vector3)] = Json(v => new[] { ((Vector3)v).x, ((Vector3)v).y, ((Vector3)v).z }, f => new Vector3(f[0], f[1], f[2]), "x", "y", "z"),
            [typeof(Vector4)] = Json(v => new[] { ((Vector4)v).x, ((Vector4)v).y, ((Vector4)v).z, ((Vector4)v).w }, f => new Vector4(f[0], f[1], f[2], f[3]), "x", "y", "z", "w"),
            [typeof(Quaternion)] = Json(v => new[] { ((Quaternion)v).x, ((Quaternion)v).y, ((Quaternion)v).z, ((Quaternion)v).w }, f => new Quaternion(f[0], f[1], f[2], f[3]), "x", "y", "z", "w"),
        };

        private static TypeConverter Number() => new TypeConverter
        {
            ConvertToString = (o, t) => Convert.ToString(o, Inv),
            ConvertToObject = (s, t) => Convert.ChangeType(s, t, Inv)
        };

        private static TypeConverter Json(Func<object, float[]> parts, Func<float[], object> make, params string[] names) => new TypeConverter
        {
            ConvertToString = (o, t) => "{" + string.Join(",", parts(o).Select((f, i) => $"\"{names[i]}\":{f.ToString(Inv)}")) + "}",
            ConvertToObject = (s, t) => make(names.Select(n =>
            {
                Match m = Regex.Match(s, "\"" + n + "\"\\s*:\\s*([-+0-9.eE]+)");
                return m.Success ? float.Parse(m.Groups[1].Value, Inv) : 0f;
            }).ToArray())
        };

        private static Color ParseColor(string s)
        {
            string hex = s.Trim().TrimStart('#');
            // Only 6 or 8 hex digits pass here, while BepInEx parses through Unity's
            // ColorUtility.TryParseHtmlString, which also takes the 3- and 4-digit short forms.
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException("Invalid color string: " + s);
            byte Part(int i) => byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, Inv);
            return new Color32(Part(0), Part(1), Part(2), hex.Length == 8 ? Part(3) : (byte)255);
        }

        public static TypeConverter GetConverter(Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType.IsEnum) return Converters[typeof(Enum)];
            return Converters.TryGetValue(valueType, out TypeConverter c) ? c : null;
        }

        public static bool CanConvert(Type type) => GetConverter(type) != null;
        public static IEnumerable<Type> GetSupportedTypes() => Converters.Keys;

        public static string ConvertToString(object value, Type valueType)
        {
            TypeConverter conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert from type " + valueType);
            return conv.ConvertToString(value, valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            TypeConverter conv = GetConverter(valueType) ?? throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            return conv.ConvertToObject(value, valueType);
        }


        private static string Escape(string txt)
        {
            if (string.IsNullOrEmpty(txt)) return string.Empty;
            var sb = new StringBuilder(txt.Length + 2);
            foreach (char c in txt)
                sb.Append(c switch
                {
                    '\0' => @"\0", '\a' => @"\a", '\b' => @"\b", '\t' => @"\t", '\n' => @"\n", '\v' => @"\v",
                    '\f' => @"\f", '\r' => @"\r", '\'' => @"\'", '\\' => @"\\", '"' => "\\\"", _ => c.ToString()
                });
            return sb.ToString();
        }

        private static string Unescape(string txt)
        {
            if (string.IsNullOrEmpty(txt)) return txt ?? string.Empty;
            var sb = new StringBuilder(txt.Length);
            for (int i = 0; i < txt.Length; i++)
            {
                char c = txt[i];
                if (c != '\\' || i + 1 == txt.Length) { sb.Append(c); continue; }
                char n = txt[++i];
                sb.Append(n switch
                {
                    '0' => "\0", 'a' => "\a", 'b' => "\b", 't' => "\t", 'n' => "\n", 'v' => "\v", 'f' => "\f", 'r' => "\r",
                    '\'' => "'", '\\' => "\\", '"' => "\"", _ => "\\" + n
                });
            }
            return sb.ToString();
        }
    }

    /// <summary>A main key with optional modifier keys, as a setting.</summary>
    public partial struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] _keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            _keys = new[] { mainKey }.Concat((modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct()).ToArray();
        }

        public KeyCode MainKey => _keys != null && _keys.Length > 0 ? _keys[0] : KeyCode.None;
        public IEnumerable<KeyCode> Modifiers => _keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();

        /// <summary>True in the frame the main key goes down while all modifiers are held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        public string Serialize() => MainKey == KeyCode.None ? "None" : string.Join(" + ", _keys);

        public static KeyboardShortcut Deserialize(string str)
        {
            // An unknown key name makes Enum.Parse throw out of this method, so SetSerializedValue
            // logs a warning and the setting keeps its old value, whereas BepInEx's Deserialize
            // catches the error, logs it and returns Empty.
            KeyCode[] keys = str.Split(new[] { ' ', '+', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s, true)).ToArray();
            return keys.Length == 0 || keys[0] == KeyCode.None ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) => MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        public override bool Equals(object obj) => obj is KeyboardShortcut k && Equals(k);
        public override int GetHashCode() => MainKey == KeyCode.None ? 0 : _keys.Aggregate(_keys.Length, (h, k) => HashCode.Combine(h, k));
        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", _keys);
    }
}
