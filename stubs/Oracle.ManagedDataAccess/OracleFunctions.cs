// Stand-in for the Oracle client and server (ODP.NET) over SQLite, for running this project's SQL where
// no Oracle server exists. This file holds the Oracle functions, registered as SQLite user functions on
// every open: nvl, nvl2, decode, to_char, to_date, to_number, trunc, lpad, rpad, instr (3 and 4 args),
// substr and replace (Oracle semantics override SQLite's), sysdate, getdate, and ora_concat (for ||).
//
// Dates are text in one fixed form, 'yyyy-MM-dd HH:mm:ss' (DateTime binds, sysdate, trunc and to_date
// all give it), so that comparison and ordering of dates work as text. A function reading a date also
// accepts 'yyyy-MM-dd', 'yyyy-MM-ddTHH:mm:ss' and fractional seconds.
// Approximations: '' is NULL (an empty result of these functions is NULL, and '' arguments count as
// NULL); to_char of a number without a format and || write numbers as Oracle does (0.5 -> '.5');
// to_char(date) without a format uses Oracle's default DD-MON-RR; to_date of a value that is already a
// date returns that date (Oracle would go through NLS_DATE_FORMAT); month and day names are English;
// number format models support only 9 0 . , and FM.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Oracle.ManagedDataAccess.Client
{
    internal static class OracleFunctions
    {
        internal const string DateForm = "yyyy-MM-dd HH:mm:ss";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static readonly string[] DateForms =
        {
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm"
        };

        static readonly string[] MonthNames =
            { "JANUARY", "FEBRUARY", "MARCH", "APRIL", "MAY", "JUNE", "JULY", "AUGUST", "SEPTEMBER", "OCTOBER", "NOVEMBER", "DECEMBER" };

        static readonly string[] DayNames = { "SUNDAY", "MONDAY", "TUESDAY", "WEDNESDAY", "THURSDAY", "FRIDAY", "SATURDAY" };

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction("nvl", (object a, object b) => IsNull(a) ? Norm(b) : a, true);
            c.CreateFunction("nvl2", (object a, object b, object d) => IsNull(a) ? Norm(d) : Norm(b), true);
            c.CreateFunction("decode", (object[] args) => Decode(args), true);
            c.CreateFunction("ora_concat", (object[] args) => Concat(args), true);
            c.CreateFunction("to_char", (object a) => ToChar(a), true);
            c.CreateFunction("to_char", (object a, object f) => ToChar(a, f), true);
            c.CreateFunction("to_date", (object a) => ToDate(a, null), true);
            c.CreateFunction("to_date", (object a, object f) => ToDate(a, f), true);
            c.CreateFunction("to_number", (object a) => ToNumber(a), true);
            c.CreateFunction("trunc", (object a) => Trunc(a, null), true);
            c.CreateFunction("trunc", (object a, object f) => Trunc(a, f), true);
            c.CreateFunction("lpad", (object s, object n) => Pad(s, n, " ", true), true);
            c.CreateFunction("lpad", (object s, object n, object p) => Pad(s, n, p, true), true);
            c.CreateFunction("rpad", (object s, object n) => Pad(s, n, " ", false), true);
            c.CreateFunction("rpad", (object s, object n, object p) => Pad(s, n, p, false), true);
            c.CreateFunction("instr", (object s, object sub, object pos) => Instr(s, sub, pos, 1L), true);
            c.CreateFunction("instr", (object s, object sub, object pos, object occ) => Instr(s, sub, pos, occ), true);
            c.CreateFunction("substr", (object s, object pos) => Substr(s, pos, null), true);
            c.CreateFunction("substr", (object s, object pos, object len) => Substr(s, pos, len ?? (object)DBNull.Value), true);
            c.CreateFunction("replace", (object s, object from) => Replace(s, from, null), true);
            c.CreateFunction("replace", (object s, object from, object to) => Replace(s, from, to), true);
            c.CreateFunction("sysdate", () => DateTime.Now.ToString(DateForm, Inv), false);
            c.CreateFunction("getdate", () => DateTime.Now.ToString(DateForm, Inv), false);
        }

        // ------------------------------------------------------------ helpers

        internal static bool IsNull(object v) => v == null || v is DBNull || (v is string s && s.Length == 0);

        static object Norm(object v) => IsNull(v) ? null : v;

        static object TextResult(string s) => string.IsNullOrEmpty(s) ? null : s;

        static Exception Ora(string message) => new InvalidOperationException(message);

        /// <summary>Text of a value as Oracle would convert it (numbers without trailing zeros, 0.5 as '.5').</summary>
        internal static string Text(object v)
        {
            switch (v)
            {
                case null: return null;
                case DBNull _: return null;
                case string s: return s;
                case long l: return l.ToString(Inv);
                case int i: return i.ToString(Inv);
                case short sh: return sh.ToString(Inv);
                case float f: return NumberText(f);
                case double d: return NumberText(d);
                case decimal m: return DecimalText(m);
                case byte[] b: return Convert.ToHexString(b);
                default: return Convert.ToString(v, Inv);
            }
        }

        internal static string NumberText(double d)
        {
            if (Math.Abs(d) < 7.9e27 && !double.IsNaN(d))
            {
                try { return DecimalText((decimal)d); } catch (OverflowException) { }
            }
            return d.ToString("R", Inv);
        }

        internal static string DecimalText(decimal m)
        {
            string s = m.ToString("0.############################", Inv);
            if (s.StartsWith("0.", StringComparison.Ordinal)) s = s.Substring(1);
            else if (s.StartsWith("-0.", StringComparison.Ordinal)) s = "-" + s.Substring(2);
            return s;
        }

        static bool TryNumber(object v, out double d)
        {
            switch (v)
            {
                case long l: d = l; return true;
                case double x: d = x; return true;
                case int i: d = i; return true;
                case decimal m: d = (double)m; return true;
                case string s: return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out d);
                default: d = 0; return false;
            }
        }

        static double Number(object v)
        {
            if (!TryNumber(v, out double d)) throw Ora("ORA-01722: invalid number");
            return d;
        }

        static object NumberResult(double d)
        {
            if (Math.Abs(d) < 9e18 && Math.Floor(d) == d) return (long)d;
            return d;
        }

        /// <summary>Reads a stand-in date value (text in one of the ISO forms).</summary>
        internal static bool TryDate(object v, out DateTime d)
        {
            d = default;
            return v is string s && DateTime.TryParseExact(s.Trim(), DateForms, Inv, DateTimeStyles.AllowWhiteSpaces, out d);
        }

        internal static bool IsCanonicalDate(string s) =>
            s.Length == 19 && DateTime.TryParseExact(s, DateForm, Inv, DateTimeStyles.None, out _);

        static string DateText(DateTime d) => d.ToString(DateForm, Inv);

        // ------------------------------------------------------------ functions

        static object Decode(object[] a)
        {
            if (a.Length < 3) throw Ora("ORA-00938: not enough arguments for function");
            object expr = a[0];
            int i = 1;
            for (; i + 1 < a.Length; i += 2)
                if (DecodeMatch(expr, a[i])) return Norm(a[i + 1]);
            return i < a.Length ? Norm(a[i]) : null;
        }

        static bool DecodeMatch(object x, object y)
        {
            bool nx = IsNull(x), ny = IsNull(y);
            if (nx || ny) return nx && ny;
            bool numX = x is long || x is double, numY = y is long || y is double;
            if ((numX || numY) && TryNumber(x, out double dx) && TryNumber(y, out double dy)) return dx == dy;
            return string.Equals(Text(x), Text(y), StringComparison.Ordinal);
        }

        static object Concat(object[] a)
        {
            var sb = new StringBuilder();
            foreach (var v in a) sb.Append(Text(v) ?? "");
            return TextResult(sb.ToString());
        }

        static object ToChar(object v)
        {
            if (IsNull(v)) return null;
            if (v is string s)
            {
                if (IsCanonicalDate(s)) return FormatDate(DateTime.ParseExact(s, DateForm, Inv), "DD-MON-RR");
                return s;
            }
            return Text(v);
        }

        static object ToChar(object v, object fmt)
        {
            if (IsNull(v)) return null;
            string f = Text(fmt);
            if (string.IsNullOrEmpty(f)) return ToChar(v);
            if (TryDate(v, out DateTime d)) return TextResult(FormatDate(d, f));
            if (TryNumber(v, out double n)) return TextResult(FormatNumber(n, f));
            throw Ora("ORA-01722: invalid number");
        }

        static object ToDate(object v, object fmt)
        {
            if (IsNull(v)) return null;
            string s = Text(v).Trim();
            if (IsCanonicalDate(s)) return s;
            string f = Text(fmt);
            if (f != null && TryParseDate(s, f, out DateTime d)) return DateText(d);
            if (TryDate(s, out d)) return DateText(d);
            if (f == null && TryParseDate(s, "DD-MON-RR", out d)) return DateText(d);
            throw Ora("ORA-01861: literal does not match format string");
        }

        static object ToNumber(object v)
        {
            if (IsNull(v)) return null;
            if (v is long || v is double) return v;
            return NumberResult(Number(v));
        }

        static object Trunc(object v, object fmt)
        {
            if (IsNull(v)) return null;
            if (v is string s && TryDate(s, out DateTime d))
            {
                string f = (Text(fmt) ?? "DD").Trim().ToUpperInvariant();
                switch (f)
                {
                    case "YYYY": case "YYY": case "YY": case "Y": case "YEAR": case "SYYYY": case "RRRR": case "RR":
                        return DateText(new DateTime(d.Year, 1, 1));
                    case "MM": case "MON": case "MONTH": case "RM":
                        return DateText(new DateTime(d.Year, d.Month, 1));
                    case "HH": case "HH12": case "HH24":
                        return DateText(new DateTime(d.Year, d.Month, d.Day, d.Hour, 0, 0));
                    case "MI":
                        return DateText(new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0));
                    default:
                        return DateText(d.Date);
                }
            }
            double n = Number(v);
            int digits = IsNull(fmt) ? 0 : (int)Number(fmt);
            double scale = Math.Pow(10, digits);
            return NumberResult(Math.Truncate(n * scale) / scale);
        }

        static object Pad(object sv, object nv, object pv, bool left)
        {
            if (IsNull(sv) || IsNull(nv) || IsNull(pv)) return null;
            string s = Text(sv), p = Text(pv);
            int n = (int)Math.Truncate(Number(nv));
            if (n < 1) return null;
            if (s.Length >= n) return TextResult(s.Substring(0, n));
            var sb = new StringBuilder();
            while (sb.Length < n - s.Length) sb.Append(p);
            string fill = sb.ToString().Substring(0, n - s.Length);
            return left ? fill + s : s + fill;
        }

        static object Instr(object sv, object subv, object posv, object occv)
        {
            if (IsNull(sv) || IsNull(subv) || IsNull(posv) || IsNull(occv)) return null;
            string s = Text(sv), sub = Text(subv);
            long pos = (long)Math.Truncate(Number(posv)), occ = (long)Math.Truncate(Number(occv));
            if (pos == 0) return 0L;
            if (occ < 1) throw Ora("ORA-01428: argument '" + occ + "' is out of range");
            long count = 0;
            if (pos > 0)
            {
                for (int i = (int)Math.Min(pos - 1, int.MaxValue - 1); i + sub.Length <= s.Length; i++)
                    if (string.CompareOrdinal(s, i, sub, 0, sub.Length) == 0 && ++count == occ) return (long)i + 1;
            }
            else
            {
                for (long i = s.Length + pos; i >= 0; i--)
                    if (i + sub.Length <= s.Length && string.CompareOrdinal(s, (int)i, sub, 0, sub.Length) == 0 && ++count == occ) return i + 1;
            }
            return 0L;
        }

        static object Substr(object sv, object posv, object lenv)
        {
            if (IsNull(sv) || IsNull(posv) || lenv is DBNull) return null;
            string s = Text(sv);
            long pos = (long)Math.Truncate(Number(posv));
            long start = pos > 0 ? pos - 1 : pos == 0 ? 0 : s.Length + pos;
            if (start < 0 || start >= s.Length) return null;
            long len = s.Length - start;
            if (lenv != null)
            {
                double l = Number(lenv);
                if (l < 1) return null;
                len = Math.Min(len, (long)Math.Truncate(l));
            }
            return TextResult(s.Substring((int)start, (int)len));
        }

        static object Replace(object sv, object fromv, object tov)
        {
            if (IsNull(sv)) return null;
            string s = Text(sv);
            if (IsNull(fromv)) return s;
            return TextResult(s.Replace(Text(fromv), Text(tov) ?? "", StringComparison.Ordinal));
        }

        // ------------------------------------------------------------ date format models

        static readonly string[] FormatTokens =
        {
            "YYYY", "RRRR", "YYY", "YY", "RR", "Y", "MONTH", "MON", "MM", "MI", "DDD", "DAY", "DD", "DY", "D", "HH24", "HH12", "HH",
            "SSSSS", "SS", "A.M.", "P.M.", "AM", "PM", "FF9", "FF8", "FF7", "FF6", "FF5", "FF4", "FF3", "FF2", "FF1", "FF", "FM", "Q"
        };

        /// <summary>Splits a format model into (token, as written) pairs; literal text has token null.</summary>
        static List<(string Tok, string Raw)> SplitFormat(string fmt)
        {
            var list = new List<(string, string)>();
            int i = 0;
            while (i < fmt.Length)
            {
                if (fmt[i] == '"')
                {
                    int e = fmt.IndexOf('"', i + 1);
                    if (e < 0) e = fmt.Length;
                    list.Add((null, fmt.Substring(i + 1, Math.Max(0, e - i - 1))));
                    i = e + 1;
                    continue;
                }
                string hit = null;
                foreach (var tk in FormatTokens)
                    if (string.Compare(fmt, i, tk, 0, tk.Length, StringComparison.OrdinalIgnoreCase) == 0 && i + tk.Length <= fmt.Length) { hit = tk; break; }
                if (hit != null) { list.Add((hit, fmt.Substring(i, hit.Length))); i += hit.Length; }
                else { list.Add((null, fmt[i].ToString())); i++; }
            }
            return list;
        }

        static string Cased(string upper, string raw)
        {
            if (raw.Length > 0 && char.IsLower(raw[0])) return upper.ToLowerInvariant();
            if (raw.Length > 1 && char.IsLetter(raw[1]) && char.IsLower(raw[1]))
                return upper.Substring(0, 1) + upper.Substring(1).ToLowerInvariant();
            return upper;
        }

        internal static string FormatDate(DateTime d, string fmt)
        {
            var sb = new StringBuilder();
            bool fm = false;
            string Num(int v, int width) => fm ? v.ToString(Inv) : v.ToString(Inv).PadLeft(width, '0');
            foreach (var (tok, raw) in SplitFormat(fmt))
            {
                int h12 = d.Hour % 12 == 0 ? 12 : d.Hour % 12;
                switch (tok)
                {
                    case null: sb.Append(raw); break;
                    case "FM": fm = !fm; break;
                    case "YYYY": case "RRRR": sb.Append(d.Year.ToString("0000", Inv)); break;
                    case "YYY": sb.Append((d.Year % 1000).ToString("000", Inv)); break;
                    case "YY": case "RR": sb.Append((d.Year % 100).ToString("00", Inv)); break;
                    case "Y": sb.Append((d.Year % 10).ToString(Inv)); break;
                    case "MM": sb.Append(Num(d.Month, 2)); break;
                    case "MON": sb.Append(Cased(MonthNames[d.Month - 1].Substring(0, 3), raw)); break;
                    case "MONTH": sb.Append(Cased(fm ? MonthNames[d.Month - 1] : MonthNames[d.Month - 1].PadRight(9), raw)); break;
                    case "DD": sb.Append(Num(d.Day, 2)); break;
                    case "DDD": sb.Append(Num(d.DayOfYear, 3)); break;
                    case "D": sb.Append(((int)d.DayOfWeek + 1).ToString(Inv)); break;
                    case "DY": sb.Append(Cased(DayNames[(int)d.DayOfWeek].Substring(0, 3), raw)); break;
                    case "DAY": sb.Append(Cased(fm ? DayNames[(int)d.DayOfWeek] : DayNames[(int)d.DayOfWeek].PadRight(9), raw)); break;
                    case "HH": case "HH12": sb.Append(Num(h12, 2)); break;
                    case "HH24": sb.Append(Num(d.Hour, 2)); break;
                    case "MI": sb.Append(Num(d.Minute, 2)); break;
                    case "SS": sb.Append(Num(d.Second, 2)); break;
                    case "SSSSS": sb.Append(Num((int)d.TimeOfDay.TotalSeconds, 5)); break;
                    case "AM": case "PM": sb.Append(Cased(d.Hour < 12 ? "AM" : "PM", raw)); break;
                    case "A.M.": case "P.M.": sb.Append(Cased(d.Hour < 12 ? "A.M." : "P.M.", raw)); break;
                    case "Q": sb.Append(((d.Month - 1) / 3 + 1).ToString(Inv)); break;
                    default:
                        if (tok.StartsWith("FF", StringComparison.Ordinal))
                        {
                            int n = tok.Length == 3 ? tok[2] - '0' : 6;
                            sb.Append((d.Ticks % TimeSpan.TicksPerSecond).ToString("0000000", Inv).PadRight(9, '0').Substring(0, n));
                        }
                        break;
                }
            }
            return sb.ToString();
        }

        internal static bool TryParseDate(string s, string fmt, out DateTime result)
        {
            result = default;
            DateTime now = DateTime.Now;
            int year = now.Year, month = now.Month, day = 1, hour = 0, minute = 0, second = 0, h12 = -1, dayOfYear = -1;
            bool? pm = null;
            int pos = 0;

            int ReadInt(int maxDigits, out int digits)
            {
                while (pos < s.Length && s[pos] == ' ') pos++;
                int v = 0; digits = 0;
                while (pos < s.Length && digits < maxDigits && char.IsDigit(s[pos])) { v = v * 10 + (s[pos] - '0'); pos++; digits++; }
                return v;
            }
            string ReadWord()
            {
                while (pos < s.Length && s[pos] == ' ') pos++;
                int st = pos;
                while (pos < s.Length && (char.IsLetter(s[pos]) || s[pos] == '.')) pos++;
                return s.Substring(st, pos - st).ToUpperInvariant();
            }
            int MonthOf(string w)
            {
                for (int m = 0; m < 12; m++)
                    if (w.Length >= 3 && (MonthNames[m] == w || MonthNames[m].Substring(0, 3) == w)) return m + 1;
                return -1;
            }

            foreach (var (tok, raw) in SplitFormat(fmt))
            {
                int n;
                switch (tok)
                {
                    case null:
                        if (raw.Length == 1 && !char.IsLetterOrDigit(raw[0]))
                        {
                            while (pos < s.Length && !char.IsLetterOrDigit(s[pos])) pos++;
                        }
                        else if (string.Compare(s, pos, raw, 0, raw.Length, StringComparison.OrdinalIgnoreCase) == 0) pos += raw.Length;
                        else return false;
                        break;
                    case "FM": break;
                    case "YYYY": case "RRRR": case "YY": case "RR": case "YYY": case "Y":
                    {
                        int v = ReadInt(4, out n);
                        if (n == 0) return false;
                        if (n > 2 || tok == "YYY" || tok == "Y") year = n >= 3 || tok == "YYYY" ? v : now.Year / 10 * 10 + v;
                        else if (tok == "YY") year = now.Year / 100 * 100 + v;
                        else if (tok == "YYYY") year = v;
                        else year = (now.Year % 100 < 50) == (v < 50) ? now.Year / 100 * 100 + v : now.Year / 100 * 100 + (v < 50 ? 100 : -100) + v;
                        break;
                    }
                    case "MM":
                        month = ReadInt(2, out n);
                        if (n == 0) { month = MonthOf(ReadWord()); if (month < 0) return false; }
                        break;
                    case "MON": case "MONTH":
                        month = MonthOf(ReadWord());
                        if (month < 0) return false;
                        break;
                    case "DD": day = ReadInt(2, out n); if (n == 0) return false; break;
                    case "DDD": dayOfYear = ReadInt(3, out n); if (n == 0) return false; break;
                    case "D": ReadInt(1, out n); break;
                    case "DY": case "DAY": ReadWord(); break;
                    case "HH": case "HH12": h12 = ReadInt(2, out n); if (n == 0) return false; break;
                    case "HH24": hour = ReadInt(2, out n); if (n == 0) return false; break;
                    case "MI": minute = ReadInt(2, out n); if (n == 0) return false; break;
                    case "SS": second = ReadInt(2, out n); if (n == 0) return false; break;
                    case "SSSSS": { int v = ReadInt(5, out n); hour = v / 3600; minute = v / 60 % 60; second = v % 60; break; }
                    case "AM": case "PM": case "A.M.": case "P.M.":
                    {
                        string w = ReadWord().Replace(".", "");
                        if (w == "AM") pm = false; else if (w == "PM") pm = true; else return false;
                        break;
                    }
                    default:
                        if (tok.StartsWith("FF", StringComparison.Ordinal)) ReadInt(9, out n);
                        break;
                }
            }
            while (pos < s.Length && s[pos] == ' ') pos++;
            if (pos < s.Length) return false;
            if (h12 >= 0)
            {
                if (h12 < 1 || h12 > 12) return false;
                hour = h12 % 12 + (pm == true ? 12 : 0);
            }
            try
            {
                if (dayOfYear > 0)
                {
                    if (dayOfYear > (DateTime.IsLeapYear(year) ? 366 : 365)) return false;
                    result = new DateTime(year, 1, 1, hour, minute, second).AddDays(dayOfYear - 1);
                }
                else result = new DateTime(year, month, day, hour, minute, second);
                return true;
            }
            catch (ArgumentOutOfRangeException) { return false; }
        }

        // ------------------------------------------------------------ number format models (9 0 . , FM)

        static string FormatNumber(double n, string fmt)
        {
            bool fm = fmt.StartsWith("FM", StringComparison.OrdinalIgnoreCase);
            string f = fm ? fmt.Substring(2) : fmt;
            foreach (char ch in f)
                if ("90.,".IndexOf(ch) < 0) throw Ora("ORA-01481: invalid number format model");
            int dot = f.IndexOf('.');
            string intPart = dot < 0 ? f : f.Substring(0, dot);
            int decimals = dot < 0 ? 0 : f.Length - dot - 1;
            double r = Math.Round(Math.Abs(n), decimals, MidpointRounding.AwayFromZero);
            string digits = r.ToString("F" + decimals, Inv);
            string whole = dot < 0 ? digits : digits.Substring(0, digits.IndexOf('.'));
            string frac = decimals > 0 ? digits.Substring(digits.IndexOf('.') + 1) : "";
            int slots = 0, zeroFrom = intPart.Length;
            for (int i = 0; i < intPart.Length; i++)
                if (intPart[i] == '9' || intPart[i] == '0') { slots++; if (intPart[i] == '0' && zeroFrom == intPart.Length) zeroFrom = i; }
            if (whole == "0" && zeroFrom == intPart.Length) whole = "";
            if (whole.Length > slots) return new string('#', f.Length + 1);
            // fill the integer positions from the right
            var sb = new StringBuilder();
            int w = whole.Length - 1;
            for (int i = intPart.Length - 1; i >= 0; i--)
            {
                char c = intPart[i];
                if (c == ',') { if (w >= 0 || i > zeroFrom) sb.Insert(0, ','); else sb.Insert(0, ' '); continue; }
                if (w >= 0) sb.Insert(0, whole[w--]);
                else if (i >= zeroFrom) sb.Insert(0, '0');
                else sb.Insert(0, ' ');
            }
            string body = sb.ToString() + (dot >= 0 ? "." + frac : "");
            string sign = n < 0 && r != 0 ? "-" : " ";
            string res = body.TrimStart(' ');
            res = sign + res;
            if (!fm) res = res.PadLeft(f.Length + 1);
            else res = res.Trim();
            return res;
        }
    }
}
