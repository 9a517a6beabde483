/*
 * Reads `.proto` text into in-memory descriptors and uses them to turn a JSON object into protobuf
 * binary bytes for a chosen message type. Load or Parse first tokenizes each file with
 * ProtoTokenizer and the Build* methods, which fill the shared message, enum and method tables.
 * Resolve then rewrites every type reference in those tables to a full name. Encode only works
 * after that step, because Serialize looks field types up by their full names. Serialize walks the
 * JSON, dispatches to Single, Repeated, Map or the built-in well-known encoders, and writes tags,
 * varints and length-delimited blocks into MemoryStream buffers.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>
/// Schemat zapisany w pliku <c>.proto</c> z dokładnością potrzebną do wysłania
/// żądania: pakiety, wiadomości (z obsługą <c>oneof</c>), enumeracje, usługi
/// i RPC.
/// </summary>
/// <remarks>
/// Typy well-known <c>google.protobuf</c> (wrappery, <c>Timestamp</c>,
/// <c>Duration</c>, <c>FieldMask</c>, <c>Struct</c>, <c>Value</c>,
/// <c>ListValue</c>, <c>Empty</c>) są wbudowane, więc ich pliki nie muszą
/// być dostępne.
/// </remarks>
public sealed class ProtoSchema
{
    /// <summary>
    /// Message descriptors keyed by full dotted name without a leading dot. A second definition of
    /// the same name is rejected by BuildMessage.
    /// </summary>
    private readonly Dictionary<string, MessageDescriptor> _messages = new(StringComparer.Ordinal);
    /// <summary>
    /// Enum descriptors keyed by full name. Unlike messages, a repeated name silently replaces the
    /// earlier enum.
    /// </summary>
    private readonly Dictionary<string, EnumDescriptor> _enums = new(StringComparer.Ordinal);
    /// <summary>
    /// RPC methods in declaration order across all loaded files. Resolve replaces each entry so its
    /// input and output types become full names.
    /// </summary>
    private readonly List<ProtoMethod> _methods = new();
    /// <summary>
    /// Imports that could not be found on disk. They are only used as a hint in unknown-type
    /// errors. Files under google/protobuf are never recorded here.
    /// </summary>
    private readonly List<string> _missingImports = new();

    /// <summary>
    /// Exposes the resolved methods, which are complete only after Load or Parse has returned.
    /// </summary>
    public IReadOnlyList<ProtoMethod> Methods => _methods;

    /// <summary>Wczytuje <c>.proto</c> razem z jego bezpośrednimi i pośrednimi importami.</summary>
    public static ProtoSchema Load(string path, IEnumerable<string>? importFolders = null)
    {
        // A missing root file is a configuration error. A missing import, by contrast, is only
        // recorded and never fails loading on its own.
        if (!File.Exists(path)) { throw new IntegrationConfigException(Localizer.T("Proto file '{0}' does not exist.", path)); }
        var schema = new ProtoSchema();
        var roots = new List<string>();
        // Collects the file's own directory and its ancestors as import roots, at most 8 of them.
        // For /a/b/c/x.proto this gives /a/b/c, /a/b, /a and /.
        for (string? d = Path.GetDirectoryName(Path.GetFullPath(path)); d is not null && roots.Count < 8; d = Path.GetDirectoryName(d))
        {
            roots.Add(d);
        }
        // Extra import folders come after the ancestor directories, so an ancestor wins when both
        // contain the same relative path. Blank entries are dropped and the rest are trimmed.
        roots.AddRange((importFolders ?? Array.Empty<string>())
            .Where(f => f.Trim().Length > 0)
            .Select(f => f.Trim()));
        // The set compares paths case-insensitively, so a file reached by two import chains or by
        // a cycle is parsed only once.
        schema.LoadFile(Path.GetFullPath(path), roots, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        // Resolution must run after every file is parsed, because a type may be defined in a file
        // loaded later than the one using it.
        schema.Resolve();
        return schema;
    }

    /// <summary>Wczytuje schemat z samego tekstu (importy nie są rozwiązywane).</summary>
    public static ProtoSchema Parse(string text)
    {
        var schema = new ProtoSchema();
        // Imports cannot be followed without a file system, so each one is treated as missing,
        // except google/protobuf ones, which MissingImport ignores.
        foreach (string import in schema.ParseFile(text, "<text>")) { schema.MissingImport(import); }
        schema.Resolve();
        return schema;
    }

    private void LoadFile(string path, List<string> roots, HashSet<string> loaded)
    {
        // Returns early when the path is already loaded, which stops import cycles and duplicate
        // message errors.
        if (!loaded.Add(path)) { return; }
        string text;
        // I/O and permission failures become configuration errors that name the file. Other
        // exceptions pass through unchanged.
        try { text = File.ReadAllText(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new IntegrationConfigException(Localizer.T("Proto file '{0}' cannot be read ({1}).", path, ex.Message)); }
        foreach (string import in ParseFile(text, Path.GetFileName(path)))
        {
            // Looks for the import first next to the importing file, then in each root in order,
            // and takes the first path that exists. Forward slashes in the import string are
            // converted to the platform separator.
            string? file = roots.Prepend(Path.GetDirectoryName(path)!).Select(r => Path.Combine(r, import.Replace('/', Path.DirectorySeparatorChar))).FirstOrDefault(File.Exists);
            // Loads imports depth-first, each with the same root list and loaded set.
            if (file is not null) { LoadFile(Path.GetFullPath(file), roots, loaded); }
            else { MissingImport(import); }
        }
    }

    // standardowe typy google/protobuf*.proto rozwiązywane są na wbudowane listy WellKnown i Wrappers
    private void MissingImport(string import)
    {
        // Only non-google imports are recorded. Their google/protobuf types resolve from the
        // built-in Wrappers and WellKnown tables instead.
        if (!import.StartsWith("google/protobuf", StringComparison.Ordinal)) { _missingImports.Add(import); }
    }

    private List<string> ParseFile(string text, string fileName)
    {
        // One tokenizer per file, so the package and syntax settings below apply only to this
        // file's declarations.
        var tk = new ProtoTokenizer(text, fileName);
        var imports = new List<string>();
        string package = "";
        bool proto3 = false;
        // Each top-level statement is handled by one case. Any token not covered falls through to
        // the error after the switch.
        while (!tk.End)
        {
            string token = tk.Next();
            switch (token)
            {
                case ";":
                    continue;
                case "syntax":
                    tk.Expect("=");
                    // Anything except "proto2" counts as proto3. This flag later decides whether
                    // repeated scalars are packed by default.
                    proto3 = tk.ExpectString() != "proto2";
                    tk.Expect(";");
                    continue;
                case "edition":
                    tk.Expect("=");
                    tk.ExpectString();
                    // Editions files are treated like proto3, so their repeated numeric fields are
                    // also packed unless a field says otherwise.
                    proto3 = true;
                    tk.Expect(";");
                    continue;
                case "package":
                    package = tk.Next();
                    tk.Expect(";");
                    continue;
                case "import":
                    string? modifier = tk.Peek();
                    // The public and weak modifiers are consumed and ignored, so such imports load
                    // like plain ones.
                    if (modifier == "public" || modifier == "weak") { tk.Next(); }
                    imports.Add(tk.ExpectString());
                    tk.Expect(";");
                    continue;
                case "option":
                    // File options, including those with braced aggregate values, are skipped up
                    // to their closing semicolon.
                    tk.SkipValue();
                    continue;
                case "message":
                    BuildMessage(tk, package, proto3);
                    continue;
                case "enum":
                    BuildEnum(tk, package);
                    continue;
                case "service":
                    BuildService(tk, package);
                    continue;
                case "extend":
                    // Consumes the extended type's name, then skips the whole extension body.
                    // Extension fields are never added to any message.
                    tk.Next();
                    tk.SkipBlock();
                    continue;
            }
            // Reached only when no case matched. A case that handles its token leaves the loop
            // through continue.
            throw tk.Error(Localizer.T("Unsupported top-level token '{0}'.", token));
        }
        return imports;
    }

    /// <summary>
    /// Splits proto text into tokens with a one-token lookahead. A token is a quoted string with
    /// its quotes removed, a run of letters, digits, dots and underscores, or a single other
    /// character such as "=" or "{".
    /// </summary>
    private sealed class ProtoTokenizer(string text, string fileName)
    {
        private readonly string _text = text;
        private readonly string _fileName = fileName;
        private int _position;
        /// <summary>
        /// Holds the token read ahead by Peek or End until Next consumes it. Null means nothing is
        /// buffered.
        /// </summary>
        private string? _peeked;

        /// <summary>
        /// Filling the lookahead here means checking End never loses a token. A null read marks the
        /// end of the text.
        /// </summary>
        public bool End => (_peeked ?? (_peeked = Read())) is null;

        /// <summary>
        /// Reads at most once per token. Repeated Peek calls return the same buffered value.
        /// </summary>
        public string? Peek() => _peeked ??= Read();

        /// <summary>
        /// Running out of tokens here is always an error, so callers that loop on Peek end with a
        /// clear message instead of a null.
        /// </summary>
        public string Next()
        {
            string? token = Peek();
            if (token is null) { throw Error(Localizer.T("Unexpected end of proto file.")); }
            _peeked = null;
            return token;
        }

        public void Expect(string expected)
        {
            string actual = Next();
            if (actual != expected) { throw Error(Localizer.T("Expected '{0}', found '{1}'.", expected, actual)); }
        }

        public string ExpectString()
        {
            string token = Next();
            // Uses the flag that Read set for the token just taken. For "x" it passes, while an
            // identifier x fails even though both yield the same text.
            if (!_lastWasString) { throw Error(Localizer.T("Expected a string, found '{0}'.", token)); }
            return token;
        }

        /// <summary>
        /// Skips a statement up to the semicolon outside any braces. For `option (a) = { b: 1; };`
        /// the inner semicolon is ignored because depth is 1 there.
        /// </summary>
        public void SkipValue()
        {
            int depth = 0;
            for (; ; )
            {
                string token = Next();
                if (token == "{") { depth++; }
                else if (token == "}") { depth--; }
                else if (token == ";" && depth == 0) { break; }
            }
        }

        /// <summary>
        /// Skips a braced block, including nested blocks. The opening brace must be the very next
        /// token.
        /// </summary>
        public void SkipBlock()
        {
            Expect("{");
            int depth = 1;
            while (depth > 0)
            {
                string token = Next();
                if (token == "{") { depth++; }
                else if (token == "}") { depth--; }
            }
        }

        /// <summary>
        /// Counts newlines before the current position. After a lookahead, that position may
        /// already be past the token that caused the error.
        /// </summary>
        public IntegrationConfigException Error(string message)
        {
            int line = 1;
            for (int i = 0; i < _position && i < _text.Length; i++)
            {
                if (_text[i] == '\n') { line++; }
            }
            return new(Localizer.T("Proto file '{0}', line {1}: {2}", _fileName, line, message));
        }

        /// <summary>
        /// Reset at the start of every Read and set only when a quoted literal is returned.
        /// </summary>
        private bool _lastWasString;

        /// <summary>
        /// Returns null at end of text. Whitespace, a byte-order mark, line comments and block
        /// comments between tokens are skipped first.
        /// </summary>
        private string? Read()
        {
            _lastWasString = false;
            while (_position < _text.Length)
            {
                char c = _text[_position];
                if (char.IsWhiteSpace(c) || c == '\uFEFF') { _position++; continue; }
                // A line comment runs to the next newline, or to the end of text when none
                // follows.
                if (c == '/' && _position + 1 < _text.Length && _text[_position + 1] == '/')
                {
                    int end = _text.IndexOf('\n', _position);
                    _position = end < 0 ? _text.Length : end + 1;
                    continue;
                }
                // An unclosed block comment swallows the rest of the text, so Read then returns
                // end of input.
                if (c == '/' && _position + 1 < _text.Length && _text[_position + 1] == '*')
                {
                    int end = _text.IndexOf("*/", _position + 2, StringComparison.Ordinal);
                    _position = end < 0 ? _text.Length : end + 2;
                    continue;
                }
                break;
            }
            if (_position >= _text.Length) { return null; }

            int start = _position;
            char first = _text[_position];
            // Either quote character opens a string, and the same character must close it.
            if (first == '"' || first == '\'')
            {
                var value = new StringBuilder();
                _position++;
                while (_position < _text.Length && _text[_position] != first)
                {
                    // A backslash just keeps the next character literally. The text \" yields a
                    // quote, and \n yields the letter n, not a newline.
                    if (_text[_position] == '\\' && _position + 1 < _text.Length) { _position++; }
                    value.Append(_text[_position++]);
                }
                // Hitting the end of text before the closing quote is an error.
                if (_position >= _text.Length) { throw Error(Localizer.T("Unterminated string literal.")); }
                _position++;
                _lastWasString = true;
                return value.ToString();
            }
            // Numbers, dotted names and leading-dot references like .pkg.Type all come out as one
            // token. This is why "-5" arrives as "-" followed by "5".
            if (char.IsLetterOrDigit(first) || first == '.' || first == '_')
            {
                while (_position < _text.Length && (char.IsLetterOrDigit(_text[_position]) || _text[_position] == '.' || _text[_position] == '_'))
                {
                    _position++;
                }
                return _text[start.._position];
            }
            // Any other character, such as punctuation, is its own one-character token.
            _position++;
            return first.ToString();
        }
    }

    /// <summary>
    /// Parses a message body and records it under its full name. Nested messages and enums are
    /// qualified with this message's full name, so Inner in pkg.Outer becomes pkg.Outer.Inner.
    /// </summary>
    private void BuildMessage(ProtoTokenizer tk, string package, bool proto3)
    {
        // Qualify is applied to the declared name only. Package here may already be an enclosing
        // message's full name when the call is recursive.
        string name = Qualify(package, tk.Next());
        var fields = new List<ProtoField>();
        tk.Expect("{");
        // Peek is used so the closing brace is left for the Expect after the loop.
        while (tk.Peek() != "}")
        {
            string token = tk.Next();
            switch (token)
            {
                case ";":
                    continue;
                case "message":
                    // The nested message inherits this file's syntax flag and is registered in
                    // _messages before the outer one.
                    BuildMessage(tk, name, proto3);
                    continue;
                case "enum":
                    BuildEnum(tk, name);
                    continue;
                case "option":
                case "reserved":
                case "extensions":
                    // Options, reserved ranges and extension ranges are skipped whole. They have
                    // no effect on encoding.
                    tk.SkipValue();
                    continue;
                case "extend":
                    // Nested extend blocks are skipped the same way as top-level ones.
                    tk.Next();
                    tk.SkipBlock();
                    continue;
                case "group":
                    throw tk.Error("Groups are not supported.");
                case "oneof":
                    tk.Next();
                    tk.Expect("{");
                    // Oneof members become ordinary optional fields of the message. Nothing stops
                    // JSON from setting two members of the same oneof.
                    while (tk.Peek() != "}")
                    {
                        string oneofToken = tk.Next();
                        if (oneofToken == ";") { continue; }
                        if (oneofToken == "option") { tk.SkipValue(); continue; }
                        // The first token already read is the member's type, since oneof members
                        // have no label.
                        fields.Add(ReadField(tk, oneofToken, false, false));
                    }
                    tk.Expect("}");
                    continue;
                case "map":
                    // A field whose type is literally named map and is not followed by "<" falls
                    // out of the switch and is read as an ordinary field.
                    if (tk.Peek() != "<") { break; }
                    tk.Expect("<");
                    string keyType = tk.Next();
                    tk.Expect(",");
                    string valueType = tk.Next();
                    tk.Expect(">");
                    // Map fields are marked repeated and carry "map" as their type, while the key
                    // and value types are kept separately. Resolve leaves the type alone and
                    // resolves only the value type.
                    var mapField = ReadField(tk, "map", true, false);
                    fields.Add(mapField with { MapKeyType = keyType, MapValueType = valueType });
                    continue;
                case "repeated":
                    fields.Add(ReadField(tk, tk.Next(), true, false));
                    continue;
                case "required":
                    fields.Add(ReadField(tk, tk.Next(), false, true));
                    continue;
                case "optional":
                    fields.Add(ReadField(tk, tk.Next(), false, false));
                    continue;
            }
            // Fields without a label end up here, and so do map-named types whose case used break.
            fields.Add(ReadField(tk, token, false, false));
        }
        tk.Expect("}");
        // A duplicate full name is an error even when it comes from a different file.
        if (!_messages.TryAdd(name, new MessageDescriptor(name, fields, proto3))) { throw tk.Error(Localizer.T("Duplicate message type '{0}'.", name)); }
    }

    /// <summary>
    /// Reads the part after the type: name, "=", number, an optional [..] option list and ";". Only
    /// the packed and json_name options are interpreted.
    /// </summary>
    private static ProtoField ReadField(ProtoTokenizer tk, string type, bool repeated, bool required)
    {
        if (type == "group") { throw tk.Error(Localizer.T("'group' fields are not supported.")); }
        string name = tk.Next();
        tk.Expect("=");
        // Field numbers must parse as positive decimal int. Zero, negatives and hex text are
        // rejected.
        if (!int.TryParse(tk.Next(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) || number <= 0)
        {
            throw tk.Error(Localizer.T("Message field '{0}' has an invalid number.", name));
        }

        // Null means no packed option was given, so Repeated falls back to the file's syntax
        // default.
        bool? packed = null;
        string jsonName = JsonPropertyName(name);
        // Options are optional, and a field without them goes straight to the semicolon.
        if (tk.Peek() == "[")
        {
            tk.Next();
            // Tracks nesting of braces and brackets inside the option list. This way only
            // top-level packed and json_name keys are read, and the list ends at the bracket where
            // depth is zero.
            int options = 0;
            for (; ; )
            {
                string token = tk.Next();
                if (token == "{" || token == "[") { options++; }
                else if (token == "}") { options--; }
                else if (token == "]") { if (options == 0) { break; } options--; }
                else if (options == 0 && token == "packed" && tk.Peek() == "=")
                {
                    tk.Next();
                    // Any value other than the literal true, for example false, turns packing off.
                    packed = tk.Next() == "true";
                }
                else if (options == 0 && token == "json_name" && tk.Peek() == "=")
                {
                    tk.Next();
                    // An explicit json_name replaces the computed camelCase name and must be a
                    // quoted string.
                    jsonName = tk.ExpectString();
                }
            }
        }
        tk.Expect(";");
        return new ProtoField(name, jsonName, number, type, repeated, required, packed, null, null);
    }

    /// <summary>
    /// Converts snake_case to lowerCamelCase by dropping underscores and upper-casing the next
    /// character. "foo_bar_baz" becomes "fooBarBaz", "a__b" becomes "aB", and a trailing underscore
    /// is simply dropped.
    /// </summary>
    private static string JsonPropertyName(string name)
    {
        var sb = new StringBuilder(name.Length);
        bool upper = false;
        foreach (char c in name)
        {
            if (c == '_') { upper = true; continue; }
            sb.Append(upper ? char.ToUpperInvariant(c) : c);
            upper = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads enum constants into a name-to-number table and registers it under the full enum name.
    /// </summary>
    private void BuildEnum(ProtoTokenizer tk, string package)
    {
        string name = Qualify(package, tk.Next());
        var values = new Dictionary<string, int>(StringComparer.Ordinal);
        tk.Expect("{");
        while (tk.Peek() != "}")
        {
            string token = tk.Next();
            if (token == ";") { continue; }
            if (token == "option" || token == "reserved") { tk.SkipValue(); continue; }
            tk.Expect("=");
            string numberText = tk.Next();
            // The tokenizer emits "-" separately, so it is joined back onto the digits: "-" and
            // "1" become "-1".
            if (numberText == "-") { numberText += tk.Next(); }
            int number;
            // Hex values such as 0x10 are parsed in base 16. Other text must be a decimal int, or
            // the enum is rejected.
            if (numberText.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) { number = Convert.ToInt32(numberText, 16); }
            else if (!int.TryParse(numberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) { throw tk.Error(Localizer.T("Enum value '{0}' has an invalid number.", token)); }
            // A repeated constant name keeps the last number given.
            values[token] = number;
            // Consumes any [..] value options together with the terminating semicolon.
            tk.SkipValue();
        }
        tk.Expect("}");
        // Assigning by key rather than TryAdd lets a later enum with the same full name replace
        // the earlier one.
        _enums[name] = new EnumDescriptor(name, values);
    }

    /// <summary>
    /// Records each rpc with its request and response types kept in raw form. Resolve qualifies
    /// them later, once every file has been read.
    /// </summary>
    private void BuildService(ProtoTokenizer tk, string package)
    {
        string service = Qualify(package, tk.Next());
        tk.Expect("{");
        while (tk.Peek() != "}")
        {
            string token = tk.Next();
            // Semicolons and service-level options are skipped. Any other token except rpc is an
            // error.
            if (token == ";" || token == "option") { if (token == "option") { tk.SkipValue(); } continue; }
            if (token != "rpc") { throw tk.Error(Localizer.T("Unsupported token '{0}' in service '{1}'.", token, service)); }
            string methodName = tk.Next();
            // Reads "(Type)" or "(stream Type)". The stream flag records client or server
            // streaming for callers.
            var (input, clientStreaming) = ReadStreamRef(tk);
            if (tk.Next() != "returns") { throw tk.Error(Localizer.T("Expected 'returns' after method '{0}'.", methodName)); }
            var (output, serverStreaming) = ReadStreamRef(tk);
            // An rpc ends either with a body of options, which is skipped, or with a semicolon.
            if (tk.Peek() == "{") { tk.SkipBlock(); } else { tk.Expect(";"); }
            _methods.Add(new ProtoMethod(
                service, methodName, Reference(input, package), Reference(output, package),
                clientStreaming, serverStreaming));
        }
        tk.Expect("}");
    }

    /// <summary>
    /// Reads a parenthesized type reference and returns it with its stream flag.
    /// </summary>
    private static (string Type, bool Stream) ReadStreamRef(ProtoTokenizer tk)
    {
        tk.Expect("(");
        string type = tk.Next();
        // "stream" immediately followed by ")" is treated as a type named stream, not as the
        // keyword.
        bool stream = type == "stream" && tk.Peek() != ")";
        if (stream) { type = tk.Next(); }
        tk.Expect(")");
        return (type, stream);
    }

    // nazwa względna zapamiętuje pakiet, w którym wystąpiła, oddzielony znakiem \u0001
    private static string Reference(string type, string package) => type.StartsWith('.') ? type : package + "\u0001" + type;

    /// <summary>
    /// With no package or enclosing scope the name stays as written. Otherwise it becomes
    /// scope.name.
    /// </summary>
    private static string Qualify(string package, string name) => package.Length == 0 ? name : package + "." + name;

    // ------------------------------------------------------------------
    // Wiązanie referencji typów: pola i wartości map dostają pełne nazwy
    // typów, a ProtoMethod.InputType/OutputType - pełne nazwy bez kropki
    // na początku.
    // ------------------------------------------------------------------

    private void Resolve()
    {
        // Runs over a snapshot of the values. Only entries in each Fields list are replaced, while
        // the dictionary itself stays as it is.
        foreach (MessageDescriptor message in _messages.Values.ToList())
        {
            for (int i = 0; i < message.Fields.Count; i++)
            {
                ProtoField f = message.Fields[i];
                // The message's own full name is the starting scope, so a type nested in the
                // message is found before a same-named type in its package.
                message.Fields[i] = f with
                {
                    Type = f.IsMap ? f.Type
                        : Resolve(f.Type, message.FullName, message.FullName, f.Name),
                    MapValueType = f.MapValueType is null ? null
                        : Resolve(f.MapValueType, message.FullName, message.FullName, f.Name),
                };
            }
        }
        // Method references are resolved after the message fields, using the method's full name as
        // the error context.
        for (int i = 0; i < _methods.Count; i++)
        {
            ProtoMethod m = _methods[i];
            _methods[i] = m with
            {
                InputType = NormalizeReference(m.InputType, m.FullName),
                OutputType = NormalizeReference(m.OutputType, m.FullName),
            };
        }
    }

    // referencja metody to pełna nazwa z kropką na początku albo
    // `pakiet\u0001Nazwa` zapisane przez Reference
    private string NormalizeReference(string reference, string context)
    {
        // An absolute reference like .pkg.Req is looked up exactly, with no scope search.
        if (reference.StartsWith('.')) { return Resolve(reference, "", context, ""); }
        string[] parts = reference.Split('\u0001');
        return Resolve(parts[1], parts[0], context, "");
    }

    /// <summary>
    /// Returns a known full name for a type reference, or throws an IntegrationConfigException that
    /// names the type, its location and any missing imports. Scalars come back unchanged.
    /// </summary>
    private string Resolve(string type, string package, string context, string role)
    {
        // typy skalarne nie wymagają rozwiązania
        if (Scalars.Contains(type)) { return type; }

        // A leading dot means a fully qualified name. If it is unknown it falls through to the
        // error below, without any scope search.
        if (type.StartsWith('.'))
        {
            if (Known(type[1..])) { return type[1..]; }
        }
        else
        {
            // szukanie od najgłębszego zakresu aż do zakresu głównego
            string scope = package;
            // Tries the innermost scope first and drops one dotted segment per step. For type Foo
            // in scope a.b.Msg the candidates are a.b.Msg.Foo, a.b.Foo, a.Foo and finally Foo.
            while (true)
            {
                string candidate = Qualify(scope, type);
                if (Known(candidate)) { return candidate; }
                if (scope.Length == 0) { break; }
                // Stops after trying the empty scope, so a top-level name is the last candidate
                // checked.
                scope = scope.Contains('.') ? scope[..scope.LastIndexOf('.')] : "";
            }
        }
        // Field errors name the field and the message. Method errors carry only the method's full
        // name as context.
        string where = role.Length > 0 ? Localizer.T("field '{0}' of '{1}'", role, context) : context;
        // brakujące importy są podawane jako wskazówka
        string hint = _missingImports.Count > 0 ? Localizer.T(" Missing import(s): {0}.", string.Join(", ", _missingImports)) : "";
        throw new IntegrationConfigException(Localizer.T("Proto file refers to unknown type '{0}' (in {1}).{2}", type.TrimStart('.'), where, hint));
    }

    /// <summary>
    /// Covers parsed messages and enums as well as the built-in google.protobuf names, so those
    /// names resolve without their files.
    /// </summary>
    private bool Known(string full) => _messages.ContainsKey(full) || _enums.ContainsKey(full)
        || WellKnown.Contains(full) || Wrappers.ContainsKey(full);

    /// <summary>
    /// Szuka metody po jej pełnej nazwie lub po nazwie
    /// <c>pakiet.Usługa.Metoda</c>.
    /// </summary>
    public ProtoMethod? FindMethod(string name)
    {
        // Leading slashes are removed, so "/pkg.Svc/Call" is compared as "pkg.Svc/Call".
        string text = name.Trim().TrimStart('/');
        // Exact FullName matches are tried first. If none is found, the "Service.Name" form is
        // compared, where Service is already package-qualified.
        return _methods.FirstOrDefault(m => m.FullName == text)
            ?? _methods.FirstOrDefault(m => m.Service + "." + m.Name == text);
    }

    /// <summary>Nazwy pól wiadomości; dla nieznanego typu lista jest pusta.</summary>
    public IReadOnlyList<string> FieldNames(string messageType)
        => _messages.TryGetValue(messageType, out MessageDescriptor? message)
            ? message.Fields.Select(f => f.Name).ToList()
            : new List<string>();

    /// <summary>
    /// Koduje JSON do bajtów wiadomości protobuf wskazanego typu na podstawie
    /// wczytanego schematu.
    /// </summary>
    public byte[] Encode(string messageType, JsonObject json)
    {
        // The whole message is built in memory and copied out as one array.
        var output = new MemoryStream();
        Serialize(output, messageType, json, "");
        return output.ToArray();
    }

    /// <summary>
    /// Writes the JSON value as the body of messageType, without an outer tag. Path is the dotted
    /// JSON location used as an error prefix, empty at the root.
    /// </summary>
    private void Serialize(MemoryStream output, string messageType, JsonNode? json, string path)
    {
        // wrapper: wartość z pola `value` albo sama wartość, zapisana jako pole 1
        if (Wrappers.TryGetValue(messageType, out string? wrapper))
        {
            // Wrappers accept either {"value": x} or a bare x. A null or missing value writes
            // nothing, which leaves an empty wrapper.
            if (json is JsonObject wrapped) { json = wrapped["value"]; }
            if (json is not null) { Write(output, 1, wrapper, json, path, false); }
            return;
        }

        // Built-in google.protobuf types use their own JSON forms and never go through field
        // lookup.
        if (WellKnown.Contains(messageType)) { SerializeWellKnown(output, messageType, json, path); return; }
        if (!_messages.TryGetValue(messageType, out MessageDescriptor? message))
        {
            throw new FormatException(Localizer.T("{0}Message type '{1}' is not defined in the loaded proto schema.", Where(path), messageType));
        }
        if (json is not JsonObject node)
        {
            throw new FormatException(Localizer.T("{0}Message '{1}' requires a JSON object.", Where(path), messageType));
        }

        var seen = new HashSet<int>();
        // Fields are written in JSON property order, not field-number order.
        foreach (var (key, value) in node)
        {
            // A JSON key may use the proto field name or its JSON name, and the proto name is
            // checked first. For field user_id, both "user_id" and "userId" match.
            ProtoField? field = message.Fields.FirstOrDefault(f => f.Name == key)
                ?? message.Fields.FirstOrDefault(f => f.JsonName == key);
            if (field is null)
            {
                throw new FormatException(Localizer.T("{0}Message '{2}' has no field '{1}' (available: {3}).",
                    Where(path), key, messageType, string.Join(", ", message.Fields.Select(f => f.Name))));
            }
            // Null values are skipped and not marked as seen, so a required field given as null is
            // still reported as missing.
            if (value is null) { continue; }
            // Seen field numbers are used only for the required check after the loop.
            seen.Add(field.Number);
            string at = path.Length == 0 ? key : path + "." + key;
            // A map field is checked before the repeated flag, since map fields are also marked
            // repeated.
            if (field.IsMap) { Map(output, field, value, at); }
            else if (field.Repeated) { Repeated(output, field, value, message.Proto3, at); }
            else { Single(output, field.Number, field.Type, value, at); }
        }
        // Only the first absent required field is reported, because the throw ends the loop.
        foreach (ProtoField field in message.Fields.Where(f => f.Required && !seen.Contains(f.Number)))
        {
            throw new FormatException(Localizer.T("{0}Required field '{1}' of message '{2}' is missing.", Where(path), field.Name, messageType));
        }
    }

    private static string Where(string path) => path.Length == 0 ? "" : path + ": ";

    /// <summary>
    /// Encodes one tagged value: scalars directly, enums as varints, and anything else as a nested
    /// message written length-delimited.
    /// </summary>
    private void Single(MemoryStream output, int number, string type, JsonNode value, string path)
    {
        if (Scalars.Contains(type)) { Write(output, number, type, value, path, false); return; }
        // Enum values use wire type 0. A negative number is cast through ulong and so becomes a
        // 10-byte varint.
        if (_enums.TryGetValue(type, out EnumDescriptor? enumeration)) { Tag(output, number, 0); Varint(output, (ulong)Enum(enumeration, value, path)); return; }
        // The nested message is encoded first so its length is known before the length-delimited
        // header is written.
        using var inner = new MemoryStream();
        Serialize(inner, type, value, path);
        Bytes(output, number, inner.GetBuffer().AsSpan(0, (int)inner.Length));
    }

    /// <summary>
    /// Accepts a JSON array, or a single non-array value treated as a one-element list. Null
    /// elements are rejected, and each error names its index.
    /// </summary>
    private void Repeated(MemoryStream output, ProtoField field, JsonNode value, bool proto3, string path)
    {
        // A lone value like 5 for a repeated int32 field is handled like [5].
        var items = value is JsonArray array ? array.ToList() : [value];
        bool isEnum = _enums.TryGetValue(field.Type, out EnumDescriptor? enumeration);
        // Only numeric scalars, bool and enums can be packed. Strings, bytes and messages always
        // use one tagged entry per element.
        bool packable = isEnum
            || (Scalars.Contains(field.Type) && field.Type is not ("string" or "bytes"));
        // An explicit packed option wins. Otherwise proto3 and editions files pack and proto2
        // files do not.
        if (packable && (field.Packed ?? proto3))
        {
            var packed = new MemoryStream();
            for (int i = 0; i < items.Count; i++)
            {
                JsonNode item = items[i] ?? throw new FormatException(Localizer.T("{0}: element {1} cannot be null.", path, i));
                // Inside a packed block elements have no tags. Write is called with packed set, so
                // it skips its tag and the field number 0 passed here is never written.
                if (isEnum) { Varint(packed, (ulong)Enum(enumeration!, item, $"{path}[{i}]")); }
                else { Write(packed, 0, field.Type, item, $"{path}[{i}]", true); }
            }
            // An empty list writes nothing at all, not even an empty length-delimited block.
            if (packed.Length > 0) { Bytes(output, field.Number, packed.GetBuffer().AsSpan(0, (int)packed.Length)); }
            return;
        }
        // The unpacked form repeats the field tag before every element.
        for (int i = 0; i < items.Count; i++)
        {
            Single(output, field.Number, field.Type, items[i] ?? throw new FormatException(Localizer.T("{0}: element {1} cannot be null.", path, i)), $"{path}[{i}]");
        }
    }

    /// <summary>
    /// Writes each map entry as its own length-delimited message, with the key as field 1 and the
    /// value as field 2.
    /// </summary>
    private void Map(MemoryStream output, ProtoField field, JsonNode value, string path)
    {
        if (value is not JsonObject entries)
        {
            throw new FormatException(Localizer.T("{0}: map field requires a JSON object.", path));
        }
        // Entries keep the JSON object's order, and a null value is rejected.
        foreach (var (key, item) in entries)
        {
            if (item is null) { throw new FormatException(Localizer.T("{0}: map entry '{1}' must have a non-null value.", path, key)); }
            using var entry = new MemoryStream();
            // JSON keys are always strings, so Integer and Boolean parse them from text. A key
            // "42" works for an int32 map, and "true" for a bool map.
            Write(entry, 1, field.MapKeyType!, JsonValue.Create(key)!, path, false);
            // Values go through Single, so scalars, enums and nested messages are all allowed as
            // map values.
            Single(entry, 2, field.MapValueType!, item, path + "." + key);
            Bytes(output, field.Number, entry.GetBuffer().AsSpan(0, (int)entry.Length));
        }
    }

    /// <summary>
    /// Maps JSON to an enum number. A string is tried first as a constant name, then as a decimal
    /// number, and any other JSON kind must be an integer within int range.
    /// </summary>
    private static int Enum(EnumDescriptor enumeration, JsonNode value, string path)
    {
        if (value.GetValueKind() == JsonValueKind.String)
        {
            string label = value.GetValue<string>();
            if (enumeration.Values.TryGetValue(label, out int number)) { return number; }
            // Numeric strings like "3" are accepted even when 3 is not a declared constant.
            if (int.TryParse(label, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) { return number; }
            throw new FormatException(Localizer.T("{0}: enum value '{1}' is not a '{2}' value ({3}).",
                path, label, enumeration.FullName, string.Join(", ", enumeration.Values.Keys)));
        }
        // Non-string values must be whole numbers. JSON 2.0 is accepted as 2, while 2.5 is
        // rejected.
        return (int)Integer(value, int.MinValue, int.MaxValue, path);
    }

    /// <summary>
    /// Encodes one scalar. When packed is true the tag is left out and only the raw value is
    /// written.
    /// </summary>
    private static void Write(MemoryStream output, int number, string type, JsonNode value, string path, bool packed)
    {
        // w bloku spakowanym elementy nie mają własnego tagu
        void Unpacked(int wireType)
        {
            // Called before the value bytes in each numeric case, so the tag, when written, comes
            // first.
            if (!packed) { Tag(output, number, wireType); }
        }

        // A shared scratch buffer for the little-endian fixed-width cases. The 32-bit cases write
        // only its first 4 bytes.
        Span<byte> number64 = stackalloc byte[8];
        switch (type)
        {
            case "int32": Unpacked(0); Varint(output, (ulong)(long)Integer(value, int.MinValue, int.MaxValue, path)); break;
            case "int64": Unpacked(0); Varint(output, (ulong)(long)Integer(value, long.MinValue, long.MaxValue, path)); break;
            case "uint32": Unpacked(0); Varint(output, (ulong)Integer(value, 0, uint.MaxValue, path)); break;
            case "uint64": Unpacked(0); Varint(output, (ulong)Integer(value, 0, ulong.MaxValue, path)); break;
            // ZigZag maps signed to unsigned so small magnitudes stay short: 0 becomes 0, -1
            // becomes 1, 1 becomes 2, and -2 becomes 3.
            case "sint32": Unpacked(0); { int i = (int)Integer(value, int.MinValue, int.MaxValue, path); Varint(output, (uint)((i << 1) ^ (i >> 31))); } break;
            case "sint64": Unpacked(0); { long i = (long)Integer(value, long.MinValue, long.MaxValue, path); Varint(output, (ulong)((i << 1) ^ (i >> 63))); } break;
            case "bool": Unpacked(0); Varint(output, Boolean(value, path) ? 1u : 0u); break;
            // Wire type 5 is the 4-byte fixed form and wire type 1 is the 8-byte form. Both are
            // written little-endian.
            case "fixed32": Unpacked(5); BinaryPrimitives.WriteUInt32LittleEndian(number64, (uint)Integer(value, 0, uint.MaxValue, path)); output.Write(number64[..4]); break;
            case "sfixed32": Unpacked(5); BinaryPrimitives.WriteInt32LittleEndian(number64, (int)Integer(value, int.MinValue, int.MaxValue, path)); output.Write(number64[..4]); break;
            case "float": Unpacked(5); BinaryPrimitives.WriteSingleLittleEndian(number64, (float)Number(value, path)); output.Write(number64[..4]); break;
            case "fixed64": Unpacked(1); BinaryPrimitives.WriteUInt64LittleEndian(number64, (ulong)Integer(value, 0, ulong.MaxValue, path)); output.Write(number64); break;
            case "sfixed64": Unpacked(1); BinaryPrimitives.WriteInt64LittleEndian(number64, (long)Integer(value, long.MinValue, long.MaxValue, path)); output.Write(number64); break;
            case "double": Unpacked(1); BinaryPrimitives.WriteDoubleLittleEndian(number64, Number(value, path)); output.Write(number64); break;
            // Numbers and booleans are accepted and encoded as their JSON text, so 5 becomes the
            // string "5".
            case "string": Bytes(output, number, Encoding.UTF8.GetBytes(Text(value, path))); break;
            case "bytes":
                // Bytes values are Base64 text. A decode failure is rethrown with the JSON path in
                // the message.
                try { Bytes(output, number, Convert.FromBase64String(Text(value, path))); }
                catch (FormatException) { throw new FormatException(Localizer.T("{0}: bytes value is not a valid Base64.", path)); }
                break;
            default: throw new FormatException(Localizer.T("{0}: cannot encode a value to type '{1}'.", path, type));
        }
    }

    /// <summary>
    /// Returns the raw string for JSON strings and the JSON text otherwise. Integer and Number use
    /// it for parsing.
    /// </summary>
    private static string Text(JsonNode value)
        => value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();

    /// <summary>
    /// Only strings, numbers and booleans can become text. Objects, arrays and null throw.
    /// </summary>
    private static string Text(JsonNode value, string path) => value.GetValueKind() switch
    {
        JsonValueKind.String => value.GetValue<string>(),
        JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.ToJsonString(),
        _ => throw new FormatException(Localizer.T("{0}: expected a string.", path)),
    };

    /// <summary>
    /// Parses a JSON number or numeric string as an exact decimal and checks it against min and
    /// max. "1e3" becomes 1000, "2.0" is accepted as 2, and "1.5" is rejected.
    /// </summary>
    private static decimal Integer(JsonNode value, decimal min, decimal max, string path)
    {
        // decimal keeps integers up to ulong.MaxValue exact, so the range checks below also work
        // for 64-bit values.
        if (value.GetValueKind() is not (JsonValueKind.String or JsonValueKind.Number) || !decimal.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal result)
            || result != decimal.Truncate(result))
        {
            throw new FormatException(Localizer.T("{0}: integer field requires a whole number, found '{1}'.", path, Short(value)));
        }
        // Range errors show the parsed value. For example 300 for a uint32 passes, while -1 fails.
        if (result < min || result > max) { throw new FormatException(Localizer.T("{0}: integer '{1}' is out of range.", path, result)); }
        return result;
    }

    /// <summary>
    /// Accepts JSON numbers and numeric strings. Strings such as "NaN" are left to double.TryParse.
    /// </summary>
    private static double Number(JsonNode value, string path)
    {
        if (value.GetValueKind() is JsonValueKind.String or JsonValueKind.Number && double.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out double result)) { return result; }
        throw new FormatException(Localizer.T("{0}: expected a number, found '{1}'.", path, Short(value)));
    }

    /// <summary>
    /// Accepts JSON booleans and also strings such as "true" or "False", since bool.TryParse
    /// ignores case.
    /// </summary>
    private static bool Boolean(JsonNode value, string path) => value.GetValueKind() switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String when bool.TryParse(value.GetValue<string>(), out bool result) => result,
        _ => throw new FormatException(Localizer.T("{0}: expected a boolean, found '{1}'.", path, Short(value))),
    };

    /// <summary>
    /// Keeps error messages short by cutting the JSON text to 40 characters and adding "...".
    /// </summary>
    private static string Short(JsonNode node)
    {
        string text = node.ToJsonString();
        return text is null || text.Length <= 40 ? node.ToJsonString() : text[..40] + "...";
    }

    /// <summary>
    /// Encodes the supported google.protobuf types from their usual JSON forms, without any schema
    /// definition.
    /// </summary>
    private void SerializeWellKnown(MemoryStream output, string type, JsonNode? json, string path)
    {
        switch (type)
        {
            case "google.protobuf.Empty":
                return;
            case "google.protobuf.Timestamp":
            {
                // An object form {"seconds":..,"nanos":..} is taken as is, without checking
                // ranges.
                if (json is JsonObject parts) { WriteSecondsNanos(output, parts, path); return; }
                if (json is null || json.GetValueKind() != JsonValueKind.String
                    || !DateTimeOffset.TryParse(json.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset moment))
                {
                    throw new FormatException(Localizer.T("{0}: Timestamp requires an RFC 3339 string.", path));
                }
                // Counts 100-nanosecond ticks since the Unix epoch, then splits them into whole
                // seconds and a tick remainder.
                long seconds = Math.DivRem(moment.UtcTicks - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero).UtcTicks, 10_000_000L, out long remainder);
                // Floors toward negative infinity so nanos stay non-negative. Ticks of -5 give
                // seconds 0 and remainder -5, which becomes seconds -1 and remainder 9_999_995.
                if (remainder < 0)
                {
                    seconds--;
                    remainder += 10_000_000L;
                }
                // Each tick is 100 ns. For example, a remainder of 9_999_995 gives 999_999_500
                // nanos.
                WriteSecondsNanos(output, seconds, (int)(remainder * 100));
                return;
            }
            case "google.protobuf.Duration":
            {
                if (json is JsonObject parts) { WriteSecondsNanos(output, parts, path); return; }
                string text = json is not null && json.GetValueKind() == JsonValueKind.String ? json.GetValue<string>() : "";
                // Requires a decimal number of seconds followed by "s". Anything else, including a
                // missing value, gives the same error.
                if (!text.EndsWith('s') || !decimal.TryParse(text[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out decimal total))
                {
                    throw new FormatException(Localizer.T("{0}: Duration requires a string such as '1.5s'.", path));
                }
                decimal whole = decimal.Truncate(total);
                // Both parts keep the sign of the input. "1.5s" gives 1 and 500_000_000, and
                // "-1.5s" gives -1 and -500_000_000.
                WriteSecondsNanos(output, (long)whole, (int)((total - whole) * 1_000_000_000));
                return;
            }
            case "google.protobuf.FieldMask":
                if (json is null || json.GetValueKind() != JsonValueKind.String)
                {
                    throw new FormatException(Localizer.T("{0}: FieldMask requires a string.", path));
                }
                // Each non-empty comma-separated path becomes one repeated string in field 1, so
                // "a, b,,c" yields a, b and c.
                foreach (string part in json.GetValue<string>().Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToArray())
                {
                    Bytes(output, 1, Encoding.UTF8.GetBytes(part));
                }
                return;
            case "google.protobuf.Struct":
                if (json is not JsonObject fields)
                {
                    throw new FormatException(Localizer.T("{0}: Struct requires a JSON object.", path));
                }
                // Each property becomes one entry of the fields map in field 1. An entry holds the
                // key in field 1 and the encoded Value in field 2.
                foreach (var (key, item) in fields)
                {
                    var entry = new MemoryStream();
                    Bytes(entry, 1, Encoding.UTF8.GetBytes(key));
                    var inner = new MemoryStream();
                    SerializeWellKnown(inner, "google.protobuf.Value", item, path + "." + key);
                    Bytes(entry, 2, inner.GetBuffer().AsSpan(0, (int)inner.Length));
                    // Entries are written one per property, in JSON order.
                    Bytes(output, 1, entry.GetBuffer().AsSpan(0, (int)entry.Length));
                }
                return;
            case "google.protobuf.ListValue":
                if (json is not JsonArray list)
                {
                    throw new FormatException(Localizer.T("{0}: ListValue requires a JSON array.", path));
                }
                // Each array element is encoded as a Value message in repeated field 1, and null
                // elements become null values.
                foreach (JsonNode? item in list)
                {
                    var inner = new MemoryStream();
                    SerializeWellKnown(inner, "google.protobuf.Value", item, path);
                    Bytes(output, 1, inner.GetBuffer().AsSpan(0, (int)inner.Length));
                }
                return;
            // Picks the Value member from the JSON kind: null in field 1, number in 2, string in
            // 3, bool in 4, object in 5 and array in 6.
            case "google.protobuf.Value":
            {
                Span<byte> number64 = stackalloc byte[8];
                // A missing node and JSON null both go to the null member.
                switch (json?.GetValueKind())
                {
                    case null:
                    case JsonValueKind.Null:
                        Tag(output, 1, 0);
                        Varint(output, 0);
                        return;
                    // Numbers are always written as doubles with wire type 1.
                    case JsonValueKind.Number:
                        Tag(output, 2, 1);
                        BinaryPrimitives.WriteDoubleLittleEndian(number64, Number(json!, path));
                        output.Write(number64);
                        return;
                    case JsonValueKind.String:
                        Bytes(output, 3, Encoding.UTF8.GetBytes(json!.GetValue<string>()));
                        return;
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        Tag(output, 4, 0);
                        Varint(output, json!.GetValueKind() == JsonValueKind.True ? 1u : 0u);
                        return;
                    case JsonValueKind.Object:
                    {
                        var inner = new MemoryStream();
                        SerializeWellKnown(inner, "google.protobuf.Struct", json, path);
                        Bytes(output, 5, inner.GetBuffer().AsSpan(0, (int)inner.Length));
                        return;
                    }
                    // Arrays are routed here. ListValue itself rejects any kind that is not an
                    // array.
                    default:
                    {
                        var inner = new MemoryStream();
                        SerializeWellKnown(inner, "google.protobuf.ListValue", json, path);
                        Bytes(output, 6, inner.GetBuffer().AsSpan(0, (int)inner.Length));
                        return;
                    }
                }
            }
        }
        // Reached by any WellKnown name with no case above, such as google.protobuf.Any.
        throw new FormatException(Localizer.T("{0}Cannot encode well-known type '{1}'.", Where(path), type));
    }

    /// <summary>
    /// Reads optional seconds and nanos properties, each defaulting to 0. Nanos must fit in an int.
    /// </summary>
    private static void WriteSecondsNanos(MemoryStream output, JsonObject json, string path)
    {
        JsonNode? secondsNode = json["seconds"];
        long seconds = secondsNode is not null ? (long)Integer(secondsNode, long.MinValue, long.MaxValue, path + ".seconds") : 0L;
        JsonNode? nanosNode = json["nanos"];
        int nanos = nanosNode is not null ? (int)Integer(nanosNode, int.MinValue, int.MaxValue, path + ".nanos") : 0;
        WriteSecondsNanos(output, seconds, nanos);
    }

    /// <summary>
    /// Zero values are omitted, so a zero Timestamp or Duration encodes as an empty message.
    /// </summary>
    private static void WriteSecondsNanos(MemoryStream output, long seconds, int nanos)
    {
        if (seconds != 0)
        {
            Tag(output, 1, 0);
            Varint(output, (ulong)seconds);
        }
        if (nanos != 0)
        {
            Tag(output, 2, 0);
            Varint(output, (ulong)nanos);
        }
    }

    /// <summary>
    /// The key is the field number shifted left by three, OR-ed with the wire type. Field 2 with
    /// wire type 2 gives 18.
    /// </summary>
    private static void Tag(MemoryStream output, int number, int wireType) => Varint(output, (ulong)number << 3 | (uint)wireType);

    /// <summary>
    /// Writes 7 bits per byte, lowest group first, with the high bit marking that more bytes
    /// follow. 300 becomes 0xAC 0x02.
    /// </summary>
    private static void Varint(MemoryStream output, ulong value)
    {
        for (; value >= 128; value >>= 7)
        {
            output.WriteByte((byte)(value | 128));
        }
        output.WriteByte((byte)value);
    }

    /// <summary>
    /// Writes a length-delimited field: the tag with wire type 2, the byte count as a varint, then
    /// the data.
    /// </summary>
    private static void Bytes(MemoryStream output, int number, ReadOnlySpan<byte> data)
    {
        Tag(output, number, 2);
        Varint(output, (ulong)data.Length);
        output.Write(data);
    }

    /// <summary>
    /// Scalar type names that need no resolution and that Write can encode directly.
    /// </summary>
    private static readonly HashSet<string> Scalars = new(StringComparer.Ordinal)
    {
        "double",
        "float",
        "int32",
        "int64",
        "uint32",
        "uint64",
        "sint32",
        "sint64",
        "fixed32",
        "fixed64",
        "sfixed32",
        "sfixed64",
        "bool",
        "string",
        "bytes",
    };

    /// <summary>
    /// Maps each wrapper message to the scalar type of its single value field 1.
    /// </summary>
    private static readonly Dictionary<string, string> Wrappers = new(StringComparer.Ordinal)
    {
        ["google.protobuf.DoubleValue"] = "double",
        ["google.protobuf.FloatValue"] = "float",
        ["google.protobuf.Int64Value"] = "int64",
        ["google.protobuf.UInt64Value"] = "uint64",
        ["google.protobuf.Int32Value"] = "int32",
        ["google.protobuf.UInt32Value"] = "uint32",
        ["google.protobuf.BoolValue"] = "bool",
        ["google.protobuf.StringValue"] = "string",
        ["google.protobuf.BytesValue"] = "bytes",
    };

    /// <summary>Typy well-known obsługiwane bez definicji w schemacie.</summary>
    private static readonly HashSet<string> WellKnown = new(StringComparer.Ordinal)
    {
        "google.protobuf.Timestamp",
        "google.protobuf.Duration",
        "google.protobuf.Empty",
        "google.protobuf.FieldMask",
        "google.protobuf.Struct",
        "google.protobuf.Value",
        "google.protobuf.ListValue",
        "google.protobuf.Any",
    };

    /// <summary>
    /// A parsed message. Fields is mutable so Resolve can replace entries in place, and Proto3 sets
    /// the default packing.
    /// </summary>
    private sealed record MessageDescriptor(string FullName, List<ProtoField> Fields, bool Proto3);

    /// <summary>
    /// A parsed enum, with constant names mapped to their numbers.
    /// </summary>
    private sealed record EnumDescriptor(string FullName, Dictionary<string, int> Values);
}
