using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace HS2_ZALNEZOSlotCommandServer
{
    // 接口应答 JSON：{"ok":true,...} / {"ok":false,"error":...}，数值一律 invariant culture
    internal static class Json
    {
        public static string Ok(Dictionary<string, object> d)
        {
            StringBuilder sb = new StringBuilder("{\"ok\":true");
            foreach (KeyValuePair<string, object> kv in d)
            {
                // 调用方自带的 ok 键不重复写
                if (kv.Key == "ok") continue;
                sb.Append(',').Append(Esc(kv.Key)).Append(':');
                Write(sb, kv.Value);
            }
            return sb.Append('}').ToString();
        }

        public static string Err(string msg) { return "{\"ok\":false,\"error\":" + Esc(msg) + "}"; }

        /// <summary>带引号的 JSON 字符串；null 写作 null。</summary>
        public static string Esc(string s)
        {
            if (s == null) return "null";
            StringBuilder sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        static void Write(StringBuilder sb, object v)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (v == null) sb.Append("null");
            else if (v is string) sb.Append(Esc((string)v));
            else if (v is bool) sb.Append((bool)v ? "true" : "false");
            else if (v is IDictionary)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry de in (IDictionary)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    sb.Append(Esc(Convert.ToString(de.Key, inv))).Append(':');
                    Write(sb, de.Value);
                }
                sb.Append('}');
            }
            else if (v is IEnumerable)
            {
                sb.Append('[');
                bool first = true;
                foreach (object o in (IEnumerable)v)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, o);
                }
                sb.Append(']');
            }
            else if (v is float || v is double)
            {
                // JSON 无 NaN/无穷，按 0 写
                double d = Convert.ToDouble(v);
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "0" : ((IFormattable)v).ToString(null, inv));
            }
            else
            {
                TypeCode tc = Type.GetTypeCode(v.GetType());
                if (tc >= TypeCode.SByte && tc <= TypeCode.Decimal && !(v is Enum)) sb.Append(Convert.ToString(v, inv));
                else sb.Append(Esc(Convert.ToString(v, inv)));
            }
        }
    }
}
