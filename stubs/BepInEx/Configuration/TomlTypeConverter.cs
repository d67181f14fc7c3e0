// Stand-in for BepInEx's TomlTypeConverter: turns setting values into the text of the .cfg file and back.
using System;
using System.Globalization;
using System.Text;
namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (!CanConvert(valueType))
                throw new InvalidOperationException("Cannot convert from type " + valueType);
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return value.ToString().ToLowerInvariant();
            if (valueType.IsEnum) return value.ToString();
            if (valueType == typeof(UnityEngine.Color)) return UnityEngine.ColorUtility.ToHtmlStringRGBA((UnityEngine.Color)value);
            if (valueType == typeof(UnityEngine.Vector3))
            {
                var v = (UnityEngine.Vector3)value;
                return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType))
                throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(UnityEngine.Color))
                return UnityEngine.ColorUtility.TryParseHtmlString("#" + value.Trim('"'), out UnityEngine.Color color) ? color : throw new FormatException("Bad colour: " + value);
            if (valueType == typeof(UnityEngine.Vector3))
                return new UnityEngine.Vector3(Componente(value, "x"), Componente(value, "y"), Componente(value, "z"));
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Unity types other than Color and Vector3, such as Vector2, Vector4 and Quaternion, are
        /// refused here though BepInEx converts them, and with no AddConverter no other type can be
        /// added.
        /// </summary>
        public static bool CanConvert(Type type)
        {
            if (type == null) return false;
            if (type.IsEnum || type == typeof(string) || type == typeof(bool)) return true;
            if (type == typeof(UnityEngine.Color) || type == typeof(UnityEngine.Vector3)) return true;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return true;
            }
            return false;
        }

        // One field of a vector written as JSON ({"x":1,"y":2,"z":3}), as BepInEx writes Unity vectors.
        private static float Componente(string json, string campo)
        {
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + campo + "\"\\s*:\\s*([-+0-9.eE]+)");
            if (!m.Success) throw new FormatException("Bad vector: " + json);
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        private static string Escape(string txt)
        {
            if (string.IsNullOrEmpty(txt)) return string.Empty;
            var sb = new StringBuilder(txt.Length + 2);
            foreach (char c in txt)
            {
                switch (c)
                {
                    case '\0': sb.Append(@"\0"); break;
                    case '\a': sb.Append(@"\a"); break;
                    case '\b': sb.Append(@"\b"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\v': sb.Append(@"\v"); break;
                    case '\f': sb.Append(@"\f"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\'': sb.Append(@"\'"); break;
                    case '\\': sb.Append(@"\\"); break;
                    case '\"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string txt)
        {
            if (string.IsNullOrEmpty(txt)) return txt;
            var sb = new StringBuilder(txt.Length);
            for (int i = 0; i < txt.Length;)
            {
                int j = txt.IndexOf('\\', i);
                if (j < 0 || j == txt.Length - 1) j = txt.Length;
                sb.Append(txt, i, j - i);
                if (j >= txt.Length) break;
                char c = txt[j + 1];
                switch (c)
                {
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'v': sb.Append('\v'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'r': sb.Append('\r'); break;
                    case '\'': sb.Append('\''); break;
                    case '\"': sb.Append('\"'); break;
                    case '\\': sb.Append('\\'); break;
                    default: sb.Append('\\').Append(c); break;
                }
                i = j + 2;
            }
            return sb.ToString();
        }
    }
}
