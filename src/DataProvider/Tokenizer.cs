/*
 * Splits a string into tokens, one per NextToken call, with position carrying where the next call
 * resumes and tokenType recording the kind of the last token. Runs of letters, digits, '.' and '@'
 * form word tokens, and other characters form one- or two-character operator tokens. With flag bit
 * 1 set, quoted text becomes a token without its quotes. The words true and false come back as "1"
 * and "0".
 */
using System;

namespace DataProvider
{
    internal sealed class Tokenizer
    {
        private string text;
        private int position;
        /// <summary>
        /// -1 before any character is taken, 1 for an operator, 2 for a word or number, 3 for
        /// quoted text; GetState reports it.
        /// </summary>
        private int tokenType;
        private int flags = 0;

        public Tokenizer(string text, int flags)
        {
            this.text = text;
            position = 0;
            tokenType = -1;
            this.flags = flags;
        }

        public string NextToken()
        {
            if (ValueHelper.IsNullOrEmpty(text)) return text;
            tokenType = -1;
            SqlTextBuilder sb = new SqlTextBuilder();
            // 0 outside quotes, 1 inside single and 2 inside double quotes, 3 and 4 the same just
            // after a backslash.
            int quoteState = 0;
            for (; position < text.Length; position++)
            {
                char c = text[position];
                if ((flags & 1) != 0)
                {
                    if (quoteState == 0)
                    {
                        if (c == '\'')
                        {
                            quoteState = 1;
                        }
                        else if (c == '"')
                        {
                            quoteState = 2;
                        }

                        if (quoteState != 0) continue;
                    }
                    else
                    {
                        // The backslash is dropped and the next character is appended as is, so
                        // 'it\'s' yields it's.
                        if (c == '\\' && quoteState != 3 && quoteState != 4)
                        {
                            quoteState = quoteState == 1 ? 3 : 4;
                        }
                        else if ((quoteState == 1 && c == '\'') || (quoteState == 2 && c == '"'))
                        {
                            // Steps past the closing quote so the next call does not start on it.
                            position++;
                            if (tokenType == -1) tokenType = 3;
                            quoteState = 0;
                            return sb.ToString();
                        }
                        else
                        {
                            if (quoteState == 3) quoteState = 1;
                            if (quoteState == 4) quoteState = 2;
                            sb.Append(c);
                        }
                        continue;
                    }
                }

                if (char.IsWhiteSpace(c)) continue;

                if (char.IsDigit(c) || c == '.' || c == '@')
                {
                    if (tokenType == -1) tokenType = 2;
                    if (tokenType == 2)
                    {
                        // A number starting with a dot gets a leading zero, so ".5" becomes "0.5".
                        if (c == '.' && sb.GetLength() == 0) sb.Append('0');
                        sb.Append(c);
                    }
                    else if (tokenType == 1)
                    {
                        return sb.ToString();
                    }
                }
                else if (char.IsLetter(c))
                {
                    if (tokenType == -1) tokenType = 2;
                    if (sb.GetLength() > 0)
                    {
                        sb.Append(c);
                    }
                    else
                    {
                        // Checked only at the start of a token; on a match MatchKeyword has
                        // already moved position past the word.
                        if (MatchKeyword("true")) return "1";
                        if (MatchKeyword("false")) return "0";
                        sb.Append(c);
                    }
                }
                else
                {
                    if (tokenType == -1) tokenType = 1;
                    if (tokenType == 1)
                    {
                        sb.Append(c);
                        switch (c)
                        {
                            case '*': AppendIfNext(sb, '*'); break;
                            case '<': AppendIfNext(sb, '='); break;
                            case '>': AppendIfNext(sb, '='); break;
                            case '=':
                                // A lone '=' is rejected; only ==, =~ and =# are accepted, and the
                                // reported position is one-based.
                                if (!AppendIfNext(sb, '=') && !AppendIfNext(sb, '~') && !AppendIfNext(sb, '#'))
                                {
                                    throw new ParseException(position + 1, "Unknown operator.");
                                }
                                break;
                            case '!': AppendIfNext(sb, '='); break;
                            case '&': AppendIfNext(sb, '&'); break;
                            case '|': AppendIfNext(sb, '|'); break;
                        }
                        // AppendIfNext leaves position on the operator's last character, so this
                        // step moves past the whole operator.
                        position++;
                        return sb.ToString();
                    }
                    else if (tokenType == 2)
                    {
                        // A word ends at the first operator character without consuming it, so
                        // "a<=b" gives "a", "<=" and "b" over three calls.
                        return sb.ToString();
                    }
                }
            }
            // Returns whatever was gathered at the end of text, or an empty string once all input
            // is consumed.
            return sb.ToString();
        }

        public int GetPosition() { return position; }
        public int GetState() { return tokenType; }

        private bool MatchKeyword(string t)
        {
            int l = t.Length;
            // The keyword must fit in the remaining text and be followed by the end or a
            // non-letter, non-digit, so "trueish" does not match; case is ignored.
            if (text.Length >= position + l && (text.Length == position + l || !char.IsLetterOrDigit(text[position + l])))
            {
                if (StringHelper.Substring(text, position, position + l).ToLower().Equals(t.ToLower()))
                {
                    position += l;
                    return true;
                }
            }
            return false;
        }

        private bool AppendIfNext(SqlTextBuilder sb, char c)
        {
            if (position + 1 < text.Length && text[position + 1] == c)
            {
                sb.Append(c);
                position++;
                return true;
            }
            return false;
        }
    }
}
