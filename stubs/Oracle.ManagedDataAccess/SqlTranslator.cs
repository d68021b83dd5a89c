// Stand-in for ODP.NET over SQLite (see OracleConnection.cs). This file turns the Oracle SQL of this
// project into SQLite SQL with a handful of token rewrites; the Oracle functions themselves are SQLite
// user functions (OracleFunctions.cs). Bind placeholders `:name` stay as they are (SQLite knows them).
//
// Rewrites, in order:
//  1. `name@dblink` -> `name` (a database link means the same table in the same database); '' -> NULL (in
//     Oracle the empty string is NULL); `sysdate` -> `sysdate()`; `FOR UPDATE [WAIT n]` is dropped (SQLite
//     locks the whole file while a transaction writes).
//  2. Old-style outer joins: in a query block whose FROM is a comma list and whose WHERE holds `alias.col(+)`,
//     each table whose columns carry `(+)` becomes `LEFT JOIN t alias ON <the top-level AND conditions
//     that carry (+) on it>`, placed after the inner tables in FROM order; the other conditions stay in
//     WHERE. Approximation: where the block cannot be rewritten that way (FROM already has ANSI joins, (+)
//     of two tables in one condition, ...) the `(+)` marks are only removed, which makes those joins inner.
//  3. Oracle's scope for an ON clause: an unqualified identifier in an ON clause that is a column of
//     exactly one table visible at that point (the tables to its left and the one being joined, found with
//     PRAGMA table_info) is qualified with that table's alias. Approximation: derived tables (subqueries
//     in FROM) are not looked into.
//  4. `a || b || c` -> `ora_concat(a, b, c)`, so that NULL operands count as '' as in Oracle. An operand is
//     a literal, a bind, a (qualified) name, a function call or a parenthesized expression.
//  5. The items of the statement's closing ORDER BY get Oracle's default: NULLS LAST ascending, NULLS
//     FIRST descending.
// Not handled (Oracle-only constructs absent from this project's SQL): sequences (.nextval), ROWNUM,
// CONNECT BY, MINUS, FROM dual, date arithmetic (date +/- number), PL/SQL blocks, MERGE,
// Oracle-only DDL (BYTE/CHAR lengths, storage clauses). Result column names are given by SQLite and
// upper-cased by ResultLoader (OracleCommand.cs): an unaliased expression keeps its blanks, which Oracle drops.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Oracle.ManagedDataAccess.Client
{
    internal enum TokKind { Space, Word, QuotedId, String, Bind, OuterJoin, Op, LParen, RParen, Comma, Dot, At }

    internal sealed class Tok
    {
        public TokKind Kind;
        public string Text;
        public int Depth;
        public Tok(TokKind kind, string text) { Kind = kind; Text = text; }
        public bool Is(string word) => Kind == TokKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed class TranslatedSql
    {
        public string Sql;
        /// <summary>Distinct bind names (without ':', as written) in order of first appearance.</summary>
        public List<string> BindNames;
        /// <summary>Quoted identifiers of the final text (unquoted): result names that keep their case.</summary>
        public ISet<string> QuotedNames;
    }

    internal static class SqlTranslator
    {
        /// <summary>Words that are never a column, an alias or a function name.</summary>
        static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "DISTINCT", "FROM", "WHERE", "GROUP", "ORDER", "BY", "HAVING", "UNION", "AS", "ON", "JOIN", "INNER", "LEFT", "RIGHT",
            "FULL", "OUTER", "CROSS", "AND", "OR", "NOT", "IN", "IS", "NULL", "LIKE", "BETWEEN", "EXISTS", "CASE", "WHEN", "THEN", "ELSE",
            "END", "VALUES", "SET"
        };

        static readonly HashSet<string> JoinWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS" };

        static bool IsJoinWord(Tok k) => k.Kind == TokKind.Word && JoinWords.Contains(k.Text);

        public static TranslatedSql Translate(string sql, Func<string, ISet<string>> columnsOf)
        {
            var t = Tokenize(sql);
            string s = AddNullsOrdering(RewriteConcat(QualifyOnClauses(RewriteOuterJoins(SimpleRewrites(t)), columnsOf)));
            return new TranslatedSql
            {
                Sql = s,
                BindNames = t.Where(x => x.Kind == TokKind.Bind).Select(x => x.Text.Substring(1)).Distinct().ToList(),
                QuotedNames = new HashSet<string>(Tokenize(s).Where(x => x.Kind == TokKind.QuotedId).Select(x => Unquote(x.Text)))
            };
        }

        // ---------------------------------------------------------------- tokens

        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>Tokens of the text (numbers are words); Depth is the parenthesis depth (a parenthesis has the depth outside it).</summary>
        static List<Tok> Tokenize(string sql)
        {
            var list = new List<Tok>();
            for (int i = 0, n = sql.Length; i < n;)
            {
                char c = sql[i];
                int start = i;
                TokKind kind;
                if (char.IsWhiteSpace(c))
                {
                    while (i < n && char.IsWhiteSpace(sql[i])) i++;
                    kind = TokKind.Space;
                }
                else if (c == '\'' || c == '"')
                {
                    do { i = sql.IndexOf(c, i + 1); i = i < 0 ? n : i + 1; } while (i < n && sql[i] == c);   // '' inside is a quote
                    kind = c == '\'' ? TokKind.String : TokKind.QuotedId;
                }
                else if (IsWordChar(c) || (c == ':' && i + 1 < n && IsWordChar(sql[i + 1])))
                {
                    for (i++; i < n && IsWordChar(sql[i]);) i++;
                    kind = c == ':' ? TokKind.Bind : TokKind.Word;
                }
                else if (string.CompareOrdinal(sql, i, "(+)", 0, 3) == 0)
                {
                    i += 3;
                    kind = TokKind.OuterJoin;
                }
                else
                {
                    i += c == '|' && i + 1 < n && sql[i + 1] == '|' ? 2 : 1;
                    kind = c == '(' ? TokKind.LParen : c == ')' ? TokKind.RParen : c == ',' ? TokKind.Comma : c == '.' ? TokKind.Dot : c == '@' ? TokKind.At : TokKind.Op;
                }
                list.Add(new Tok(kind, sql.Substring(start, i - start)));
            }
            int depth = 0;
            foreach (var t in list)
            {
                if (t.Kind == TokKind.RParen) depth--;
                t.Depth = depth;
                if (t.Kind == TokKind.LParen) depth++;
            }
            return list;
        }

        static string Render(List<Tok> t, int from, int to) => string.Concat(t.Skip(from).Take(to - from).Select(x => x.Text));

        static int NextSig(List<Tok> t, int i)
        {
            while (i < t.Count && t[i].Kind == TokKind.Space) i++;
            return i;
        }

        static int PrevSig(List<Tok> t, int i)
        {
            while (i >= 0 && t[i].Kind == TokKind.Space) i--;
            return i;
        }

        static bool IsWordAt(List<Tok> t, int i, string word) => i >= 0 && i < t.Count && t[i].Is(word);

        static bool IsName(Tok k) => k.Kind == TokKind.Word || k.Kind == TokKind.QuotedId;

        static int MatchForward(List<Tok> t, int open)
        {
            int i = open + 1;
            while (i < t.Count && !(t[i].Kind == TokKind.RParen && t[i].Depth == t[open].Depth)) i++;
            return Math.Min(i, t.Count - 1);
        }

        static int MatchBackward(List<Tok> t, int close)
        {
            int i = close - 1;
            while (i > 0 && !(t[i].Kind == TokKind.LParen && t[i].Depth == t[close].Depth)) i--;
            return Math.Max(i, 0);
        }

        static string Unquote(string text) =>
            text.Length >= 2 && text[0] == '"' ? text.Substring(1, text.Length - 2).Replace("\"\"", "\"") : text;

        // ---------------------------------------------------------------- step 1

        static string SimpleRewrites(List<Tok> t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                int nx = NextSig(t, i + 1);
                if (t[i].Kind == TokKind.At && nx == i + 1 && nx < t.Count && t[nx].Kind == TokKind.Word) i++;
                else if (t[i].Kind == TokKind.String && t[i].Text == "''") sb.Append("NULL");
                else if (t[i].Is("SYSDATE") && !(nx < t.Count && t[nx].Kind == TokKind.LParen)) sb.Append("sysdate()");
                else if (t[i].Is("FOR") && nx < t.Count && t[nx].Is("UPDATE"))
                {
                    // FOR UPDATE [WAIT n] is dropped: SQLite locks the whole file while a transaction writes.
                    i = nx;
                    int lnWait = NextSig(t, i + 1);
                    if (lnWait < t.Count && t[lnWait].Is("WAIT")) i = NextSig(t, lnWait + 1);
                }
                else sb.Append(t[i].Text);
            }
            return sb.ToString();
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

        /// <summary>Does token i end a clause of the query block at depth q?</summary>
        static bool ClauseEnd(List<Tok> t, int i, int q) =>
            i >= t.Count || t[i].Depth < q ||
            (t[i].Depth == q && (t[i].Is("WHERE") || t[i].Is("GROUP") || t[i].Is("ORDER") || t[i].Is("HAVING") || t[i].Is("UNION")));

        /// <summary>Index of the FROM keyword of the query block that starts with SELECT at index sel, or -1.</summary>
        static int FindFrom(List<Tok> t, int sel)
        {
            for (int i = sel + 1; i < t.Count && t[i].Depth >= t[sel].Depth; i++)
                if (t[i].Depth == t[sel].Depth && t[i].Is("FROM")) return i;
            return -1;
        }

        /// <summary>Parses the FROM list after the FROM keyword; end is the first token after the clause. Null if not understood.</summary>
        static List<FromItem> ParseFrom(List<Tok> t, int fromIdx, out int end)
        {
            int q = t[fromIdx].Depth, i = NextSig(t, fromIdx + 1);
            var items = new List<FromItem>();
            bool byComma = true;
            end = i;
            while (!ClauseEnd(t, i, q))
            {
                var item = new FromItem { Start = i, ByComma = byComma };
                if (t[i].Kind == TokKind.LParen) i = NextSig(t, MatchForward(t, i) + 1);
                else if (IsName(t[i]))
                {
                    item.Table = item.Alias = Unquote(t[i].Text);
                    item.AliasText = t[i].Text;
                    i = NextSig(t, i + 1);
                }
                else return null;

                if (IsWordAt(t, i, "AS")) i = NextSig(t, i + 1);
                if (i < t.Count && t[i].Depth == q && IsName(t[i]) && !Keywords.Contains(t[i].Text))
                {
                    item.Alias = Unquote(t[i].Text);
                    item.AliasText = t[i].Text;
                    i = NextSig(t, i + 1);
                }
                item.End = PrevSig(t, i - 1) + 1;
                if (IsWordAt(t, i, "ON") && t[i].Depth == q)
                {
                    item.OnStart = i + 1;
                    for (i++; !ClauseEnd(t, i, q) && !(t[i].Depth == q && (t[i].Kind == TokKind.Comma || IsJoinWord(t[i]))); i++) { }
                    item.OnEnd = i;
                }
                items.Add(item);

                if (ClauseEnd(t, i, q)) break;
                byComma = t[i].Kind == TokKind.Comma;
                if (!byComma && !IsJoinWord(t[i])) return null;
                while (!byComma && i < t.Count && !t[i].Is("JOIN")) i = NextSig(t, i + 1);   // LEFT OUTER JOIN ...
                i = NextSig(t, i + 1);
            }
            end = i;
            return items;
        }

        // ---------------------------------------------------------------- step 2: (+) outer joins

        static string RewriteOuterJoins(string sql)
        {
            for (var t = Tokenize(sql); ; t = Tokenize(sql))
            {
                int k = t.FindIndex(x => x.Kind == TokKind.OuterJoin);
                if (k < 0) return sql;
                int sel = k;   // the SELECT of the query block holding the mark: no lower depth in between
                for (int d = t[k].Depth; sel >= 0 && !(t[sel].Is("SELECT") && t[sel].Depth <= d); sel--) d = Math.Min(d, t[sel].Depth);
                sql = (sel < 0 ? null : RewriteBlock(t, sel)) ?? string.Concat(t.Where(x => x.Kind != TokKind.OuterJoin).Select(x => x.Text));
            }
        }

        static string RewriteBlock(List<Tok> t, int sel)
        {
            int from = FindFrom(t, sel);
            if (from < 0) return null;
            var items = ParseFrom(t, from, out int where);
            if (items == null || items.Any(it => !it.ByComma) || !IsWordAt(t, where, "WHERE")) return null;
            int end = where + 1, d = t[NextSig(t, where + 1)].Depth;
            while (!ClauseEnd(t, end, t[sel].Depth)) end++;

            var joins = new Dictionary<FromItem, List<string>>();
            var rest = new List<string>();
            for (int start = where + 1, i = start; i <= end; i++)
            {
                if (i < end && !(t[i].Depth == d && t[i].Is("AND"))) continue;
                FromItem outer = null;   // the table whose columns carry the (+) of the condition [start, i)
                var cond = new StringBuilder();
                for (int j = start; j < i; j++)
                {
                    if (t[j].Kind != TokKind.OuterJoin) { cond.Append(t[j].Text); continue; }
                    int dot = PrevSig(t, PrevSig(t, j - 1) - 1);
                    string alias = dot > start && t[dot].Kind == TokKind.Dot ? Unquote(t[PrevSig(t, dot - 1)].Text) : null;
                    var owner = items.FirstOrDefault(it => string.Equals(it.Alias, alias, StringComparison.OrdinalIgnoreCase));
                    if (owner == null || (outer != null && outer != owner)) return null;
                    outer = owner;
                }
                if (outer == null) rest.Add(cond.ToString().Trim());
                else if (joins.TryGetValue(outer, out var list)) list.Add(cond.ToString().Trim());
                else joins[outer] = new List<string> { cond.ToString().Trim() };
                start = i + 1;
            }
            if (joins.Count == items.Count) return null;

            var sb = new StringBuilder(" ").Append(string.Join(", ", items.Where(it => !joins.ContainsKey(it)).Select(it => Render(t, it.Start, it.End))));
            foreach (var it in items.Where(joins.ContainsKey))
                sb.Append(" LEFT JOIN ").Append(Render(t, it.Start, it.End)).Append(" ON ").Append(string.Join(" AND ", joins[it]));
            if (rest.Count > 0) sb.Append(" WHERE ").Append(string.Join(" AND ", rest));
            return Render(t, 0, from + 1) + sb + " " + Render(t, end, t.Count);
        }

        // ---------------------------------------------------------------- step 3: ON clause scope

        static string QualifyOnClauses(string sql, Func<string, ISet<string>> columnsOf)
        {
            var t = Tokenize(sql);
            for (int s = 0; s < t.Count; s++)
            {
                int from = t[s].Is("SELECT") ? FindFrom(t, s) : -1;
                var items = from < 0 ? null : ParseFrom(t, from, out _);
                if (items == null || items.All(it => it.OnStart < 0)) continue;
                var columns = items.ToDictionary(it => it, it => it.Table == null ? null : columnsOf(it.Table));
                for (int k = 0; k < items.Count; k++)
                    for (int i = items[k].OnStart; i >= 0 && i < items[k].OnEnd; i++)
                    {
                        if (t[i].Kind == TokKind.LParen && IsWordAt(t, NextSig(t, i + 1), "SELECT")) { i = MatchForward(t, i); continue; }
                        if (t[i].Kind != TokKind.Word || Keywords.Contains(t[i].Text)) continue;
                        int pv = PrevSig(t, i - 1), nx = NextSig(t, i + 1);
                        if ((pv >= 0 && t[pv].Kind == TokKind.Dot) || (nx < t.Count && (t[nx].Kind == TokKind.Dot || t[nx].Kind == TokKind.LParen))) continue;
                        var owners = items.Take(k + 1).Where(it => columns[it]?.Contains(t[i].Text) == true).ToList();
                        if (owners.Count == 1) t[i].Text = owners[0].AliasText + "." + t[i].Text;
                    }
            }
            return Render(t, 0, t.Count);
        }

        // ---------------------------------------------------------------- step 4: ||

        static string RewriteConcat(string sql)
        {
            for (var t = Tokenize(sql); ; t = Tokenize(sql))
            {
                int k = t.FindIndex(x => x.Kind == TokKind.Op && x.Text == "||");
                if (k < 0) return sql;
                int first = OperandStart(t, PrevSig(t, k - 1)), last;
                var operands = new List<string> { Render(t, first, PrevSig(t, k - 1) + 1) };
                do
                {
                    int s = NextSig(t, k + 1);
                    last = OperandEnd(t, s);
                    operands.Add(Render(t, s, last + 1));
                    k = NextSig(t, last + 1);
                } while (k < t.Count && t[k].Kind == TokKind.Op && t[k].Text == "||");
                sql = Render(t, 0, first) + "ora_concat(" + string.Join(", ", operands) + ")" + Render(t, last + 1, t.Count);
            }
        }

        /// <summary>Start of the operand that ends at token e.</summary>
        static int OperandStart(List<Tok> t, int e)
        {
            if (t[e].Kind == TokKind.RParen)
            {
                int open = MatchBackward(t, e), name = PrevSig(t, open - 1);
                if (name < 0 || t[name].Kind != TokKind.Word || Keywords.Contains(t[name].Text)) return open;
                e = name;
            }
            while (IsName(t[e]) && e >= 2 && t[e - 1].Kind == TokKind.Dot && IsName(t[e - 2])) e -= 2;
            return e;
        }

        /// <summary>End of the operand that starts at token s.</summary>
        static int OperandEnd(List<Tok> t, int s)
        {
            if (t[s].Kind == TokKind.LParen) return MatchForward(t, s);
            while (IsName(t[s]) && s + 2 < t.Count && t[s + 1].Kind == TokKind.Dot && IsName(t[s + 2])) s += 2;
            int nx = NextSig(t, s + 1);
            return t[s].Kind == TokKind.Word && nx < t.Count && t[nx].Kind == TokKind.LParen ? MatchForward(t, nx) : s;
        }

        // ---------------------------------------------------------------- step 5: NULLS LAST

        static string AddNullsOrdering(string sql)
        {
            var t = Tokenize(sql);
            int order = t.FindLastIndex(x => x.Depth == 0 && x.Is("ORDER"));
            if (order < 0) return sql;
            var ends = new HashSet<int>();
            for (int i = NextSig(t, order + 1) + 1; i <= t.Count; i++)
                if (i == t.Count || (t[i].Depth == 0 && t[i].Kind == TokKind.Comma)) ends.Add(PrevSig(t, i - 1));
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                sb.Append(t[i].Text);
                if (ends.Contains(i)) sb.Append(t[i].Is("DESC") ? " NULLS FIRST" : " NULLS LAST");
            }
            return sb.ToString();
        }
    }
}
