// Stand-in for ODP.NET over SQLite (see OracleConnection.cs). This file holds the Oracle functions this
// project's SQL calls, registered as SQLite user functions on every open: nvl, decode, to_char (1 and 2
// args), to_date (1 and 2 args), trunc (of a date), lpad, rpad, instr (4 args), substr and replace
// (3 args; Oracle semantics override SQLite's), sysdate, getdate, and ora_concat (for ||).
//
// Dates are text in one fixed form, 'yyyy-MM-dd HH:mm:ss' (DateTime binds, sysdate, trunc and to_date
// all give it), so that comparison and ordering of dates work as text; a value in any other form is not a
// date to these functions.
// Approximations: '' is NULL (an empty result of these functions is NULL, and '' arguments count as
// NULL); to_char of a number and || write numbers as Oracle does (0.5 -> '.5'); to_char with a format
// takes dates only; to_char(date) without a format uses Oracle's default DD-MON-RR; to_date of a value
// that is already a date returns that date (Oracle would go through NLS_DATE_FORMAT); date formats know
// the elements YYYY RR MON MM DD HH24 HH MI SS AM, month names are English; decode compares values as
// text; instr searches forward from a position of 1 or more.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    internal static class OracleFunctions
    {
        const string DateForm = "yyyy-MM-dd HH:mm:ss";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>Oracle date format elements and their .NET formats; where one element begins another, the longer comes first.</summary>
        static readonly (string Ora, string Net)[] DateElements =
        {
            ("YYYY", "yyyy"), ("RR", "yy"), ("MON", "MMM"), ("MM", "MM"), ("MI", "mm"), ("DD", "dd"), ("HH24", "HH"), ("HH", "hh"),
            ("SS", "ss"), ("AM", "tt")
        };

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction("nvl", (object a, object b) => IsNull(a) ? Norm(b) : a, true);
            c.CreateFunction("decode", (object[] args) => Decode(args), true);
            c.CreateFunction("ora_concat", (object[] args) => TextResult(string.Concat(args.Select(Text))), true);
            c.CreateFunction("to_char", (object a) => ToChar(a, null), true);
            c.CreateFunction("to_char", (object a, object f) => ToChar(a, f), true);
            c.CreateFunction("to_date", (object a) => ToDate(a, null), true);
            c.CreateFunction("to_date", (object a, object f) => ToDate(a, f), true);
            c.CreateFunction("trunc", (object a) => IsNull(a) ? null : Text(Date(a).Date), true);
            c.CreateFunction("lpad", (object s, object n, object p) => Pad(s, n, p, true), true);
            c.CreateFunction("rpad", (object s, object n, object p) => Pad(s, n, p, false), true);
            c.CreateFunction("instr", (object s, object sub, object pos, object occ) => Instr(s, sub, pos, occ), true);
            c.CreateFunction("substr", (object s, object pos, object len) => Substr(s, pos, len), true);
            c.CreateFunction("replace", (object s, object from, object to) =>
                IsNull(s) ? null : IsNull(from) ? Text(s) : TextResult(Text(s).Replace(Text(from), Text(to) ?? "", StringComparison.Ordinal)), true);
            c.CreateFunction("sysdate", () => Text(DateTime.Now), false);
            c.CreateFunction("getdate", () => Text(DateTime.Now), false);
        }

        // ------------------------------------------------------------ helpers

        static bool IsNull(object v) => v == null || v is DBNull || (v is string s && s.Length == 0);

        static object Norm(object v) => IsNull(v) ? null : v;

        static object TextResult(string s) => string.IsNullOrEmpty(s) ? null : s;

        static Exception Ora(string message) => new InvalidOperationException(message);

        /// <summary>Text of a value as Oracle would convert it (numbers without trailing zeros, 0.5 as '.5'; dates in the stand-in's form).</summary>
        internal static string Text(object v)
        {
            switch (v)
            {
                case null:
                case DBNull _:
                    return null;
                case string s:
                    return s;
                case DateTime d:
                    return d.ToString(DateForm, Inv);
                case double d when Math.Abs(d) >= 7.9e27 || double.IsNaN(d):
                    return d.ToString("R", Inv);
                case double d:
                    return Text((decimal)d);
                case decimal m:
                    string t = m.ToString("0.############################", Inv);
                    return t.StartsWith("0.", StringComparison.Ordinal) ? t.Substring(1) : t.StartsWith("-0.", StringComparison.Ordinal) ? "-" + t.Substring(2) : t;
                default:
                    return Convert.ToString(v, Inv);
            }
        }

        /// <summary>Reads a stand-in date value (text in the form 'yyyy-MM-dd HH:mm:ss').</summary>
        internal static bool TryDate(object v, out DateTime d)
        {
            d = default;
            return v is string s && s.Length == DateForm.Length && DateTime.TryParseExact(s, DateForm, Inv, DateTimeStyles.None, out d);
        }

        static DateTime Date(object v) => TryDate(v, out DateTime d) ? d : throw Ora("ORA-01722: invalid number");

        static int Int(object v) => (int)Convert.ToDouble(v, Inv);

        // ------------------------------------------------------------ functions

        static object Decode(object[] a)
        {
            int i = 1;
            for (; i + 1 < a.Length; i += 2)
                if (IsNull(a[0]) ? IsNull(a[i]) : !IsNull(a[i]) && Text(a[0]) == Text(a[i])) return Norm(a[i + 1]);
            return i < a.Length ? Norm(a[i]) : null;
        }

        static object ToChar(object v, object fmt)
        {
            if (IsNull(v)) return null;
            if (IsNull(fmt)) return TryDate(v, out DateTime d) ? FormatDate(d, "DD-MON-RR") : Text(v);
            return TextResult(FormatDate(Date(v), Text(fmt)));
        }

        static object ToDate(object v, object fmt)
        {
            if (IsNull(v)) return null;
            string s = Text(v).Trim();
            if (TryDate(s, out _)) return s;
            string net = IsNull(fmt) ? null : string.Concat(Elements(Text(fmt)).Select(e => e.Net ?? "\\" + e.Raw));
            if (net != null && DateTime.TryParseExact(s, net, Inv, DateTimeStyles.AllowWhiteSpaces, out DateTime d)) return Text(d);
            throw Ora("ORA-01861: literal does not match format string");
        }

        static object Pad(object sv, object nv, object pv, bool left)
        {
            if (IsNull(sv) || IsNull(nv) || IsNull(pv)) return null;
            string s = Text(sv), p = Text(pv);
            int n = Int(nv);
            if (n < 1) return null;
            if (s.Length >= n) return s.Substring(0, n);
            string fill = string.Concat(Enumerable.Repeat(p, n)).Substring(0, n - s.Length);
            return left ? fill + s : s + fill;
        }

        static object Instr(object sv, object subv, object posv, object occv)
        {
            if (IsNull(sv) || IsNull(subv) || IsNull(posv) || IsNull(occv)) return null;
            string s = Text(sv), sub = Text(subv);
            int at = Int(posv) - 1, found = -1;
            for (int k = Int(occv); k > 0; k--, at = found + 1)
                if (at < 0 || at > s.Length || (found = s.IndexOf(sub, at, StringComparison.Ordinal)) < 0) return 0L;
            return found + 1L;
        }

        static object Substr(object sv, object posv, object lenv)
        {
            if (IsNull(sv) || IsNull(posv) || IsNull(lenv)) return null;
            string s = Text(sv);
            int pos = Int(posv), start = pos > 0 ? pos - 1 : pos == 0 ? 0 : s.Length + pos, len = Int(lenv);
            if (start < 0 || start >= s.Length || len < 1) return null;
            return s.Substring(start, Math.Min(len, s.Length - start));
        }

        // ------------------------------------------------------------ date formats

        /// <summary>The pieces of an Oracle date format: each element with its .NET format, each other character with Net null.</summary>
        static IEnumerable<(string Net, string Raw)> Elements(string fmt)
        {
            for (int i = 0; i < fmt.Length;)
            {
                var e = DateElements.FirstOrDefault(x => string.Compare(fmt, i, x.Ora, 0, x.Ora.Length, StringComparison.OrdinalIgnoreCase) == 0);
                string raw = fmt.Substring(i, e.Ora?.Length ?? 1);
                i += raw.Length;
                yield return (e.Net, raw);
            }
        }

        /// <summary>A date in an Oracle format; a word (MON, AM) takes the case of the element as written (MON, Mon, mon).</summary>
        static string FormatDate(DateTime d, string fmt) => string.Concat(Elements(fmt).Select(e =>
        {
            if (e.Net == null) return e.Raw;
            string s = d.ToString(e.Net, Inv);
            if (char.IsLower(e.Raw[0])) return s.ToLowerInvariant();
            return e.Raw.Length > 1 && char.IsLower(e.Raw[1]) ? s.Substring(0, 1).ToUpperInvariant() + s.Substring(1).ToLowerInvariant() : s.ToUpperInvariant();
        }));
    }
}
