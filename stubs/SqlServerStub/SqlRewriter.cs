// Stand-in for SQL Server used by tests and the example: splits a T-SQL batch into statements and rewrites
// the few T-SQL forms SQLite lacks (TOP, IDENTITY, (MAX), N'', 0x.., @Param case).
namespace SqlServerStub;

public record Statement(string Sql, string Verb, string Next);

public static class SqlRewriter
{
    enum Kind { Space, Comment, Word, Quoted, String, Number, Param, Punct }

    sealed class Tok(Kind kind, string text)
    {
        public Kind Kind = kind;
        public string Text = text;
        public string Suffix = "";
        public bool Significant => Kind is not (Kind.Space or Kind.Comment) && Text.Length > 0;
        public bool Is(string s) => Kind is Kind.Word or Kind.Punct && Text.Equals(s, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only these verbs start a new statement without a semicolon. SQL Server also splits before
    /// SELECT, SET, DECLARE and other verbs, but here those stay inside the previous statement.
    /// </summary>
    static readonly HashSet<string> StatementStarts = new(["CREATE", "ALTER", "DROP", "INSERT", "UPDATE", "DELETE", "BEGIN", "COMMIT", "ROLLBACK"], StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> IntegerTypes = new(["INT", "INTEGER", "BIGINT", "SMALLINT", "TINYINT"], StringComparer.OrdinalIgnoreCase);

    public static List<Statement> Split(string sql)
    {
        var result = new List<Statement>();
        var current = new List<Tok>();
        Tok? previous = null;
        int depth = 0;
        foreach (var tok in Tokenize(sql))
        {
            bool semicolon = depth == 0 && tok.Is(";");
            bool keyword = depth == 0 && tok.Kind == Kind.Word && StatementStarts.Contains(tok.Text) && previous != null;
            if (semicolon || keyword)
            {
                Add(result, current);
                current = [];
                previous = null;
                if (semicolon)
                {
                    continue;
                }
            }
            depth += tok.Is("(") ? 1 : tok.Is(")") ? -1 : 0;
            current.Add(tok);
            previous = tok.Significant ? tok : previous;
        }
        Add(result, current);
        return result;
    }

    static void Add(List<Statement> result, List<Tok> toks)
    {
        Rewrite(toks);
        var words = toks.Where(t => t.Significant).Take(2).Select(t => t.Text.ToUpperInvariant()).ToArray();
        if (words.Length > 0)
        {
            result.Add(new Statement(string.Concat(toks.Select(t => t.Text + t.Suffix)).Trim(), words[0], words.ElementAtOrDefault(1) ?? ""));
        }
    }

    static void Rewrite(List<Tok> t)
    {
        var s = t.Where(x => x.Significant).ToList();
        foreach (var tok in s)
        {
            // N'...' literals lose their N prefix, so unlike SQL Server there is no difference
            // between national and plain string literals.
            tok.Text = tok.Kind == Kind.Param ? tok.Text.ToLowerInvariant()
                : tok.Kind == Kind.String && tok.Text[0] != '\'' ? tok.Text[1..]
                : tok.Kind == Kind.Number && tok.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? $"X'{tok.Text[2..]}'" : tok.Text;
        }
        for (int i = 0; i < s.Count; i++)
        {
            Tok tok = s[i], next = s.ElementAtOrDefault(i + 1) ?? new Tok(Kind.Space, "");
            if (tok.Is("(") && next.Is("MAX") && s.ElementAtOrDefault(i + 2)?.Is(")") == true && i > 0
                && (s[i - 1].Text.EndsWith("CHAR", StringComparison.OrdinalIgnoreCase) || s[i - 1].Text.EndsWith("BINARY", StringComparison.OrdinalIgnoreCase)))
            {
                Blank(s, i, i + 2);
            }
            else if (tok.Is("IDENTITY"))
            {
                Identity(s, i);
            }
            else if (tok.Is("TOP") && i > 0 && (s[i - 1].Is("SELECT") || s[i - 1].Is("DISTINCT")))
            {
                // Only TOP n and TOP(expr) are rewritten. PERCENT and WITH TIES, which SQL Server
                // accepts after TOP, are left in the statement as written.
                Top(s, i);
            }
        }
    }

    static void Blank(List<Tok> s, int from, int to)
    {
        for (int i = from; i <= to && i < s.Count; i++)
        {
            s[i].Text = "";
        }
    }

    // Index just past the parenthesised group opening at s[open] (or open itself when it is no group).
    static int SkipGroup(List<Tok> s, int open)
    {
        if (open >= s.Count || !s[open].Is("("))
        {
            return open;
        }
        for (int i = open, depth = 0; i < s.Count; i++)
        {
            depth += s[i].Is("(") ? 1 : s[i].Is(")") ? -1 : 0;
            if (depth == 0)
            {
                return i + 1;
            }
        }
        return s.Count;
    }

    // "Id INT [NOT NULL] IDENTITY(1,1) [PRIMARY KEY]" -> "Id INTEGER [NOT NULL] PRIMARY KEY AUTOINCREMENT".
    static void Identity(List<Tok> s, int at)
    {
        int start = at;
        while (start > 0 && !s[start - 1].Is(",") && !s[start - 1].Is("("))
        {
            start--;
        }
        int end = start;
        for (int depth = 0; end < s.Count && depth >= 0 && !(depth == 0 && s[end].Is(",")); end++)
        {
            depth += s[end].Is("(") ? 1 : s[end].Is(")") ? -1 : 0;
        }
        for (int i = start; i < end - 1; i++)
        {
            if (s[i].Is("PRIMARY") && s[i + 1].Is("KEY"))
            {
                Blank(s, i, i + 1);
            }
        }
        int type = Enumerable.Range(start, at - start).FirstOrDefault(i => IntegerTypes.Contains(s[i].Text), -1);
        if (type >= 0)
        {
            s[type].Text = "INTEGER";
        }
        Blank(s, at + 1, SkipGroup(s, at + 1) - 1);
        // IDENTITY becomes the column's primary key here, which SQL Server does not imply. The
        // seed and increment are dropped, so values start at 1 and step by 1 whatever
        // IDENTITY(seed, increment) says.
        s[at].Text = "PRIMARY KEY AUTOINCREMENT";
    }

    // "SELECT TOP n ..." / "SELECT TOP(expr) ..." -> "SELECT ... LIMIT expr" at the end of that SELECT's own scope.
    static void Top(List<Tok> s, int at)
    {
        int exprEnd = s.ElementAtOrDefault(at + 1)?.Is("(") == true ? SkipGroup(s, at + 1) : at + 2;
        string expr = string.Concat(s.Skip(at + 1).Take(exprEnd - at - 1).Select(x => x.Text));
        Blank(s, at, exprEnd - 1);
        int end = exprEnd;
        for (int depth = 0; end < s.Count; end++)
        {
            depth += s[end].Is("(") ? 1 : s[end].Is(")") ? -1 : 0;
            if (depth < 0)
            {
                break;
            }
        }
        s.Take(end).Last(x => x.Text.Length > 0).Suffix += " LIMIT " + expr;
    }

    static List<Tok> Tokenize(string sql)
    {
        var list = new List<Tok>();
        int i = 0, n = sql.Length;
        while (i < n)
        {
            char c = sql[i], next = i + 1 < n ? sql[i + 1] : '\0';
            int start = i;
            Kind kind;
            if (char.IsWhiteSpace(c))
            {
                while (i < n && char.IsWhiteSpace(sql[i]))
                {
                    i++;
                }
                kind = Kind.Space;
            }
            else if (c == '-' && next == '-')
            {
                i = sql.IndexOf('\n', i) is var e and >= 0 ? e : n;
                kind = Kind.Comment;
            }
            else if (c == '/' && next == '*')
            {
                i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal) is var e and >= 0 ? e + 2 : n;
                kind = Kind.Comment;
            }
            else if (c == '\'' || (c is 'N' or 'n' && next == '\''))
            {
                i = ScanQuoted(sql, c == '\'' ? i : i + 1, '\'');
                kind = Kind.String;
            }
            else if (c is '[' or '"')
            {
                i = ScanQuoted(sql, i, c == '[' ? ']' : '"');
                kind = Kind.Quoted;
            }
            else if (char.IsLetter(c) || c is '_' or '#' or '@')
            {
                i++;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '@' or '$'))
                {
                    i++;
                }
                kind = c == '@' ? Kind.Param : Kind.Word;
            }
            else if (char.IsDigit(c))
            {
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.'))
                {
                    i++;
                }
                kind = Kind.Number;
            }
            else
            {
                i++;
                kind = Kind.Punct;
            }
            list.Add(new Tok(kind, sql[start..i]));
        }
        return list;
    }

    static int ScanQuoted(string sql, int open, char close)
    {
        for (int i = open + 1; i < sql.Length; i++)
        {
            if (sql[i] == close)
            {
                if (i + 1 < sql.Length && sql[i + 1] == close)
                {
                    i++;
                    continue;
                }
                return i + 1;
            }
        }
        return sql.Length;
    }
}
