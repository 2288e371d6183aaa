// Tokenizer for SQL text: words, quoted identifiers, strings, numbers, parameters and symbols.
using System;
using System.Collections.Generic;
using System.Text;

namespace DataProvider {
    public class SqlToken {
        internal const int Word = 0, Quoted = 1, Literal = 2, Number = 3, Param = 4, Symbol = 5, End = 6;
        public readonly string Text;
        public readonly string Value;
        internal readonly int Kind, Start, Stop;

        internal SqlToken(int kind, string text, string value, int start, int stop) { Kind = kind; Text = text; Value = value; Start = start; Stop = stop; }

        public object p { get { return Value; } }

        public bool Equals(string text) { return (Kind == Word || Kind == Symbol) && string.Equals(Text, text, StringComparison.OrdinalIgnoreCase); }
        public override bool Equals(object obj) { return obj is string ? Equals((string)obj) : ReferenceEquals(this, obj); }
        public override int GetHashCode() { return Text.GetHashCode(); }
        public override string ToString() { return Text; }
    }

    public class SqlLexer {
        private static readonly string[] Symbols = { "<=", ">=", "<>", "!=", "||", "==", "(", ")", ",", ".", ";", "*", "+", "-", "/", "%", "=", "<", ">", "{", "}", "!", "~", "&", "|", "^", ":" };
        private readonly List<SqlToken> tokens = new List<SqlToken>();
        private readonly string text;
        private int pos;

        public SqlLexer(string sql) {
            text = sql ?? "";
            int i = 0, n = text.Length;
            while (true) {
                while (i < n && char.IsWhiteSpace(text[i])) i++;
                if (i >= n) break;
                char c = text[i];
                int start = i;
                if (c == '-' && i + 1 < n && text[i + 1] == '-') { while (i < n && text[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && text[i + 1] == '*') {
                    int e = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = e < 0 ? n : e + 2; continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < n && text[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '"' || c == '`' || c == '[') {
                    char close = c == '[' ? ']' : c;
                    StringBuilder sb = new StringBuilder();
                    int j = i + 1;
                    bool backslash = c == '\'';
                    while (true) {
                        if (j >= n) {
                            if (!backslash) throw new ProviderException("SqlParser", "Unterminated " + (c == '\'' ? "string literal" : "quoted identifier") + " starting at position " + start + ".");
                            backslash = false; sb.Length = 0; j = i + 1; continue;
                        }
                        if (text[j] == close) {
                            if (j + 1 < n && text[j + 1] == close) { sb.Append(close); j += 2; continue; }
                            break;
                        }
                        if (backslash && text[j] == '\\' && j + 1 < n && (text[j + 1] == '\'' || text[j + 1] == '\\')) j++;
                        sb.Append(text[j++]);
                    }
                    i = j + 1;
                    Add(c == '\'' ? SqlToken.Literal : SqlToken.Quoted, start, i, sb.ToString());
                } else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(text[i + 1]))) {
                    while (i < n && char.IsDigit(text[i])) i++;
                    if (i < n && text[i] == '.') { i++; while (i < n && char.IsDigit(text[i])) i++; }
                    if (i + 1 < n && (text[i] == 'e' || text[i] == 'E') && (char.IsDigit(text[i + 1]) || ((text[i + 1] == '+' || text[i + 1] == '-') && i + 2 < n && char.IsDigit(text[i + 2])))) {
                        i += 2; while (i < n && char.IsDigit(text[i])) i++;
                    }
                    Add(SqlToken.Number, start, i, null);
                } else if (c == '@' || c == '?' || (c == ':' && i + 1 < n && IsWordChar(text[i + 1]))) {
                    i++;
                    if (c == '@' && i < n && text[i] == '@') i++;
                    if (c != '?') while (i < n && IsWordChar(text[i])) i++;
                    Add(SqlToken.Param, start, i, null);
                } else if (IsWordChar(c)) {
                    while (i < n && IsWordChar(text[i])) i++;
                    Add(SqlToken.Word, start, i, null);
                } else {
                    string sym = Array.Find(Symbols, s => string.CompareOrdinal(text, i, s, 0, s.Length) == 0) ?? c.ToString();
                    i += sym.Length;
                    Add(SqlToken.Symbol, start, i, null);
                }
            }
            tokens.Add(new SqlToken(SqlToken.End, "", "", n, n));
        }

        private static bool IsWordChar(char c) { return char.IsLetterOrDigit(c) || c == '_' || c == '#' || c == '$'; }

        private void Add(int kind, int start, int stop, string value) {
            string t = text.Substring(start, stop - start);
            tokens.Add(new SqlToken(kind, t, value ?? t, start, stop));
        }

        internal string Source { get { return text; } }
        internal SqlToken At(int index) { return tokens[Math.Min(index, tokens.Count - 1)]; }

        public bool IsAtEnd() { return pos >= tokens.Count - 1; }
        public SqlToken NextToken() { SqlToken t = At(pos); if (pos < tokens.Count - 1) pos++; return t; }
        public SqlToken PeekToken() { return At(pos); }
        public SqlToken GetCurrentToken() { return At(Math.Max(0, pos - 1)); }
        public int GetPosition() { return pos; }
        public void SetPosition(int position) { pos = position; }
        public string h() { return NextToken().Text; }
        public void h(int position) { SetPosition(position); }
    }
}
