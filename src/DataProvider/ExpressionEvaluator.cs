// Small checks on parsed SQL shared by the engine and the metadata tables.
using EvdeFen.Sql;

namespace DataProvider {
    internal static class ExpressionEvaluator {
        // True when the expression is a parameter (@name or ?) whose value comes from the command's parameters.
        public static bool IsParameter(SqlExpression expr) {
            return expr is SqlValueExpression && ((SqlValueExpression)expr).IsParameter();
        }


        // The parts of a dotted name such as catalog.schema.table.column.
        public static string[] SplitIdentifier(SqlLexer lexer) {
            ExpressionList<string> parts = new ExpressionList<string>();
            while (!lexer.IsAtEnd()) {
                SqlToken token = lexer.NextToken();
                if (!token.Equals(".")) parts.Add(token.Value);
            }
            return parts.ToTypedArray(typeof(string));
        }

    }

    // Case-insensitive match where '*' is any run of characters and '?' one character.
    internal static class LikePatternMatcher {
        public static bool Matches(string text, string pattern) {
            return Match(text.ToLowerInvariant(), 0, pattern.ToLowerInvariant(), 0);
        }

        private static bool Match(string s, int i, string p, int j) {
            for (; j < p.Length; j++, i++) {
                if (p[j] == '*') {
                    for (int k = i; k <= s.Length; k++) if (Match(s, k, p, j + 1)) return true;
                    return false;
                }
                if (i >= s.Length || (p[j] != '?' && p[j] != s[i])) return false;
            }
            return i == s.Length;
        }

    }
}
