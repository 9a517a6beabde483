/*
 * Turns SQL text into rows: every tuple after VALUES becomes a dictionary from column name to
 * parsed value. A tokenizer splits the text into words, quoted identifiers, string literals,
 * numbers and one-character symbols, and skips whitespace and comments. It can hold back one
 * pushed token. Read drives the tokenizer statement by statement, and ReadAsync runs it over a
 * file with a resolved encoding. Malformed input throws InvalidDataException carrying the
 * statement's ordinal.
 */
using ApiCompatibility;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;
using Resources;
using System.Text;

namespace DorvaRo.Application.Services.Integration;

public static class SqlInsertRecordReader
{
    /// <summary>
    /// The file is opened read-only with shared read access and a 64 KB buffer, and the reader may
    /// switch encoding on a byte order mark. Parsing itself is synchronous, and cancellation is
    /// checked only before each row is yielded.
    /// </summary>
    public static async IAsyncEnumerable<IDictionary<string, object?>> ReadAsync(IntegrationSource source, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        using StreamReader sr = new StreamReader(new FileStream(source.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536), EncodingResolver.ResolveEncoding(source.Encoding), true);
        foreach (IDictionary<string, object?> row in Read(sr))
        {
            ct.ThrowIfCancellationRequested();
            yield return row;
        }

        // This already-completed await gives the async iterator an await; it does no I/O.
        await Task.CompletedTask;
    }

    /// <summary>
    /// The result is lazy: tokens are read only as rows are requested. stmt counts statements found
    /// and feeds only the error messages.
    /// </summary>
    public static IEnumerable<IDictionary<string, object?>> Read(TextReader reader)
    {
        SqlTokenizer lexer = new SqlTokenizer(reader);
        int stmt = 0;
        while (true)
        {
            SqlToken first;
            // Every token up to the statement's opening keyword is discarded, so unrelated
            // statements are skipped. Reaching End here ends the enumeration normally.
            do
            {
                first = lexer.Next();
                if (first.Kind == SqlTokenKind.End)
                    yield break;
            } while (!first.IsWord(LocalizedStrings.AI_822AEDC6E3C6D3A7));

            stmt++;
            SqlToken tok = lexer.Next();
            if (tok.IsWord(LocalizedStrings.AI_0CB87B817EABBBDB))
                tok = lexer.Next();

            // Whatever lies before the first '(' or VALUES, such as a table name, is skipped and
            // not recorded. A statement with no column list reaches VALUES first and fails the
            // check below.
            while (tok.Kind != SqlTokenKind.End && !tok.IsSymbol('(') && !tok.IsWord("VALUES"))
                tok = lexer.Next();

            if (!tok.IsSymbol('(')) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_A52ECA8F74671CFD, stmt));

            // Each column must be a bare word or quoted identifier, with commas between. An empty
            // list "()" throws, because ')' is a symbol.
            var cols = new List<string>();
            for (; ;)
            {
                SqlToken c = lexer.Next();
                if (c.Kind is not (SqlTokenKind.Word or SqlTokenKind.QuotedId)) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_601433C7FE650F10, stmt));
                cols.Add(c.Text);
                tok = lexer.Next();
                if (tok.IsSymbol(')')) break;
                if (!tok.IsSymbol(',')) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_601433C7FE650F10, stmt));
            }

            SqlToken valKw = lexer.Next();
            if (!valKw.IsWord("VALUES")) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_05D5EDA2C0571982, stmt));

            // Each pass reads one parenthesised tuple, and tuples are separated by commas.
            do
            {
                tok = lexer.Next();
                if (!tok.IsSymbol('(')) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_6FB1891B7B6CD9EE, stmt));

                // Keys ignore case, so for columns (Id, ID) the second value overwrites the first
                // under the key "Id". The count check below still passes.
                var row = new Dictionary<string, object?>(cols.Count, StringComparer.OrdinalIgnoreCase);
                int i = 0;
                for (; ;)
                {
                    object? val = ParseValue(lexer, stmt);
                    // The count is checked after the value is parsed. With three columns, a fourth
                    // value throws.
                    if (i >= cols.Count) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_17AA90C5B2BB2201, stmt, cols.Count));
                    row[cols[i++]] = val;
                    tok = lexer.Next();
                    if (tok.IsSymbol(')')) break;
                    if (!tok.IsSymbol(',')) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_D4E642B3904F7038, stmt));
                }
                // Too few values also fail: two values for three columns reports 2 and 3.
                if (i != cols.Count) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_132B56774CCDD4AD, stmt, i, cols.Count));

                // The row is yielded before the next token is read, so the caller gets it even if
                // later syntax is bad.
                yield return row;

                tok = lexer.Next();
            } while (tok.IsSymbol(','));

            // A ';' ends the statement. Any other token is pushed back so the keyword scan sees
            // it, which lets a statement with no semicolon run straight into the next one.
            if (!tok.IsSymbol(';') && tok.Kind != SqlTokenKind.End)
                lexer.Push(tok);
        }
    }

    /// <summary>
    /// A sign is accepted only right before a number token, so "- 5" gives -5 but "-'x'" throws.
    /// NULL, TRUE and FALSE match in any case, and any other token, such as a function call,
    /// throws.
    /// </summary>
    private static object? ParseValue(SqlTokenizer lexer, int stmt)
    {
        var tok = lexer.Next();
        if (tok.IsSymbol('-') || tok.IsSymbol('+'))
        {
            bool neg = tok.IsSymbol('-');
            tok = lexer.Next();
            if (tok.Kind != SqlTokenKind.Number) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_C7B8B27C53A2BEBD, stmt));
            return Num(neg ? "-" + tok.Text : tok.Text, stmt);
        }

        return tok.Kind switch
        {
            SqlTokenKind.String => tok.Text,
            SqlTokenKind.Number => Num(tok.Text, stmt),
            SqlTokenKind.Word when tok.IsWord("NULL") => null,
            SqlTokenKind.Word when tok.IsWord("TRUE") => true,
            SqlTokenKind.Word when tok.IsWord("FALSE") => false,
            _ => throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_F38C1946DB084DD3, stmt, tok.Text)),
        };
    }

    /// <summary>
    /// Parsing tries long, then decimal, then double, all invariant. "42" gives long 42. "3.5" and
    /// "1e5" are refused as long and give decimal 3.5 and 100000. A 20-digit integer overflows long
    /// and becomes decimal. "1.2.3" fails every parse and throws.
    /// </summary>
    private static object Num(string text, int stmt)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        if (long.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign, inv, out long l)) return l;
        if (decimal.TryParse(text, System.Globalization.NumberStyles.Float, inv, out decimal d)) return d;
        if (double.TryParse(text, System.Globalization.NumberStyles.Float, inv, out double db)) return db;
        throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_652F06994336B7A4, stmt, text));
    }

    private enum SqlTokenKind
    {
        End = 0,
        Word = 1,
        QuotedId = 2,
        String = 3,
        Number = 4,
        Symbol = 5,
    }

    /// <summary>
    /// Equals and == compare Kind and Text with ordinal, case-sensitive string equality, unlike
    /// IsWord, which ignores case.
    /// </summary>
    private readonly struct SqlToken : IEquatable<SqlToken>
    {
        public SqlToken(SqlTokenKind Kind, string Text)
        {
            this.Kind = Kind;
            this.Text = Text;
        }

        public SqlTokenKind Kind { get; init; }
        public string Text { get; init; }

        public bool IsWord(string word)
            => Kind == SqlTokenKind.Word
               && Text.Equals(word, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Symbol tokens built by the tokenizer are always one character, so the length test only
        /// guards directly built tokens.
        /// </summary>
        public bool IsSymbol(char sym)
            => Kind == SqlTokenKind.Symbol && Text.Length == 1 && Text[0] == sym;

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(LocalizedStrings.AI_22EF880B751CC472);
            sb.Append(LocalizedStrings.AI_42401CECA75B0765);
            if (PrintMembers(sb))
                sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            builder.Append(LocalizedStrings.AI_0E205240A8AC0861);
            builder.Append(Kind.ToString());
            builder.Append(LocalizedStrings.AI_B2B0590910073ADD);
            builder.Append(Text);
            return true;
        }

        public static bool operator !=(SqlToken left, SqlToken right) => !(left == right);
        public static bool operator ==(SqlToken left, SqlToken right) => left.Equals(right);

        public override int GetHashCode()
            => EqualityComparer<SqlTokenKind>.Default.GetHashCode(Kind) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Text);

        public override bool Equals(object? obj) => obj is SqlToken other && Equals(other);

        public bool Equals(SqlToken other)
            => EqualityComparer<SqlTokenKind>.Default.Equals(Kind, other.Kind)
               && EqualityComparer<string>.Default.Equals(Text, other.Text);

        public void Deconstruct(out SqlTokenKind Kind, out string Text)
        {
            Kind = this.Kind;
            Text = this.Text;
        }
    }

    /// <summary>
    /// _pushed gives one token of lookahead, and Push overwrites any token already held. _sb is a
    /// scratch buffer reused by every token, and its text is copied out with ToString before the
    /// next token is read.
    /// </summary>
    private sealed class SqlTokenizer(TextReader r)
    {
        private SqlToken? _pushed;
        private readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// Once any backtick-quoted identifier has been read, this stays true for the rest of the
        /// input. From then on, backslashes in plain and N-prefixed strings act as escapes.
        /// </summary>
        private bool _backslashEscapes;

        public void Push(SqlToken t) => _pushed = t;

        public SqlToken Next()
        {
            if (_pushed is { } p)
            {
                _pushed = null;
                return p;
            }

            char ch;
            for (; ;)
            {
                int c = r.Read();
                if (c < 0) return new SqlToken(SqlTokenKind.End, LocalizedStrings.AI_56359E3E406DCFE7);
                ch = (char)c;
                if (char.IsWhiteSpace(ch)) continue;
                // "--" skips to the end of the line, while a lone '-' falls through and becomes a
                // symbol.
                if (ch == '-' && r.Peek() == '-')
                {
                    while (true)
                    {
                        c = r.Read();
                        if (c < 0 || c == '\n')
                            break;
                    }

                    continue;
                }

                if (ch == '/' && r.Peek() == '*')
                {
                    r.Read();
                    int prev = 0, cur = 0;
                    while ((cur = r.Read()) >= 0 && !(prev == '*' && cur == '/'))
                        prev = cur;
                    continue;
                }

                break;
            }

            if (ch == '\'')
                return new SqlToken(SqlTokenKind.String, ReadQuoted('\'', _backslashEscapes));
            if (ch == '"')
                return new SqlToken(SqlTokenKind.QuotedId, ReadQuoted('"'));
            if (ch == '`')
            {
                _backslashEscapes = true;
                return new SqlToken(SqlTokenKind.QuotedId, ReadQuoted('`'));
            }
            // A bracketed identifier ends at ']', and "]]" stands for one ']'.
            if (ch == '[')
                return new SqlToken(SqlTokenKind.QuotedId, ReadQuoted(']'));

            // A number starts with a digit, or with '.' before a digit. It then takes digits, '.',
            // 'e' and 'E', plus a sign only right after e or E. So "1e-5" is one token, but "1-2"
            // splits into "1", '-' and "2".
            if (char.IsAsciiDigit(ch) || (ch == '.' && char.IsAsciiDigit((char)r.Peek())))
            {
                _sb.Clear().Append(ch);
                while (true)
                {
                    int p2 = r.Peek();
                    if (p2 is < 0
                        || (!(char.IsAsciiDigit((char)p2)
                              || p2 is '.' or '-' or '+' or 'e' or 'E')
                            || (p2 is '-' or '+' &&
                                _sb.Length > 0 && _sb[^1] is not ('e' or 'E'))))
                        break;
                    _sb.Append((char)r.Read());
                }

                return new SqlToken(SqlTokenKind.Number, _sb.ToString());
            }

            // Words may contain '.', so "dbo.Users" is one token. An N or E directly before a
            // quote starts a string literal instead.
            if (char.IsLetter(ch) || ch is '_' or '@' or '#')
            {
                if ((ch == 'N' || ch == 'n') && r.Peek() == '\'') // N'..'
                {
                    r.Read();
                    return new SqlToken(SqlTokenKind.String, ReadQuoted('\'', _backslashEscapes));
                }

                // E-prefixed strings always treat backslash as an escape, whatever
                // _backslashEscapes holds.
                if ((ch == 'E' || ch == 'e') && r.Peek() == '\'') // E'..'
                {
                    r.Read();
                    return new SqlToken(SqlTokenKind.String, ReadQuoted('\'', true));
                }

                _sb.Clear().Append(ch);
                while (true)
                {
                    int p2 = r.Peek();
                    if (!(p2 >= 0 && (char.IsLetterOrDigit((char)p2) || p2 is '_' or '$' or '#' or '@' or '.')))
                        break;
                    _sb.Append((char)r.Read());
                }

                return new SqlToken(SqlTokenKind.Word, _sb.ToString());
            }

            // Any other character, including ')', ',' and ';', becomes a single-character symbol.
            return new SqlToken(SqlTokenKind.Symbol, ch.ToString());
        }

        /// <summary>
        /// The opening quote has already been consumed. A doubled closing character stands for one
        /// literal character, and end of input throws. In backslash mode, \n, \r, \t, \0, \Z and \b
        /// map to control characters, and any other escaped character is kept as is. The backslash
        /// test runs before the quote test, so \' does not end the string.
        /// </summary>
        private string ReadQuoted(char q, bool backslash = false)
        {
            _sb.Clear();
            while (true)
            {
                int c = r.Read();
                if (c < 0) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_3B4537AD4BF2F7C0));
                if (backslash && c == '\\')
                {
                    int e = r.Read();
                    if (e < 0) throw new InvalidDataException(Localizer.T(LocalizedStrings.AI_3B4537AD4BF2F7C0));
                    _sb.Append(e switch
                    {
                        'n' => '\n',
                        'r' => '\r',
                        't' => '\t',
                        '0' => '\0',
                        'Z' => '\x1a',
                        'b' => '\b',
                        _ => (char)e
                    });
                    continue;
                }

                if (c == q)
                {
                    if (r.Peek() == q)
                    {
                        _sb.Append((char)r.Read());
                        continue;
                    }

                    return _sb.ToString();
                }

                _sb.Append((char)c);
            }
        }
    }
}
