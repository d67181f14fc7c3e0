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
            if (valueType == typeof(UnityEngine.Color)) { UnityEngine.Color32 c = (UnityEngine.Color)value; return string.Format(CultureInfo.InvariantCulture, "{0:X2}{1:X2}{2:X2}{3:X2}", c.r, c.g, c.b, c.a); }
            if (valueType == typeof(UnityEngine.Vector3)) { UnityEngine.Vector3 v = (UnityEngine.Vector3)value; return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1},\"z\":{2}}}", v.x, v.y, v.z); }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (!CanConvert(valueType))
                throw new InvalidOperationException("Cannot convert to type " + valueType.Name);
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            if (valueType == typeof(UnityEngine.Color)) { UnityEngine.Color c; return UnityEngine.ColorUtility.TryParseHtmlString("#" + value.Trim('"'), out c) ? c : UnityEngine.Color.white; }
            if (valueType == typeof(UnityEngine.Vector3)) { var n = System.Text.RegularExpressions.Regex.Matches(value, @"-?[0-9.]+(?:[eE][-+]?[0-9]+)?"); float C(int i) => n.Count > i ? float.Parse(n[i].Value, CultureInfo.InvariantCulture) : 0f; return new UnityEngine.Vector3(C(0), C(1), C(2)); }
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        public static bool CanConvert(Type type)
        {
            if (type == null) return false;
            if (type.IsEnum || type == typeof(string) || type == typeof(bool)) return true;
            if (type == typeof(UnityEngine.Color)) return true;
            if (type == typeof(UnityEngine.Vector3)) return true;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
                case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
                    return true;
            }
            return false;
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
