/*
 * Parses JSON text into JavaScriptSerializer's dictionaries, lists and primitive values, and reads
 * fields from them by key. The getters return a default when a key is missing or holds the wrong
 * shape, while Coz throws when the top level is not an object.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Web.Script.Serialization;

// JavaScriptSerializer üzerine küçük yardımcılar; harici kütüphane gerekmez.
namespace NormeTo
{
    internal static class Json
    {
        public static Dictionary<string, object> Coz(string metin)
        {
            object o = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024,
                RecursionLimit = 16 }.DeserializeObject(metin);
            var d = o as Dictionary<string, object>;
            if (d == null) throw new FormatException("JSON nesnesi bekleniyordu");
            return d;
        }

        public static string Yaz(object o)
        {
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Serialize(o);
        }

        public static object Al(Dictionary<string, object> d, string k)
        {
            object v; return (d != null && d.TryGetValue(k, out v)) ? v : null;
        }
        public static string Metin(Dictionary<string, object> d, string k, string vars = null)
        {
            object v = Al(d, k);
            // Any value is turned into text with invariant culture, so a number 1.5 reads back as
            // "1.5".
            return v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : vars;
        }
        public static long Sayi(Dictionary<string, object> d, string k, long vars = 0)
        {
            object v = Al(d, k);
            if (v == null) return vars;
            // Numeric values are converted directly; strings are parsed as integers, so "42" gives
            // 42 but "4.2" falls back to vars.
            if (v is int || v is long || v is decimal || v is double)
                return Convert.ToInt64(v, CultureInfo.InvariantCulture);
            long r;
            return long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : vars;
        }
        public static bool Mantik(Dictionary<string, object> d, string k)
        {
            // Only a real boolean true counts; the string "true" gives false.
            object v = Al(d, k); return v is bool && (bool)v;
        }
        public static Dictionary<string, object> Nesne(Dictionary<string, object> d, string k)
        {
            return Al(d, k) as Dictionary<string, object>;
        }
        public static IEnumerable<Dictionary<string, object>> Dizi(
            Dictionary<string, object> d, string k)
        {
            IEnumerable it = Al(d, k) as IEnumerable;
            // Strings are enumerable as characters and so are excluded; the iterator is lazy and
            // yields only dictionary elements.
            if (it == null || it is string) yield break;
            foreach (object o in it)
            {
                var nesne = o as Dictionary<string, object>;
                if (nesne != null) yield return nesne;
            }
        }
    }
}
