/*
 * Stand-in for BepInEx's loader (a host program, not rebuilt): the converter between config values
 * and their text in a .cfg file, with only the members the project calls. It handles strings
 * (with backslash escapes), booleans, numbers (invariant culture), enums and KeyboardShortcut.
 */
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            // Only strings, booleans, enums, numbers and KeyboardShortcut are accepted in this
            // stub. BepInEx also converts Unity's Color, Vector2, Vector3, Vector4 and Quaternion,
            // but config values of those types throw here.
            return type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut) || IsNumber(type);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert from type " + valueType);
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return ((bool)value) ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return value == null ? "" : ((KeyboardShortcut)value).Serialize();
            if (valueType.IsEnum) return value.ToString();
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType)) throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static bool IsNumber(Type type)
        {
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return !type.IsEnum;
                default:
                    return false;
            }
        }

        // Line breaks, tabs, quotes and backslashes are written as backslash escapes so a value
        // stays on its one line.
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\'': sb.Append(@"\'"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length) { sb.Append(c); continue; }
                char n = text[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
