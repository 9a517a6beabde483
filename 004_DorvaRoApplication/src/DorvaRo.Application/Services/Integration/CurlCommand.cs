using System.Text;
using DorvaRo.Domain.Entities;
using DorvaRo.Localization;

namespace DorvaRo.Application.Services.Integration;

/// <summary>Result of parsing a pasted curl command: the destination, its concealed values, the request body and any ignored flags.</summary>
/// <param name="Destination">Destination with the non-sensitive settings.</param>
/// <param name="Secrets">Concealed values, kept out of <see cref="Destination"/>.</param>
/// <param name="Body">Request body, or <see langword="null"/> when the command carried none.</param>
/// <param name="Ignored">Flags and values with no integration equivalent, such as form parts and output files.</param>
public sealed record CurlParseResult(IntegrationDestination Destination, Dictionary<string, string> Secrets, string? Body, List<string> Ignored);

/// <summary>Interchange with curl syntax: parses a pasted command into a destination, and renders one from a destination.</summary>
public static class CurlCommand
{
    /// <summary>Headers that carry an API key, so they map onto the API-key authentication type rather than a custom header.</summary>
    private static readonly HashSet<string> ApiKeyHeaders = new(StringComparer.OrdinalIgnoreCase) { "x-api-key", "api-key", "apikey", "key" };

    /// <summary>Flags that take no value.</summary>
    private static readonly HashSet<string> NoValueFlags = new(StringComparer.Ordinal)
    {
        "-k", "--insecure", "-L", "--location", "-i", "--include",
        "-s", "--silent", "-S", "--show-error", "-v", "--verbose", "--compressed", "--http1.1",
        "--http2", "--fail", "--fail-with-body", "-g", "--globoff",
        "-#", "--progress-bar"
    };

    /// <summary>Flags that take a value but have no integration equivalent, so they are listed and dropped.</summary>
    private static readonly HashSet<string> IgnoredWithValue = new(StringComparer.Ordinal)
    {
        "-o", "--output", "--max-redirs", "-x", "--proxy", "-U", "--proxy-user",
        "--resolve", "--connect-to", "-E", "--cert", "--key", "--cacert",
        "--cookie-jar", "--interface"
    };

    // -------------------------------------------------------------- parse --

    /// <summary>Parses a pasted curl command into a destination.</summary>
    /// <param name="command">The command text. Line continuations are accepted.</param>
    /// <returns>The parsed result; <see cref="CurlParseResult.Ignored"/> lists flags with no integration equivalent.</returns>
    /// <exception cref="FormatException">When the input is not a curl command or the URL is missing.</exception>
    public static CurlParseResult Parse(string command)
    {
        var tokens = SplitArguments(command);
        if (tokens.Count == 0 || (!tokens[0].Equals("curl", StringComparison.OrdinalIgnoreCase)
            && !tokens[0].EndsWith("curl", StringComparison.OrdinalIgnoreCase)))
        {
            throw new FormatException(Localizer.T("Application.Curl.NotCurl"));
        }

        string? url = null;
        string? method = null;
        string? body = null;
        string? credentials = null;
        var headers = new List<(string Name, string Value)>();
        var ignored = new List<string>();
        var formEncoded = false;
        var dataAsQuery = false;
        var json = false;
        int? requestTimeoutSeconds = null;

        for (var i = 1; i < tokens.Count; i++)
        {
            var token = tokens[i];

            // Split a short flag with its value attached, such as -XPOST, into the flag and a following value token.
            if (token.Length > 2 && token[0] == '-' && token[1] != '-' && "XHdbuAemF".Contains(token[1]))
            {
                tokens.Insert(i + 1, token[2..]);
                token = token[..2];
            }

            switch (token)
            {
                case "-X" or "--request": method = Arg(tokens, ref i, token).ToUpperInvariant(); break;
                case "-H" or "--header":
                    var header = Arg(tokens, ref i, token);
                    var colon = header.IndexOf(':');
                    if (colon > 0)
                    {
                        headers.Add((header[..colon].Trim(), header[(colon + 1)..].Trim()));
                    }
                    break;
                case "-d" or "--data" or "--data-raw" or "--data-binary" or "--data-ascii":
                    body = body is null ? Arg(tokens, ref i, token) : body + "&" + Arg(tokens, ref i, token);
                    formEncoded = true;
                    break;
                case "--data-urlencode":
                    body = body is null ? UrlEncodeData(Arg(tokens, ref i, token)) : body + "&" + UrlEncodeData(Arg(tokens, ref i, token));
                    formEncoded = true;
                    break;
                case "--json": body = Arg(tokens, ref i, token); json = true; break;
                case "--url": url = Arg(tokens, ref i, token); break;
                case "-u" or "--user": credentials = Arg(tokens, ref i, token); break;
                case "-G" or "--get": dataAsQuery = true; break;
                case "-A" or "--user-agent": headers.Add(("User-Agent", Arg(tokens, ref i, token))); break;
                case "-e" or "--referer": headers.Add(("Referer", Arg(tokens, ref i, token))); break;
                case "-b" or "--cookie": headers.Add(("Cookie", Arg(tokens, ref i, token))); break;
                case "--oauth2-bearer": headers.Add(("Authorization", "Bearer " + Arg(tokens, ref i, token))); break;
                case "--max-time" or "-m": requestTimeoutSeconds = (int)Math.Ceiling(double.TryParse(Arg(tokens, ref i, token), System.Globalization.CultureInfo.InvariantCulture, out var seconds) ? seconds : 30); break;
                case "-F" or "--form": ignored.Add(token + " " + Arg(tokens, ref i, token)); break;

                default:
                    if (NoValueFlags.Contains(token))
                    {
                        break;
                    }
                    if (IgnoredWithValue.Contains(token))
                    {
                        ignored.Add(token + " " + Arg(tokens, ref i, token));
                    }
                    else if (token.StartsWith('-'))
                    {
                        ignored.Add(token);
                    }
                    else if (url is null)
                    {
                        url = token;
                    }
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            throw new FormatException(Localizer.T("Application.Curl.NoUrl"));
        }
        if (!url.Contains("://", StringComparison.Ordinal))
        {
            url = "http://" + url;
        }

        var destination = new IntegrationDestination
        {
            Kind = IntegrationDestinationKind.Rest
        };
        var secrets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Query string, then data that -G moves into the query.
        var separator = url.IndexOf('?');
        if (separator >= 0)
        {
            destination.Query.AddRange(ParseFormBody(url[(separator + 1)..]));
            url = url[..separator];
        }
        if (dataAsQuery && body is not null)
        {
            destination.Query.AddRange(ParseFormBody(body));
            body = null;
        }

        method ??= body is null ? "GET" : "POST";
        destination.Settings["address"] = url;
        destination.Settings["method"] = method;
        destination.Settings["authentication"] = "none";
        if (requestTimeoutSeconds is > 0)
        {
            destination.Settings["timeout"] = Math.Min(requestTimeoutSeconds.Value, 600).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Plain http to a remote host is flagged on the destination.
        if (Uri.TryCreate(url.Split('{')[0], UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
        {
            destination.Settings["protocol"] = "httpdown";
        }

        var contentType = json ? "application/json" : (formEncoded ? "application/x-www-form-urlencoded" : null);
        foreach (var (name, headerValue) in headers)
        {
            if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase) && (headerValue.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) || headerValue.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)))
            {
                contentType = headerValue.Split(';')[0].Trim().ToLowerInvariant();
                continue;
            }
            if (name.Equals("Authorization", StringComparison.OrdinalIgnoreCase) && destination.Settings["authentication"] == "none")
            {
                if (headerValue.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    destination.Settings["authentication"] = "bearer";
                    secrets["identity"] = headerValue[7..].Trim();
                    continue;
                }
                if (headerValue.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)
                    && Basic(headerValue[6..].Trim()) is { } decoded)
                {
                    credentials = decoded;
                    continue;
                }
            }
            if (ApiKeyHeaders.Contains(name) && destination.Settings["authentication"] == "none")
            {
                destination.Settings["authentication"] = "apikey";
                destination.Settings["ApiKeyHeader"] = name;
                secrets["apiKey"] = headerValue;
            }
            else
            {
                destination.Headers.Add(new IntegrationNameValue { Name = name, Value = headerValue });
            }
        }
        if (credentials is not null && destination.Settings["authentication"] == "none")
        {
            var colon = credentials.IndexOf(':');
            destination.Settings["authentication"] = "basic";
            destination.Settings["BasicUser"] = colon < 0 ? credentials : credentials[..colon];
            if (colon >= 0)
            {
                secrets["password"] = credentials[(colon + 1)..];
            }
        }
        if (contentType is not null)
        {
            destination.Settings["contentType"] = contentType;
        }

        return new CurlParseResult(destination, secrets, body, ignored);
    }

    // -------------------------------------------------------------- build --

    /// <summary>Renders a destination as a curl command. Concealed values appear as a variable to be filled in by whoever runs it.</summary>
    /// <param name="secret">Returns the concealed value for a name, or null when it is not on record.</param>
    /// <param name="body">Unescaped body text, or null when there is none.</param>
    public static string Build(IntegrationDestination d, Func<string, string?> secret, string? body)
    {
        var method = d.Get("method", "POST").ToUpperInvariant();
        var style = d.Get("authentication", "none").ToLowerInvariant();
        var query = d.Query
            .Where(h => h.Name.Trim().Length > 0)
            .Select(h => (Name: h.Name.Trim(), Value: h.Value))
            .ToList();
        if (style == "apikeyquery")
        {
            query.Add((d.Get("ApiKeyHeader", "API-Key"), Secret("apiKey", secret)));
        }

        var address = d.Get("address", "") + (query.Count == 0 ? "" : "?" + string.Join("&", query.Select(p => EncodeQueryComponent(p.Name) + "=" + EncodeQueryComponent(p.Value))));
        var parts = new List<string> { "curl -X " + method, "--url " + Escape(address) };

        var isPost = method == "POST" || method == "PUT" || method == "PATCH";
        if (isPost)
        {
            parts.Add("--header " + Escape("Content-Type: " + d.Get("contentType", "application/json")));
        }
        foreach (var header in d.Headers.Where(h => h.Name.Trim().Length > 0))
        {
            parts.Add("--header " + Escape(header.Name.Trim() + ": " + header.Value));
        }
        switch (style)
        {
            case "basic": parts.Add("--user " + Escape(d.Get("BasicUser", "") + ":" + Secret("password", secret))); break;
            case "bearer": parts.Add("--header " + Escape("Authorization: Bearer " + Secret("identity", secret))); break;
            case "apikey": parts.Add("--header " + Escape(d.Get("ApiKeyHeader", "api-key") + ": " + Secret("apiKey", secret))); break;
            case "clientcert": parts.Add("--header " + Escape("X-Client-Certificate: {" + d.Get("certificate", "") + "}")); break;
        }

        var negotiation = d.Get("version", "");
        if (negotiation is not null and not "" && isPost)
        {
            parts.Add("--header " + Escape(negotiation + " "));
        }

        parts.Add("--max-time " + d.GetInt("timeout", 30));
        if (isPost && !string.IsNullOrWhiteSpace(body))
        {
            parts.Add("--data " + Escape(body.Trim()));
        }
        return string.Join(" \\\n  ", parts) + " --fail-with-body";
    }

    // -------------------------------------------------------------- internals --

    /// <summary>Double quotes a string for the shell, escaping the characters the shell interprets there; variables such as <c>${name}</c> inside it still expand.</summary>
    private static string Escape(string s)
    {
        var result = new StringBuilder("\"");
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            var variable = c == '$' ? VariableLength(s, i) : 0;
            if (variable > 0)
            {
                result.Append(s, i, variable);
                i += variable - 1;
                continue;
            }
            if (c is '"' or '\\' or '$' or '`')
            {
                result.Append('\\');
            }
            result.Append(c);
        }
        return result.Append('"').ToString();
    }

    /// <summary>Returns the length of a plain <c>${name}</c> variable reference starting at <paramref name="start"/>, or 0 when there is none.</summary>
    private static int VariableLength(string s, int start)
    {
        if (start + 3 >= s.Length || s[start + 1] != '{' || !(char.IsAsciiLetter(s[start + 2]) || s[start + 2] == '_'))
        {
            return 0;
        }
        for (var i = start + 3; i < s.Length; i++)
        {
            if (s[i] == '}')
            {
                return i - start + 1;
            }
            if (!char.IsAsciiLetterOrDigit(s[i]) && s[i] != '_')
            {
                return 0;
            }
        }
        return 0;
    }

    /// <summary>Encodes a --data-urlencode value: "content", "=content" or "name=content", where only the content is encoded.</summary>
    private static string UrlEncodeData(string s)
    {
        var equals = s.IndexOf('=');
        return equals < 0 ? EncodeQueryComponent(s) : (equals == 0 ? "" : s[..equals] + "=") + EncodeQueryComponent(s[(equals + 1)..]);
    }

    private static string EncodeQueryComponent(string s)
    {
        return Uri.EscapeDataString(s).Replace("!", "%21").Replace("'", "%27");
    }

    private static IEnumerable<IntegrationNameValue> ParseFormBody(string body) => body.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(part =>
    {
        var equals = part.IndexOf('=');
        return new IntegrationNameValue { Name = DecodeFormValue(equals < 0 ? part : part[..equals]), Value = equals < 0 ? "" : DecodeFormValue(part[(equals + 1)..]) };
    });

    /// <summary>Decodes base64 user:password credentials, so chained exports can be read back. Returns null when they are not base64.</summary>
    private static string? Basic(string credentials)
    {
        try
        {
            var text = Encoding.UTF8.GetString(Convert.FromBase64String(credentials));
            return text.Contains(':') ? text : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>Splits a command line like a POSIX shell: single quotes are literal, double quotes allow escapes, and line continuations are joined.</summary>
    /// <param name="input">Command text; <c>^</c> escapes follow cmd.exe semantics, which is what Windows exports use.</param>
    /// <returns>The argument list, without the shell quoting.</returns>
    /// <exception cref="FormatException">When a quote is left open.</exception>
    internal static List<string> SplitArguments(string input)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var active = false;

        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            if (c is '\\' or '^' or '`' && TryLineContinuation(input, i, out var length))
            {
                i += length;
                continue;
            }
            if (char.IsWhiteSpace(c))
            {
                if (active)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                    active = false;
                }
                continue;
            }
            active = true;

            if (c == '\'')
            {
                var close = input.IndexOf('\'', i + 1);
                if (close < 0)
                {
                    throw new FormatException(Localizer.T("Application.Curl.UnclosedQuote"));
                }
                current.Append(input, i + 1, close - i - 1);
                i = close;
                continue;
            }
            if (c == '"')
            {
                for (i++; i < input.Length && input[i] != '"'; i++)
                {
                    if (input[i] == '\\' && i + 1 < input.Length && input[i + 1] is '"' or '\\' or '$' or '`')
                    {
                        i++;
                    }
                    else if (input[i] == '^' && i + 1 < input.Length && input[i + 1] == '"')
                    {
                        i++;
                    }
                    current.Append(input[i]);
                }
                if (i >= input.Length)
                {
                    throw new FormatException(Localizer.T("Application.Curl.UnclosedQuote"));
                }
                continue;
            }
            if (c == '\\' && i + 1 < input.Length)
            {
                current.Append(input[++i]);
                continue;
            }
            if (c == '^' && i + 1 < input.Length && input[i + 1] is '"' or '&' or '<' or '>' or '^' or '|')
            {
                current.Append(input[++i]);
                continue;
            }
            current.Append(c);
        }
        if (active)
        {
            tokens.Add(current.ToString());
        }
        return tokens;
    }

    /// <summary>Recognises a line continuation: a backslash (POSIX), caret (Windows) or backtick (PowerShell) before a line break.</summary>
    /// <param name="length">Characters to skip to pass the break and any indentation after it.</param>
    private static bool TryLineContinuation(string input, int start, out int length)
    {
        var i = start + 1;
        while (i < input.Length && input[i] is ' ' or '\t')
        {
            i++;
        }
        if (i < input.Length && input[i] == '\r')
        {
            i++;
        }
        length = i - start;
        return i < input.Length && input[i] == '\n';
    }

    /// <summary>Returns the value that follows a flag, or fails, because a flag with no value means the command is malformed.</summary>
    private static string Arg(List<string> tokens, ref int i, string flag)
    {
        if (++i >= tokens.Count)
        {
            throw new FormatException(Localizer.T("Application.Curl.MissingValue", flag));
        }
        return tokens[i];
    }

    /// <summary>Looks up a concealed value and renders it as a shell variable when it cannot be resolved, so the command is still complete when rendered.</summary>
    private static string Secret(string name, Func<string, string?> secret)
    {
        var value = secret(name);
        return value is { Length: > 0 } ? value : "${" + name + "}";
    }

    /// <summary>Decodes a percent-escaped token, leaving it unchanged when the escapes are invalid rather than failing the whole paste.</summary>
    internal static string DecodeFormValue(string s)
    {
        try
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
        catch (UriFormatException)
        {
            return s;
        }
    }
}
