/*
 * Splits a connection string into key/value pairs, one pair per call, using a character state
 * machine. Each NextPair call resumes at index, skips separators and whitespace, reads a key up to
 * '=', then reads a value that is bare, single-quoted or double-quoted, and moves past the ';'
 * that ends it. A doubled '=' in a key and a doubled quote inside a quoted value each stand for
 * one literal character. Malformed input throws a ConnectionStringException carrying the index
 * reached.
 */
using System;
namespace DataProvider {
  /// <summary>
  /// RawKey is the key with trailing whitespace removed; NormalizedKey is RawKey passed through
  /// ValueHelper.Clean.
  /// </summary>
  internal class ConnectionStringEntry {
    public String RawKey, Value, NormalizedKey;
  }

  internal class ConnectionStringParser {
    public ConnectionStringParser(String @params) {
      if (@params == null) {
        throw ErrorFactory3.Create("ConnectionStringException", "The connection string is invalid.", new object[0]);
      }

      parseString = @params;
      index = 0;

      token = new SqlTextBuilder();
    }

    /// <summary>
    /// Returns null once index reaches the end. Tracing "Server=a b ;User='x''y';": the first call
    /// gives key Server and value "a b" and leaves index on 'U'; the second gives User and x'y; a
    /// third returns null. A call that meets only separators or whitespace returns an entry whose
    /// fields are all null.
    /// </summary>
    public ConnectionStringEntry NextPair() {
      if (index >= parseString.Length) {
        return null;
      }

      ConnectionStringEntry tokens = new ConnectionStringEntry();
      // Reset the token buffer
      token.SetLength(0);

      int parseStates = PARSE_BEGIN, length = parseString.Length;
      char c = (char)0;
      while (index < length) {
        c = parseString[index];
        switch (parseStates) {
          case PARSE_BEGIN:
            if (';' == c || char.IsWhiteSpace(c)) {
              // continue to skip white space
            }
            else if ((char)0 == c) {
              // no key nor value
              parseStates = PARSE_END;
            }
            else if ('=' == c) {
              parseStates = PARSE_VALUE_BEGIN;
            }
            else {
              parseStates = PARSE_KEY;
              token.Append(c);
            }

            break;
          case PARSE_KEY:
            if ('=' == c) {
              parseStates = PARSE_VALUE_BEGIN;
            }
            else {
              token.Append(c);
            }

            break;
          // The character after '=' is checked here. When it is not a second '=', it is also
          // handled below as the first character of the value, because index is not advanced in
          // between.
          case PARSE_VALUE_BEGIN:
            if ('=' == c) {
              parseStates = PARSE_KEY;
              token.Append('=');
            }
            else {
              tokens.RawKey = GetPieceOfToken(token);
              tokens.NormalizedKey = ValueHelper.Clean(tokens.RawKey);
              if (tokens.NormalizedKey == null || tokens.NormalizedKey.Length == 0) {
                throw InvalidSyntax();
              }
              
              if (!IsTokenKeyValid(tokens.NormalizedKey)) {
                throw ErrorFactory3.Create("ConnectionStringException", "Invalid connection string key name [{0}]", new object[] { tokens.NormalizedKey });
              }

              token.SetLength(0);
              parseStates = PARSE_VALUE;
            }

            break;
          // These states do nothing inside the switch; their characters are handled by the checks
          // after it.
          case PARSE_VALUE:
          case PARSE_UNQUOTED:
          case PARSE_VALUE_END:
            break;
          case PARSE_DOUBLE_QUOTED:
            if ('"' == c) {
              parseStates = PARSE_DOUBLE_QUOTE_END;
            }
            else if ((char)0 == c) {
              throw InvalidSyntax();
            }
            else {
              token.Append(c);
            }

            break;
          case PARSE_DOUBLE_QUOTE_END:
            // A doubled quote stands for one quote character
            if ('"' == c) {
              parseStates = PARSE_DOUBLE_QUOTED;
              token.Append(c);
            }
            else {
              // Quoted values are kept untrimmed, and the character after the closing quote is
              // then checked as PARSE_VALUE_END below.
              tokens.Value = GetPieceOfToken(token, false);
              parseStates = PARSE_VALUE_END;
            }

            break;
          case PARSE_SINGLE_QUOTED:
            if ('\'' == c) {
              parseStates = PARSE_SINGLE_QUOTE_END;
            }
            else if ((char)0 == c) {
              throw InvalidSyntax();
            }
            else {
              token.Append(c);
            }

            break;
          case PARSE_SINGLE_QUOTE_END:
            // A doubled quote stands for one quote character
            if ('\'' == c) {
              parseStates = PARSE_SINGLE_QUOTED;
              token.Append(c);
            }
            else {
              tokens.Value = GetPieceOfToken(token, false);
              parseStates = PARSE_VALUE_END;
            }

            break;
          case PARSE_END:
            if (!((char)0 == c || char.IsWhiteSpace(c))) {
              throw InvalidSyntax();
            }

            break;
          default:
            throw InvalidSyntax();
        }

        // A break in these checks leaves the loop without advancing index, so c stays ';' and the
        // separator is skipped after the loop.
        if (parseStates == PARSE_UNQUOTED) {
          if (';' == c) {
            break;
          }

          token.Append(c);
        }
        else if (parseStates == PARSE_VALUE) {
          // Whitespace before a value is not skipped: it starts an unquoted value and is trimmed
          // at the end.
          if ('\'' == c) {
            parseStates = PARSE_SINGLE_QUOTED;
          }
          else if ('"' == c) {
            parseStates = PARSE_DOUBLE_QUOTED;
          }
          else {
            if (';' == c || (char)0 == c) {
              break;
            }

            parseStates = PARSE_UNQUOTED;
            token.Append(c);
          }
        }
        else if (parseStates == PARSE_VALUE_END) {
          // After a closing quote only whitespace, ';' or NUL may follow. A NUL switches to
          // PARSE_END, which then allows only NUL or whitespace.
          if (!char.IsWhiteSpace(c)) {
            if (';' == c) {
              break;
            }

            if ((char)0 == c) {
              parseStates = PARSE_END;
            }
            else {
              throw InvalidSyntax();
            }
          }
        }

        index++;
      }

      // An unterminated key or quoted value throws, and a key with no value leaves Value null. An
      // unquoted value is trimmed on both ends and may not end in a quote, so key=abc' fails.
      switch (parseStates) {
        case PARSE_BEGIN:
        case PARSE_VALUE:
        case PARSE_END:
          break;
        case PARSE_KEY:
        case PARSE_DOUBLE_QUOTED:
        case PARSE_SINGLE_QUOTED:
          throw InvalidSyntax();
        case PARSE_VALUE_BEGIN:
          tokens.RawKey = GetPieceOfToken(token);
          tokens.NormalizedKey = ValueHelper.Clean(tokens.RawKey);
          if (tokens.NormalizedKey == null || tokens.NormalizedKey.Length <= 0) {
            throw InvalidSyntax();
          }
          break;
        case PARSE_UNQUOTED:
          tokens.Value = GetPieceOfToken(token, true);
          if (tokens.Value.Length > 0) {
            c = tokens.Value[tokens.Value.Length - 1];
            if (('\'' == c) || ('"' == c)) {
              throw InvalidSyntax();
            }
          }
          break;
        case PARSE_DOUBLE_QUOTE_END:
        case PARSE_SINGLE_QUOTE_END:
        case PARSE_VALUE_END:
          tokens.Value = GetPieceOfToken(token, false);
          break;
        default:
          throw InvalidSyntax();
      }

      if (';' == c && index < parseString.Length) {
        index++;
      }

      return tokens;
    }

    Exception InvalidSyntax() {
      return ErrorFactory3.Create("ConnectionStringException", "Invalid connection string syntax at index [{0}]", new object[] { index });
    }

    /// <summary>
    /// Trims only trailing whitespace; used for keys.
    /// </summary>
    static String GetPieceOfToken(SqlTextBuilder builder) {
      int length = builder.GetLength();
      while (0 < length && char.IsWhiteSpace(builder.CharAt(length - 1))) {
        length--;
      }

      return StringHelper.Substring(builder, 0, length);
    }

    /// <summary>
    /// With trim false, quoted content is returned exactly, spaces included.
    /// </summary>
    static String GetPieceOfToken(SqlTextBuilder builder, bool trim) {
      int begin = 0, length = builder.GetLength();
      if (trim) {
        while (begin < length) {
          if (!char.IsWhiteSpace(builder.CharAt(begin))) {
            break;
          }

          begin++;
        }

        while (0 < length && char.IsWhiteSpace(builder.CharAt(length - 1))) {
          length--;
        }
      }

      return StringHelper.Substring(builder, begin, length);
    }

    /// <summary>
    /// Requires a non-empty key that does not start with ';' or whitespace and contains no NUL
    /// character.
    /// </summary>
    static bool IsTokenKeyValid(String key) {
      return key != null && 0 < key.Length && (';' != key[0]) && !char.IsWhiteSpace(key[0]) && -1 == key.IndexOf((char)0);
    }

    const int PARSE_BEGIN = 1;
    const int PARSE_KEY = 2;
    const int PARSE_VALUE_BEGIN = 3;
    const int PARSE_VALUE = 4;
    const int PARSE_UNQUOTED = 5;
    const int PARSE_DOUBLE_QUOTED = 6;
    const int PARSE_DOUBLE_QUOTE_END = 7;
    const int PARSE_SINGLE_QUOTED = 8;
    const int PARSE_SINGLE_QUOTE_END = 9;
    const int PARSE_VALUE_END = 10;
    const int PARSE_END = 11;

    readonly String parseString;
    int index ;
    readonly SqlTextBuilder token;
  }
}
