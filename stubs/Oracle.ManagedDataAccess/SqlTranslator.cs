// Stand-in for the Oracle client and server (ODP.NET) over SQLite, for running this project's SQL where
// no Oracle server exists. This file turns Oracle SQL text into SQLite SQL with a handful of token
// rewrites; the Oracle functions themselves are SQLite user functions (OracleFunctions.cs).
//
// Rewrites, in order:
//  1. `name@dblink` -> `name` (a database link means the same table in the same database).
//  2. `FOR UPDATE [OF ...] [WAIT n | NOWAIT | SKIP LOCKED]` is dropped (SQLite locks the whole file).
//  3. Result column names as Oracle gives them: every item of the outermost select list gets a quoted
//     alias; unquoted aliases and plain column names are upper-cased, an unaliased expression is named by
//     its text upper-cased without blanks (as Oracle does). Quoted aliases keep their case.
//  4. '' -> NULL (in Oracle the empty string is NULL); `sysdate` -> `sysdate()` (in a DDL DEFAULT:
//     SQLite's local datetime('now')); `MINUS` -> `EXCEPT`; `^=` -> `<>`; `FROM dual` is dropped;
//     `(20 BYTE)`/`(20 CHAR)` in DDL sizes -> `(20)`.
//  5. Old-style outer joins: in a query block whose FROM is a comma list and whose WHERE holds `(+)`,
//     each table whose columns carry `(+)` becomes `LEFT JOIN t alias ON <the top-level AND conditions
//     that carry (+) on it>`, placed after the inner tables (outer tables ordered so that one referenced
//     in another's ON comes first); the other conditions stay in WHERE.
//     Approximation: where the block cannot be rewritten that way (FROM already has ANSI joins, (+) in
//     an OR, ...) the `(+)` marks are only removed, which makes those joins inner joins.
//  6. Oracle's scope for an ON clause: an unqualified identifier in an ON clause that is a column of
//     exactly one table visible at that point (the tables to its left and the one being joined, found with
//     PRAGMA table_info) is qualified with that table's alias. Approximation: derived tables (subqueries
//     in FROM) are not looked into.
//  7. `a || b || c` -> `ora_concat(a, b, c)`, so that NULL operands count as '' as in Oracle.
//  8. ORDER BY items without NULLS FIRST/LAST get Oracle's default: NULLS LAST ascending, NULLS FIRST
//     descending.
//  9. Bind placeholders `:name` -> `@pN`, N being the name's rank of first appearance in the original
//     text (that rank is what binding by position uses).
// Not handled (Oracle-only constructs absent from this project's visible SQL): sequences (.nextval),
// ROWNUM, CONNECT BY, date arithmetic (date +/- number), PL/SQL blocks, MERGE, Oracle DDL storage clauses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Oracle.ManagedDataAccess.Client
{
    internal enum TokKind { Space, Comment, Word, QuotedId, String, Number, Bind, OuterJoin, Op, LParen, RParen, Comma, Semicolon, Dot, At }

    internal sealed class Tok
    {
        public TokKind Kind;
        public string Text;
        public int Depth;
        public Tok(TokKind kind, string text) { Kind = kind; Text = text; }
        public bool Is(string word) => Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public override string ToString() => Text;
    }

    internal sealed class TranslatedSql
    {
        public string Sql;
        /// <summary>Distinct bind names (upper case, without ':') in order of first appearance; @pN is BindNames[N].</summary>
        public List<string> BindNames;
        /// <summary>Quoted identifiers of the final text (unquoted): result names that keep their case.</summary>
        public ISet<string> QuotedNames;
    }

    internal static class SqlTranslator
    {
        /// <summary>Columns of a table (case-insensitive), or null when the table is unknown.</summary>
        internal delegate ISet<string> ColumnLookup(string table);

        public static TranslatedSql Translate(string sql, ColumnLookup columnsOf)
        {
            var original = Tokenize(sql);
            var bindNames = new List<string>();
            foreach (var t in original)
                if (t.Kind == TokKind.Bind)
                {
                    string name = BindName(t.Text);
                    if (!bindNames.Contains(name)) bindNames.Add(name);
                }

            string s = StripLinksAndLocks(original);
            s = NameSelectItems(Tokenize(s));
            s = SimpleRewrites(Tokenize(s));
            s = RewriteOuterJoins(s, columnsOf);
            s = QualifyOnClauses(s, columnsOf);
            s = RewriteConcat(s);
            s = AddNullsOrdering(s);

            var final = Tokenize(s);
            foreach (var t in final)
                if (t.Kind == TokKind.Bind)
                {
                    string name = BindName(t.Text);
                    int ix = bindNames.IndexOf(name);
                    if (ix < 0) { bindNames.Add(name); ix = bindNames.Count - 1; }
                    t.Text = "@p" + ix.ToString(CultureInfo.InvariantCulture);
                }
            var quoted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var t in final)
                if (t.Kind == TokKind.QuotedId) quoted.Add(Unquote(t.Text));
            return new TranslatedSql { Sql = Render(final, 0, final.Count), BindNames = bindNames, QuotedNames = quoted };
        }

        internal static string BindName(string placeholder)
        {
            string n = placeholder.StartsWith(":", StringComparison.Ordinal) ? placeholder.Substring(1) : placeholder;
            return n.Trim('"').ToUpperInvariant();
        }

        // ---------------------------------------------------------------- tokenizer

        public static List<Tok> Tokenize(string sql)
        {
            var list = new List<Tok>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < n && char.IsWhiteSpace(sql[i])) i++;
                    list.Add(new Tok(TokKind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    list.Add(new Tok(TokKind.Comment, sql.Substring(start, i - start)));
                }
                else if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int e = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = e < 0 ? n : e + 2;
                    list.Add(new Tok(TokKind.Comment, sql.Substring(start, i - start)));
                }
                else if (c == '\'' || c == '"')
                {
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == c) { if (i + 1 < n && sql[i + 1] == c) { i += 2; continue; } i++; break; }
                        i++;
                    }
                    list.Add(new Tok(c == '\'' ? TokKind.String : TokKind.QuotedId, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '#')) i++;
                    list.Add(new Tok(TokKind.Word, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n &&
                        (char.IsDigit(sql[i + 1]) || ((sql[i + 1] == '+' || sql[i + 1] == '-') && i + 2 < n && char.IsDigit(sql[i + 2]))))
                    {
                        i += 2;
                        while (i < n && char.IsDigit(sql[i])) i++;
                    }
                    list.Add(new Tok(TokKind.Number, sql.Substring(start, i - start)));
                }
                else if (c == ':' && i + 1 < n && (char.IsLetterOrDigit(sql[i + 1]) || sql[i + 1] == '_' || sql[i + 1] == '"'))
                {
                    i++;
                    if (sql[i] == '"') { int e = sql.IndexOf('"', i + 1); i = e < 0 ? n : e + 1; }
                    else while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$' || sql[i] == '#')) i++;
                    list.Add(new Tok(TokKind.Bind, sql.Substring(start, i - start)));
                }
                else if (c == '(')
                {
                    int j = i + 1;
                    while (j < n && char.IsWhiteSpace(sql[j])) j++;
                    if (j < n && sql[j] == '+')
                    {
                        int k = j + 1;
                        while (k < n && char.IsWhiteSpace(sql[k])) k++;
                        if (k < n && sql[k] == ')') { i = k + 1; list.Add(new Tok(TokKind.OuterJoin, "(+)")); continue; }
                    }
                    i++;
                    list.Add(new Tok(TokKind.LParen, "("));
                }
                else if (c == ')') { i++; list.Add(new Tok(TokKind.RParen, ")")); }
                else if (c == ',') { i++; list.Add(new Tok(TokKind.Comma, ",")); }
                else if (c == ';') { i++; list.Add(new Tok(TokKind.Semicolon, ";")); }
                else if (c == '.') { i++; list.Add(new Tok(TokKind.Dot, ".")); }
                else if (c == '@') { i++; list.Add(new Tok(TokKind.At, "@")); }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : null;
                    if (two == "||" || two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "^=")
                    {
                        i += 2;
                        list.Add(new Tok(TokKind.Op, two));
                    }
                    else { i++; list.Add(new Tok(TokKind.Op, c.ToString())); }
                }
            }
            int depth = 0;
            foreach (var t in list)
            {
                if (t.Kind == TokKind.LParen) { t.Depth = depth; depth++; }
                else if (t.Kind == TokKind.RParen) { depth = Math.Max(0, depth - 1); t.Depth = depth; }
                else t.Depth = depth;
            }
            return list;
        }

        static string Render(List<Tok> t, int from, int to)
        {
            var sb = new StringBuilder();
            for (int i = Math.Max(0, from); i < to && i < t.Count; i++) sb.Append(t[i].Text);
            return sb.ToString();
        }

        static bool Insignificant(Tok t) => t.Kind == TokKind.Space || t.Kind == TokKind.Comment;

        static int NextSig(List<Tok> t, int i)
        {
            while (i < t.Count && Insignificant(t[i])) i++;
            return i;
        }

        static int PrevSig(List<Tok> t, int i)
        {
            while (i >= 0 && Insignificant(t[i])) i--;
            return i;
        }

        static bool IsWordAt(List<Tok> t, int i, string word) => i >= 0 && i < t.Count && t[i].Is(word);

        static int MatchForward(List<Tok> t, int open)
        {
            int d = t[open].Depth;
            for (int i = open + 1; i < t.Count; i++)
                if (t[i].Kind == TokKind.RParen && t[i].Depth == d) return i;
            return t.Count - 1;
        }

        static int MatchBackward(List<Tok> t, int close)
        {
            int d = t[close].Depth;
            for (int i = close - 1; i >= 0; i--)
                if (t[i].Kind == TokKind.LParen && t[i].Depth == d) return i;
            return 0;
        }

        static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        static string Unquote(string text) =>
            text.Length >= 2 && text[0] == '"' ? text.Substring(1, text.Length - 2).Replace("\"\"", "\"") : text;

        // ---------------------------------------------------------------- step 1, 2

        static string StripLinksAndLocks(List<Tok> t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind == TokKind.At && i + 1 < t.Count && t[i + 1].Kind == TokKind.Word)
                {
                    i++;
                    while (i + 2 < t.Count && t[i + 1].Kind == TokKind.Dot && t[i + 2].Kind == TokKind.Word) i += 2;
                    continue;
                }
                if (t[i].Is("FOR") && IsWordAt(t, NextSig(t, i + 1), "UPDATE"))
                {
                    while (i < t.Count && t[i].Kind != TokKind.Semicolon) i++;
                    if (i < t.Count) sb.Append(t[i].Text);
                    continue;
                }
                sb.Append(t[i].Text);
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- step 3: result column names

        static readonly HashSet<string> NotAnAlias = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "END", "NULL", "TRUE", "FALSE", "ASC", "DESC", "AND", "OR", "NOT", "IS", "IN", "LIKE", "BETWEEN", "ESCAPE",
            "THEN", "ELSE", "WHEN", "CASE", "DISTINCT", "ALL", "UNIQUE", "SELECT"
        };

        static string NameSelectItems(List<Tok> t)
        {
            int first = NextSig(t, 0);
            if (first >= t.Count || !(t[first].Is("SELECT") || t[first].Is("WITH"))) return Render(t, 0, t.Count);
            int sel = -1;
            for (int i = first; i < t.Count; i++)
                if (t[i].Depth == 0 && t[i].Is("SELECT")) { sel = i; break; }
            if (sel < 0) return Render(t, 0, t.Count);

            int p = NextSig(t, sel + 1);
            if (IsWordAt(t, p, "UNIQUE")) t[p].Text = "DISTINCT";
            if (IsWordAt(t, p, "DISTINCT") || IsWordAt(t, p, "ALL")) p = NextSig(t, p + 1);

            var inserts = new Dictionary<int, string>();   // append after token index
            int itemStart = p;
            for (int i = p; ; i++)
            {
                bool end = i >= t.Count || (t[i].Depth == 0 && (t[i].Is("FROM") || t[i].Is("UNION") || t[i].Is("INTERSECT") ||
                           t[i].Is("MINUS") || t[i].Is("EXCEPT") || t[i].Is("INTO") || t[i].Kind == TokKind.Semicolon));
                if (end || (t[i].Depth == 0 && t[i].Kind == TokKind.Comma))
                {
                    NameItem(t, itemStart, i, inserts);
                    itemStart = i + 1;
                    if (end) break;
                }
            }
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                sb.Append(t[i].Text);
                if (inserts.TryGetValue(i, out var add)) sb.Append(add);
            }
            return sb.ToString();
        }

        static void NameItem(List<Tok> t, int from, int to, Dictionary<int, string> inserts)
        {
            var sig = new List<int>();
            for (int i = from; i < to; i++) if (!Insignificant(t[i])) sig.Add(i);
            int n = sig.Count;
            if (n == 0) return;
            Tok last = t[sig[n - 1]];
            if (n == 1 && last.Kind == TokKind.Op && last.Text == "*") return;
            if (n >= 3 && last.Kind == TokKind.Op && last.Text == "*" && t[sig[n - 2]].Kind == TokKind.Dot) return;

            if (n >= 2)
            {
                Tok prev = t[sig[n - 2]];
                if (last.Kind == TokKind.QuotedId && prev.Kind != TokKind.Dot) return;               // "Alias"
                if (last.Kind == TokKind.Word && !NotAnAlias.Contains(last.Text) && prev.Kind != TokKind.Dot &&
                    (prev.Is("AS") || prev.Kind == TokKind.RParen || prev.Kind == TokKind.Word || prev.Kind == TokKind.QuotedId ||
                     prev.Kind == TokKind.String || prev.Kind == TokKind.Number || prev.Kind == TokKind.Bind))
                {
                    if (prev.Kind == TokKind.Word && !prev.Is("AS") && NotAnAlias.Contains(prev.Text) && !prev.Is("NULL") && !prev.Is("END"))
                        return;
                    last.Text = Quote(last.Text.ToUpperInvariant());                                    // alias -> "ALIAS"
                    return;
                }
            }
            string name;
            bool simple = (n == 1 && (last.Kind == TokKind.Word || last.Kind == TokKind.QuotedId) && !NotAnAlias.Contains(last.Text)) ||
                          (n == 3 && t[sig[1]].Kind == TokKind.Dot && (last.Kind == TokKind.Word || last.Kind == TokKind.QuotedId));
            if (simple)
                name = last.Kind == TokKind.QuotedId ? Unquote(last.Text) : last.Text.ToUpperInvariant();
            else
            {
                var sb = new StringBuilder();
                foreach (int i in sig) sb.Append(t[i].Text);
                name = sb.ToString().ToUpperInvariant();
            }
            inserts[sig[n - 1]] = " AS " + Quote(name);
        }

        // ---------------------------------------------------------------- step 4

        static string SimpleRewrites(List<Tok> t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                Tok k = t[i];
                if (k.Kind == TokKind.String && k.Text == "''") { sb.Append("NULL"); continue; }
                if (k.Kind == TokKind.Op && k.Text == "^=") { sb.Append("<>"); continue; }
                if (k.Kind == TokKind.Word)
                {
                    int nx = NextSig(t, i + 1);
                    if (k.Is("SYSDATE") && !(nx < t.Count && t[nx].Kind == TokKind.LParen) && PrevKind(t, i) != TokKind.Dot)
                    {
                        int pv = PrevSig(t, i - 1);
                        sb.Append(pv >= 0 && t[pv].Is("DEFAULT") ? "(datetime('now','localtime'))" : "sysdate()");   // DDL default
                        continue;
                    }
                    if (k.Is("MINUS")) { sb.Append("EXCEPT"); continue; }
                    if (k.Is("FROM") && IsWordAt(t, nx, "DUAL") && PrevKind(t, nx) != TokKind.Dot)
                    {
                        int after = NextSig(t, nx + 1);
                        if (after >= t.Count || t[after].Kind == TokKind.Semicolon || t[after].Kind == TokKind.RParen ||
                            t[after].Is("WHERE") || t[after].Is("UNION") || t[after].Is("INTERSECT") || t[after].Is("MINUS") ||
                            t[after].Is("EXCEPT") || t[after].Is("ORDER") || t[after].Is("GROUP") || t[after].Is("CONNECT"))
                        { i = nx; continue; }
                    }
                    if ((k.Is("BYTE") || k.Is("CHAR")) && nx < t.Count && t[nx].Kind == TokKind.RParen)
                    {
                        int pv = PrevSig(t, i - 1);
                        if (pv >= 0 && t[pv].Kind == TokKind.Number) { i = nx - 1; continue; }
                    }
                }
                sb.Append(k.Text);
            }
            return sb.ToString();
        }

        static TokKind PrevKind(List<Tok> t, int i)
        {
            int p = PrevSig(t, i - 1);
            return p < 0 ? TokKind.Space : t[p].Kind;
        }

        // ---------------------------------------------------------------- FROM clause parsing

        internal sealed class FromItem
        {
            public int Start, End;          // tokens [Start, End): the table (or subquery) and its alias
            public string Table;            // null for a derived table
            public string Alias;            // the name that qualifies its columns (alias, else table name)
            public string AliasText;        // as written (quotes kept)
            public bool ByComma;            // joined to the left by a comma (or the first item)
            public int OnStart = -1, OnEnd = -1;
        }

        static readonly HashSet<string> JoinWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "NATURAL" };

        static readonly HashSet<string> AfterTableWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ON", "USING", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "NATURAL", "WHERE", "GROUP", "ORDER",
            "HAVING", "UNION", "INTERSECT", "MINUS", "EXCEPT", "CONNECT", "START", "FOR", "WINDOW", "SET", "RETURNING", "FETCH",
            "LIMIT", "OFFSET", "PARTITION", "SAMPLE", "AS"
        };

        /// <summary>Does token i end a clause of the query block at depth q?</summary>
        static bool ClauseEnd(List<Tok> t, int i, int q)
        {
            if (i >= t.Count) return true;
            Tok k = t[i];
            if (k.Depth < q) return true;
            if (k.Depth > q) return false;
            if (k.Kind == TokKind.Semicolon) return true;
            if (k.Kind != TokKind.Word) return false;
            if (k.Is("WHERE") || k.Is("HAVING") || k.Is("UNION") || k.Is("INTERSECT") || k.Is("MINUS") || k.Is("EXCEPT") ||
                k.Is("WINDOW") || k.Is("LIMIT")) return true;
            int nx = NextSig(t, i + 1);
            if ((k.Is("GROUP") || k.Is("ORDER") || k.Is("CONNECT")) && IsWordAt(t, nx, "BY")) return true;
            if (k.Is("START") && IsWordAt(t, nx, "WITH")) return true;
            if (k.Is("FOR") && IsWordAt(t, nx, "UPDATE")) return true;
            if (k.Is("FETCH") && (IsWordAt(t, nx, "FIRST") || IsWordAt(t, nx, "NEXT"))) return true;
            return false;
        }

        /// <summary>Index of the FROM keyword of the query block that starts with SELECT at index sel, or -1.</summary>
        static int FindFrom(List<Tok> t, int sel)
        {
            int q = t[sel].Depth;
            for (int i = sel + 1; i < t.Count; i++)
            {
                if (t[i].Depth < q) return -1;
                if (t[i].Depth > q) continue;
                if (t[i].Kind == TokKind.Semicolon) return -1;
                if (t[i].Is("FROM")) return i;
                if (t[i].Is("UNION") || t[i].Is("INTERSECT") || t[i].Is("MINUS") || t[i].Is("EXCEPT") || t[i].Is("SELECT")) return -1;
            }
            return -1;
        }

        /// <summary>Parses the FROM list after the FROM keyword; end is the first token after the clause. Null if not understood.</summary>
        static List<FromItem> ParseFrom(List<Tok> t, int fromIdx, out int end)
        {
            int q = t[fromIdx].Depth;
            var items = new List<FromItem>();
            int i = NextSig(t, fromIdx + 1);
            bool byComma = true;
            end = i;
            while (!ClauseEnd(t, i, q))
            {
                var item = new FromItem { Start = i, ByComma = byComma };
                if (t[i].Kind == TokKind.LParen)
                {
                    i = NextSig(t, MatchForward(t, i) + 1);
                }
                else if (t[i].Kind == TokKind.Word || t[i].Kind == TokKind.QuotedId)
                {
                    string name = Unquote(t[i].Text);
                    string nameText = t[i].Text;
                    i = NextSig(t, i + 1);
                    while (i < t.Count && t[i].Kind == TokKind.Dot)
                    {
                        int nx = NextSig(t, i + 1);
                        if (nx >= t.Count || !(t[nx].Kind == TokKind.Word || t[nx].Kind == TokKind.QuotedId)) break;
                        name = Unquote(t[nx].Text);
                        nameText = t[nx].Text;
                        i = NextSig(t, nx + 1);
                    }
                    item.Table = name;
                    item.Alias = name;
                    item.AliasText = nameText;
                }
                else { end = i; return null; }

                if (IsWordAt(t, i, "AS")) i = NextSig(t, i + 1);
                if (i < t.Count && t[i].Depth == q &&
                    ((t[i].Kind == TokKind.Word && !AfterTableWords.Contains(t[i].Text)) || t[i].Kind == TokKind.QuotedId))
                {
                    item.Alias = Unquote(t[i].Text);
                    item.AliasText = t[i].Text;
                    i = NextSig(t, i + 1);
                }
                item.End = PrevSig(t, i - 1) + 1;

                if (IsWordAt(t, i, "ON") && t[i].Depth == q)
                {
                    int j = i + 1;
                    while (!ClauseEnd(t, j, q) && !(t[j].Depth == q && (t[j].Kind == TokKind.Comma ||
                           (t[j].Kind == TokKind.Word && JoinWords.Contains(t[j].Text))))) j++;
                    item.OnStart = i + 1;
                    item.OnEnd = j;
                    i = NextSig(t, j);
                }
                else if (IsWordAt(t, i, "USING") && t[i].Depth == q)
                {
                    int lp = NextSig(t, i + 1);
                    i = lp < t.Count && t[lp].Kind == TokKind.LParen ? NextSig(t, MatchForward(t, lp) + 1) : lp;
                }
                items.Add(item);

                if (ClauseEnd(t, i, q)) break;
                if (t[i].Kind == TokKind.Comma && t[i].Depth == q) { byComma = true; i = NextSig(t, i + 1); continue; }
                if (t[i].Kind == TokKind.Word && JoinWords.Contains(t[i].Text) && t[i].Depth == q)
                {
                    byComma = false;
                    while (i < t.Count && t[i].Kind == TokKind.Word && JoinWords.Contains(t[i].Text))
                    {
                        bool isJoin = t[i].Is("JOIN");
                        i = NextSig(t, i + 1);
                        if (isJoin) break;
                    }
                    continue;
                }
                end = i;
                return null;
            }
            end = i;
            return items;
        }

        // ---------------------------------------------------------------- step 5: (+) outer joins

        static string RewriteOuterJoins(string sql, ColumnLookup columnsOf)
        {
            for (int guard = 0; guard < 100; guard++)
            {
                var t = Tokenize(sql);
                int k = t.FindIndex(x => x.Kind == TokKind.OuterJoin);
                if (k < 0) return sql;

                // The enclosing query block: the nearest SELECT before k with no lower depth in between.
                int sel = -1, minDepth = t[k].Depth;
                for (int i = k - 1; i >= 0; i--)
                {
                    minDepth = Math.Min(minDepth, t[i].Depth);
                    if (t[i].Is("SELECT") && t[i].Depth <= minDepth) { sel = i; break; }
                }
                string rewritten = sel < 0 ? null : TryRewriteBlock(t, sel, columnsOf);
                sql = rewritten ?? RemoveOuterMarks(t, sel < 0 ? 0 : sel);
            }
            return sql;
        }

        /// <summary>Fallback: drops the (+) marks of the block that starts at sel (the joins become inner joins).</summary>
        static string RemoveOuterMarks(List<Tok> t, int sel)
        {
            int q = t[sel].Depth, end = sel;
            while (end < t.Count && t[end].Depth >= q && !(t[end].Depth == q && t[end].Kind == TokKind.Semicolon)) end++;
            if (sel == 0) end = t.Count;
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
                if (!(t[i].Kind == TokKind.OuterJoin && i >= sel && i < end)) sb.Append(t[i].Text);
            return sb.ToString();
        }

        static string TryRewriteBlock(List<Tok> t, int sel, ColumnLookup columnsOf)
        {
            int q = t[sel].Depth;
            int from = FindFrom(t, sel);
            if (from < 0) return null;
            var items = ParseFrom(t, from, out int fromEnd);
            if (items == null || items.Count < 2 || items.Any(it => !it.ByComma || it.OnStart >= 0)) return null;
            if (!IsWordAt(t, fromEnd, "WHERE")) return null;
            int whereStart = fromEnd + 1, whereEnd = whereStart;
            while (!ClauseEnd(t, whereEnd, q)) whereEnd++;

            var conds = SplitAnd(t, whereStart, whereEnd);
            var remaining = new List<string>();
            var onConds = new Dictionary<FromItem, List<string>>();
            var deps = new Dictionary<FromItem, HashSet<string>>();
            foreach (var (cs, ce) in conds)
            {
                // which table carries the (+) marks of this condition, and which unqualified column to qualify
                FromItem target = null;
                var qualify = new Dictionary<int, FromItem>();
                for (int i = cs; i < ce; i++)
                {
                    if (t[i].Kind != TokKind.OuterJoin) continue;
                    int col = PrevSig(t, i - 1);
                    if (col < cs || !(t[col].Kind == TokKind.Word || t[col].Kind == TokKind.QuotedId)) return null;
                    int dot = PrevSig(t, col - 1);
                    FromItem owner;
                    if (dot >= cs && t[dot].Kind == TokKind.Dot)
                    {
                        string alias = Unquote(t[PrevSig(t, dot - 1)].Text);
                        owner = items.FirstOrDefault(it => string.Equals(it.Alias, alias, StringComparison.OrdinalIgnoreCase));
                    }
                    else
                    {
                        string c = Unquote(t[col].Text);
                        var owners = items.Where(it => it.Table != null && (columnsOf?.Invoke(it.Table)?.Contains(c) ?? false)).ToList();
                        owner = owners.Count == 1 ? owners[0] : null;
                        if (owner != null) qualify[col] = owner;
                    }
                    if (owner == null || (target != null && target != owner)) return null;
                    target = owner;
                }
                var sb = new StringBuilder();
                var qualifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = cs; i < ce; i++)
                {
                    if (t[i].Kind == TokKind.OuterJoin) continue;
                    if ((t[i].Kind == TokKind.Word || t[i].Kind == TokKind.QuotedId) && NextSig(t, i + 1) < ce && t[NextSig(t, i + 1)].Kind == TokKind.Dot)
                        qualifiers.Add(Unquote(t[i].Text));
                    if (qualify.TryGetValue(i, out var q2)) sb.Append(q2.AliasText).Append('.');
                    sb.Append(t[i].Text);
                }
                foreach (var q2 in qualify.Values) qualifiers.Add(q2.Alias);
                string text = sb.ToString().Trim();
                if (target == null) { remaining.Add(text); continue; }
                if (!onConds.TryGetValue(target, out var list))
                {
                    onConds[target] = list = new List<string>();
                    deps[target] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }
                list.Add(text);
                deps[target].UnionWith(qualifiers);
            }
            var inner = items.Where(it => !onConds.ContainsKey(it)).ToList();
            if (inner.Count == 0) return null;

            // outer tables: one referenced in another's ON clause comes first
            var pending = items.Where(it => onConds.ContainsKey(it)).ToList();
            var ordered = new List<FromItem>();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(it => !pending.Any(o => o != it && deps[it].Contains(o.Alias))) ?? pending[0];
                ordered.Add(next);
                pending.Remove(next);
            }

            var fromText = new StringBuilder(" ");
            fromText.Append(string.Join(", ", inner.Select(it => Render(t, it.Start, it.End))));
            foreach (var it in ordered)
                fromText.Append(" LEFT JOIN ").Append(Render(t, it.Start, it.End)).Append(" ON ").Append(string.Join(" AND ", onConds[it]));
            if (remaining.Count > 0) fromText.Append(" WHERE ").Append(string.Join(" AND ", remaining));
            fromText.Append(' ');
            return Render(t, 0, from + 1) + fromText + Render(t, whereEnd, t.Count);
        }

        /// <summary>Splits [a, b) into its top-level AND conditions (an AND that belongs to BETWEEN does not split).</summary>
        static List<(int, int)> SplitAnd(List<Tok> t, int a, int b)
        {
            int fa = NextSig(t, a), lb = PrevSig(t, b - 1);
            // WHERE (...) wrapped whole: split inside the parentheses
            while (fa < lb && t[fa].Kind == TokKind.LParen && MatchForward(t, fa) == lb)
            {
                a = fa + 1; b = lb;
                fa = NextSig(t, a); lb = PrevSig(t, b - 1);
            }
            var result = new List<(int, int)>();
            if (fa > lb) return result;
            int d = t[fa].Depth, start = a;
            bool between = false;
            for (int i = a; i < b; i++)
            {
                if (t[i].Depth != d) continue;
                if (t[i].Is("BETWEEN")) between = true;
                else if (t[i].Is("AND"))
                {
                    if (between) { between = false; continue; }
                    result.Add((start, i));
                    start = i + 1;
                }
            }
            result.Add((start, b));
            return result;
        }

        // ---------------------------------------------------------------- step 6: ON clause scope

        static readonly HashSet<string> SqlWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AND", "OR", "NOT", "NULL", "IS", "IN", "LIKE", "BETWEEN", "EXISTS", "CASE", "WHEN", "THEN", "ELSE", "END", "ESCAPE",
            "TRUE", "FALSE", "SELECT", "FROM", "WHERE", "AS", "DISTINCT", "ALL", "ANY", "SOME", "COLLATE", "GLOB", "REGEXP",
            "MATCH", "ROWNUM", "LEVEL", "PRIOR", "ON", "CAST"
        };

        static string QualifyOnClauses(string sql, ColumnLookup columnsOf)
        {
            if (columnsOf == null) return sql;
            var t = Tokenize(sql);
            if (!t.Any(x => x.Is("ON"))) return sql;
            bool changed = false;
            for (int s = 0; s < t.Count; s++)
            {
                if (!t[s].Is("SELECT")) continue;
                int from = FindFrom(t, s);
                if (from < 0) continue;
                var items = ParseFrom(t, from, out _);
                if (items == null) continue;
                for (int k = 0; k < items.Count; k++)
                {
                    var item = items[k];
                    if (item.OnStart < 0) continue;
                    var visible = items.Take(k + 1).Where(it => it.Table != null).ToList();
                    for (int i = item.OnStart; i < item.OnEnd; i++)
                    {
                        if (t[i].Kind == TokKind.LParen && IsWordAt(t, NextSig(t, i + 1), "SELECT")) { i = MatchForward(t, i); continue; }
                        if (t[i].Kind != TokKind.Word || SqlWords.Contains(t[i].Text)) continue;
                        int pv = PrevSig(t, i - 1), nx = NextSig(t, i + 1);
                        if (pv >= 0 && t[pv].Kind == TokKind.Dot) continue;
                        if (nx < t.Count && (t[nx].Kind == TokKind.Dot || t[nx].Kind == TokKind.LParen)) continue;
                        string word = t[i].Text;
                        var owners = visible.Where(it => columnsOf(it.Table)?.Contains(word) ?? false).ToList();
                        if (owners.Count == 1)
                        {
                            t[i].Text = owners[0].AliasText + "." + word;
                            changed = true;
                        }
                    }
                }
            }
            return changed ? Render(t, 0, t.Count) : sql;
        }

        // ---------------------------------------------------------------- step 7: ||

        static readonly HashSet<string> NotAFunction = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AND", "OR", "NOT", "IN", "EXISTS", "WHEN", "THEN", "ELSE", "SELECT", "WHERE", "ON", "AS", "FROM", "VALUES", "IS",
            "LIKE", "BETWEEN", "CASE", "HAVING", "BY", "SET", "INTO", "JOIN", "USING", "RETURN", "ALL", "ANY", "SOME", "DISTINCT"
        };

        static string RewriteConcat(string sql)
        {
            for (int guard = 0; guard < 1000; guard++)
            {
                var t = Tokenize(sql);
                int k = t.FindIndex(x => x.Kind == TokKind.Op && x.Text == "||");
                if (k < 0) return sql;
                int le = PrevSig(t, k - 1);
                int ls = le < 0 ? -1 : OperandStart(t, le);
                if (ls < 0) return sql;
                var operands = new List<string> { Render(t, ls, le + 1) };
                int cur = k, re;
                while (true)
                {
                    int rs = NextSig(t, cur + 1);
                    re = rs < t.Count ? OperandEnd(t, rs) : -1;
                    if (re < 0) return sql;
                    operands.Add(Render(t, rs, re + 1));
                    int nx = NextSig(t, re + 1);
                    if (nx < t.Count && t[nx].Kind == TokKind.Op && t[nx].Text == "||") { cur = nx; continue; }
                    break;
                }
                sql = Render(t, 0, ls) + "ora_concat(" + string.Join(", ", operands) + ")" + Render(t, re + 1, t.Count);
            }
            return sql;
        }

        static int OperandStart(List<Tok> t, int e)
        {
            Tok k = t[e];
            switch (k.Kind)
            {
                case TokKind.String:
                case TokKind.Number:
                case TokKind.Bind:
                    return e;
                case TokKind.RParen:
                {
                    int o = MatchBackward(t, e);
                    int p = PrevSig(t, o - 1);
                    if (p >= 0 && t[p].Kind == TokKind.Word && !NotAFunction.Contains(t[p].Text)) return QualifiedStart(t, p);
                    return o;
                }
                case TokKind.Word:
                case TokKind.QuotedId:
                    if (k.Is("END"))
                    {
                        int depth = 0;
                        for (int i = e; i >= 0; i--)
                        {
                            if (t[i].Depth != k.Depth) continue;
                            if (t[i].Is("END")) depth++;
                            else if (t[i].Is("CASE") && --depth == 0) return i;
                        }
                        return -1;
                    }
                    return QualifiedStart(t, e);
                default:
                    return -1;
            }
        }

        static int QualifiedStart(List<Tok> t, int i)
        {
            while (true)
            {
                int d = PrevSig(t, i - 1);
                if (d < 0 || t[d].Kind != TokKind.Dot) return i;
                int w = PrevSig(t, d - 1);
                if (w < 0 || !(t[w].Kind == TokKind.Word || t[w].Kind == TokKind.QuotedId)) return i;
                i = w;
            }
        }

        static int OperandEnd(List<Tok> t, int s)
        {
            Tok k = t[s];
            switch (k.Kind)
            {
                case TokKind.String:
                case TokKind.Number:
                case TokKind.Bind:
                    return s;
                case TokKind.LParen:
                    return MatchForward(t, s);
                case TokKind.Op:
                    if (k.Text == "-" || k.Text == "+")
                    {
                        int nx = NextSig(t, s + 1);
                        return nx < t.Count && t[nx].Kind == TokKind.Number ? nx : -1;
                    }
                    return -1;
                case TokKind.Word:
                case TokKind.QuotedId:
                {
                    if (k.Is("CASE"))
                    {
                        int depth = 0;
                        for (int i = s; i < t.Count; i++)
                        {
                            if (t[i].Depth != k.Depth) continue;
                            if (t[i].Is("CASE")) depth++;
                            else if (t[i].Is("END") && --depth == 0) return i;
                        }
                        return -1;
                    }
                    int e = s;
                    while (true)
                    {
                        int nx = NextSig(t, e + 1);
                        if (nx < t.Count && t[nx].Kind == TokKind.Dot)
                        {
                            int w = NextSig(t, nx + 1);
                            if (w < t.Count && (t[w].Kind == TokKind.Word || t[w].Kind == TokKind.QuotedId)) { e = w; continue; }
                            return -1;
                        }
                        if (nx < t.Count && t[nx].Kind == TokKind.LParen && k.Kind == TokKind.Word) return MatchForward(t, nx);
                        return e;
                    }
                }
                default:
                    return -1;
            }
        }

        // ---------------------------------------------------------------- step 8: NULLS LAST

        static string AddNullsOrdering(string sql)
        {
            var t = Tokenize(sql);
            var inserts = new Dictionary<int, string>();
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("ORDER")) continue;
                int by = NextSig(t, i + 1);
                if (!IsWordAt(t, by, "BY")) continue;
                int d = t[i].Depth;
                int itemStart = by + 1;
                for (int j = by + 1; ; j++)
                {
                    bool end = j >= t.Count || t[j].Depth < d ||
                               (t[j].Depth == d && (t[j].Kind == TokKind.Semicolon || t[j].Is("LIMIT") || t[j].Is("OFFSET") ||
                                t[j].Is("FETCH") || t[j].Is("FOR") || t[j].Is("UNION") || t[j].Is("INTERSECT") || t[j].Is("EXCEPT") ||
                                t[j].Is("MINUS") || t[j].Is("ROWS") || t[j].Is("RANGE") || t[j].Is("GROUPS")));
                    if (end || (t[j].Depth == d && t[j].Kind == TokKind.Comma))
                    {
                        int last = PrevSig(t, j - 1);
                        bool hasNulls = false;
                        for (int x = itemStart; x < j; x++) if (t[x].Depth == d && t[x].Is("NULLS")) hasNulls = true;
                        if (last >= itemStart && !hasNulls)
                            inserts[last] = t[last].Is("DESC") ? " NULLS FIRST" : " NULLS LAST";
                        itemStart = j + 1;
                        if (end) break;
                    }
                }
            }
            if (inserts.Count == 0) return sql;
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                sb.Append(t[i].Text);
                if (inserts.TryGetValue(i, out var add)) sb.Append(add);
            }
            return sb.ToString();
        }
    }
}
