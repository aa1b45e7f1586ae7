// A stand-in for an InfluxDB 2.x server, for the tests and the example: InfluxDB 2.x itself can't be had here.
// It keeps one org, its buckets and their points in memory and serves what InfluxDB.Client sends for this
// library's calls: signin and signout, orgs and buckets, line-protocol writes, and Flux queries made of
// from, range, filter, sort and limit, answered as annotated CSV.
// Settings (command line or environment): Org, UserName, Password, Token.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace InfluxDB.Stub;

public static class StubServer
{
    public static void Main(string[] args) => Start(args).WaitForShutdown();

    public static WebApplication Start(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var config = app.Configuration;
        var store = new Store(config["Org"] ?? "org");
        var sessions = new ConcurrentDictionary<string, bool>();

        app.Use(async (context, next) =>
        {
            if (context.Request.Path.Value is "/api/v2/signin" or "/api/v2/signout"
                || (config["Token"] is { Length: > 0 } token && context.Request.Headers.Authorization == "Token " + token)
                || sessions.ContainsKey(context.Request.Cookies["session"] ?? ""))
                await next(context);
            else
                await Error(401, "unauthorized", "unauthorized access").ExecuteAsync(context);
        });

        app.MapPost("/api/v2/signin", (HttpContext context) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (config["UserName"] is not { Length: > 0 } user || config["Password"] is not { Length: > 0 } password ||
                !header.StartsWith("Basic ") || Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) != user + ":" + password)
                return Error(401, "unauthorized", "unauthorized access");

            var session = Guid.NewGuid().ToString("N");
            sessions[session] = true;
            context.Response.Cookies.Append("session", session);
            return Results.NoContent();
        });

        app.MapPost("/api/v2/signout", (HttpContext context) =>
        {
            sessions.TryRemove(context.Request.Cookies["session"] ?? "", out _);
            return Results.NoContent();
        });

        app.MapGet("/api/v2/orgs", (string? org) => Answer(() =>
        {
            store.CheckOrg(org);
            return Results.Json(new { orgs = new[] { new { id = store.OrgId, name = org } } });
        }));

        // Without a name this stub returns no buckets, because it lists only buckets whose name
        // equals the argument; InfluxDB lists all buckets in that case.
        app.MapGet("/api/v2/buckets", (string? name) => Results.Json(new { buckets = store.FindBuckets(name).Select(BucketJson) }));

        app.MapPost("/api/v2/buckets", async (HttpRequest request) =>
        {
            var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            return Answer(() => Results.Json(
                BucketJson(store.CreateBucket(body.GetProperty("orgID").GetString(), body.GetProperty("name").GetString() ?? "")),
                statusCode: 201));
        });

        app.MapPost("/api/v2/write", async (HttpRequest request, string? org, string? bucket, string? precision) =>
        {
            var lines = await new StreamReader(request.Body).ReadToEndAsync();
            return Answer(() =>
            {
                store.CheckOrg(org);
                store.Write(bucket ?? "", lines, precision);
                return Results.NoContent();
            });
        });

        app.MapPost("/api/v2/query", async (HttpRequest request, string? org) =>
        {
            var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            return Answer(() =>
            {
                store.CheckOrg(org);
                return Results.Text(store.Query(body.GetProperty("query").GetString() ?? ""), "text/csv");
            });
        });

        app.Start();
        return app;
    }

    static object BucketJson(Bucket bucket) =>
        new { id = bucket.Id, orgID = bucket.OrgId, name = bucket.Name, type = "user", retentionRules = Array.Empty<object>() };

    static IResult Error(int status, string code, string message) => Results.Json(new { code, message }, statusCode: status);

    static IResult Answer(Func<IResult> answer)
    {
        try
        {
            return answer();
        }
        catch (FormatException e)
        {
            return Error(400, "invalid", e.Message);
        }
        catch (KeyNotFoundException e)
        {
            return Error(404, "not found", e.Message);
        }
        catch (InvalidOperationException e)
        {
            return Error(422, "conflict", e.Message);
        }
    }
}

record Series(string Measurement, SortedDictionary<string, string> Tags, string Field)
{
    // InfluxDB orders series by their key: the measurement, then the tags by key, then the field.
    public string Key => string.Join("\0", [Measurement, .. Tags.SelectMany(x => new[] { x.Key, x.Value }), "\uffff", Field]);
}

record Row(Series Series, long Time, object Value)
{
    public object? this[string column] => column switch
    {
        "_measurement" => Series.Measurement,
        "_field" => Series.Field,
        "_time" => Time,
        "_value" => Value,
        _ => Series.Tags.GetValueOrDefault(column)
    };
}

record Bucket(string Id, string OrgId, string Name)
{
    public SortedDictionary<string, (Series Series, SortedDictionary<long, object> Points)> Series { get; } = new(StringComparer.Ordinal);
}

class Store(string orgName)
{
    readonly Dictionary<string, Bucket> buckets = new();

    public string OrgId { get; } = Guid.NewGuid().ToString("N")[..16];

    public void CheckOrg(string? org)
    {
        if (org != orgName)
            throw new KeyNotFoundException($"organization name \"{org}\" not found");
    }

    public List<Bucket> FindBuckets(string? name)
    {
        lock (buckets)
            return buckets.Values.Where(x => x.Name == name).ToList();
    }

    public Bucket CreateBucket(string? orgId, string name)
    {
        if (orgId != OrgId)
            throw new KeyNotFoundException($"organization \"{orgId}\" not found");

        lock (buckets)
        {
            if (buckets.ContainsKey(name))
                throw new InvalidOperationException($"bucket with name {name} already exists");
            return buckets[name] = new Bucket(Guid.NewGuid().ToString("N")[..16], orgId, name);
        }
    }

    Bucket GetBucket(string name) =>
        buckets.TryGetValue(name, out var bucket) ? bucket : throw new KeyNotFoundException($"bucket \"{name}\" not found");

    public void Write(string bucketName, string lines, string? precision)
    {
        long scale = precision switch
        {
            null or "ns" => 1,
            "us" => 1_000,
            "ms" => 1_000_000,
            "s" => 1_000_000_000,
            _ => throw new FormatException($"invalid precision \"{precision}\"")
        };

        lock (buckets)
        {
            var bucket = GetBucket(bucketName);
            foreach (var line in lines.Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.Trim().Length > 0 && !x.StartsWith('#')))
            {
                var parts = Split(line, ' ');
                var keys = Split(parts[0], ',');
                var pairs = keys.Skip(1).Concat(parts.Count > 1 ? Split(parts[1], ',') : []).Select(x => Split(x, '=')).ToList();
                if (parts.Count is < 2 or > 3 || keys[0].Length == 0 || pairs.Any(x => x.Count != 2))
                    throw new FormatException($"unable to parse '{line}'");

                var tags = new SortedDictionary<string, string>(StringComparer.Ordinal);
                foreach (var tag in pairs.Take(keys.Count - 1))
                    tags[Unescape(tag[0])] = Unescape(tag[1]);

                long time = parts.Count == 3
                    ? checked(long.Parse(parts[2], CultureInfo.InvariantCulture) * scale)
                    : (DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100;
                foreach (var field in pairs.Skip(keys.Count - 1))
                {
                    var series = new Series(Unescape(keys[0]), tags, Unescape(field[0]));
                    if (!bucket.Series.TryGetValue(series.Key, out var entry))
                        bucket.Series[series.Key] = entry = (series, new SortedDictionary<long, object>());
                    // This stub stores any value type, even when the field already holds another
                    // type; InfluxDB refuses such a write with a field type conflict.
                    entry.Points[time] = FieldValue(field[1]);
                }
            }
        }
    }

    // Splits on the separator where it is neither escaped nor inside a quoted field value.
    static List<string> Split(string text, char separator)
    {
        var parts = new List<string>();
        bool quoted = false;
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\')
                i++;
            else if (text[i] == '"' && (quoted || (i > 0 && text[i - 1] == '=')))
                quoted = !quoted;
            else if (text[i] == separator && !quoted)
            {
                parts.Add(text[start..i]);
                start = i + 1;
            }
        }

        parts.Add(text[start..]);
        return parts;
    }

    static string Unescape(string key) => Regex.Replace(key, @"\\([, =])", "$1");

    static object FieldValue(string text)
    {
        var invariant = CultureInfo.InvariantCulture;
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
            return Regex.Replace(text[1..^1], @"\\([""\\])", "$1");
        if (text.EndsWith('i') && long.TryParse(text[..^1], NumberStyles.AllowLeadingSign, invariant, out var l))
            return l;
        if (text.EndsWith('u') && ulong.TryParse(text[..^1], NumberStyles.None, invariant, out var u))
            return u;
        if (text is "t" or "T" or "true" or "True" or "TRUE" or "f" or "F" or "false" or "False" or "FALSE")
            return text[0] is 't' or 'T';
        if (double.TryParse(text, NumberStyles.Float, invariant, out var d))
            return d;
        throw new FormatException($"unable to parse field value '{text}'");
    }

    public string Query(string flux)
    {
        var calls = new FluxParser(flux).Pipeline();
        var bucketName = calls[0].Name == "from" ? Argument<string>(calls[0].Args, "bucket") : throw new FormatException("a query must begin with from()");
        var range = calls.FirstOrDefault(x => x.Name == "range").Args ?? throw new FormatException(
            $"cannot submit unbounded read to \"{bucketName}\"; try bounding 'from' with a call to 'range'");
        // Start and stop must be absolute times, integers or now(); a relative duration such as
        // -1h, which Flux accepts, fails to parse in this stub.
        long start = Time(Argument<object>(range, "start")), stop = Time(Argument<object>(range, "stop", DateTimeOffset.UtcNow));

        List<(Series Series, List<Row> Rows)> tables;
        lock (buckets)
            tables = GetBucket(bucketName).Series.Values.Select(x => (x.Series, x.Points.Select(p => new Row(x.Series, p.Key, p.Value)).ToList())).ToList();

        foreach (var (name, args) in calls.Skip(1))
        {
            Func<IEnumerable<Row>, IEnumerable<Row>> step = name switch
            {
                "range" => rows => rows.Where(r => r.Time >= start && r.Time < stop),
                "filter" when Argument<Func<Row, bool>>(args, "fn") is var fn => rows => rows.Where(fn),
                "sort" when Argument<List<object>>(args, "columns", new List<object> { "_value" }) is var columns
                    && (Argument<bool>(args, "desc", false) ? -1 : 1) is var sign => rows => rows.OrderBy(r => r, Comparer<Row>.Create((a, b) =>
                        sign * columns.Select(c => Comparer<object>.Default.Compare(a[(string)c], b[(string)c])).FirstOrDefault(c => c != 0))),
                "limit" when Argument<long>(args, "n") is var n => rows => rows.Skip((int)Argument<long>(args, "offset", 0L)).Take((int)n),
                _ => throw new FormatException($"undefined identifier {name}")
            };
            tables = tables.Select(t => (t.Series, step(t.Rows).ToList())).ToList();
        }

        return Csv(tables.Where(t => t.Rows.Count > 0).ToList(), start, stop);
    }

    static T Argument<T>(Dictionary<string, object> args, string name, object? fallback = null) =>
        (args.GetValueOrDefault(name) ?? fallback) is T value ? value : throw new FormatException($"missing or invalid argument {name}");

    // An integer is seconds since the Unix epoch, as in Flux.
    static long Time(object value) => value switch
    {
        long seconds => seconds * 1_000_000_000,
        DateTimeOffset time => (time.UtcTicks - DateTime.UnixEpoch.Ticks) * 100,
        _ => throw new FormatException($"invalid time {value}")
    };

    static string Csv(List<(Series Series, List<Row> Rows)> tables, long start, long stop)
    {
        var csv = new StringBuilder();
        for (int index = 0; index < tables.Count; index++)
        {
            var (series, rows) = tables[index];
            var tags = series.Tags;
            var type = rows[0].Value switch { double => "double", long => "long", ulong => "unsignedLong", bool => "boolean", _ => "string" };
            CsvLine(csv.Append(index > 0 ? "\r\n" : ""), "#datatype",
                ["string", "long", "dateTime:RFC3339", "dateTime:RFC3339", "dateTime:RFC3339", type, "string", "string", .. tags.Select(_ => "string")]);
            CsvLine(csv, "#group", ["false", "false", "true", "true", "false", "false", "true", "true", .. tags.Select(_ => "true")]);
            CsvLine(csv, "#default", ["_result", "", "", "", "", "", "", "", .. tags.Select(_ => "")]);
            CsvLine(csv, "", ["result", "table", "_start", "_stop", "_time", "_value", "_field", "_measurement", .. tags.Keys]);
            foreach (var row in rows)
                CsvLine(csv, "", ["", index.ToString(), Rfc3339(start), Rfc3339(stop), Rfc3339(row.Time),
                    row.Value is bool b ? (b ? "true" : "false") : Convert.ToString(row.Value, CultureInfo.InvariantCulture)!,
                    series.Field, series.Measurement, .. tags.Values]);
        }

        return csv.ToString();
    }

    static void CsvLine(StringBuilder csv, string annotation, IEnumerable<string> cells) =>
        csv.Append(annotation).Append(',')
            .AppendJoin(',', cells.Select(x => x.IndexOfAny([',', '"', '\r', '\n']) < 0 ? x : "\"" + x.Replace("\"", "\"\"") + "\""))
            .Append("\r\n");

    static string Rfc3339(long ns)
    {
        var time = DateTime.UnixEpoch.AddTicks(Math.DivRem(ns, 1_000_000_000, out long fraction) * TimeSpan.TicksPerSecond);
        return time.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)
            + (fraction == 0 ? "" : "." + fraction.ToString("D9").TrimEnd('0')) + "Z";
    }
}

// Reads the Flux that the library sends: calls joined by |>, named arguments of strings, integers,
// RFC3339 times, now(), booleans, arrays, and a filter function of == terms joined by and / or.
class FluxParser(string text)
{
    static readonly Regex Token = new(@"\s+|(""(?:\\.|[^""\\])*"")|([A-Za-z_]\w*)|(\d[\w:.+-]*)|(\|>|=>|==|[()\[\],:])|(.)", RegexOptions.Singleline);

    readonly List<(int Kind, string Text)> tokens = Token.Matches(text)
        .Select(m => Enumerable.Range(1, 5).Select(g => (Kind: g, m.Groups[g])).FirstOrDefault(x => x.Item2.Success))
        .Where(x => x.Kind != 0)
        .Select(x => x.Kind switch
        {
            1 => (1, Unquote(x.Item2.Value)),
            5 => throw new FormatException($"invalid character '{x.Item2.Value}'"),
            _ => (x.Kind, x.Item2.Value)
        })
        .ToList();

    int position;

    const int String = 1, Identifier = 2, Literal = 3;

    static string Unquote(string literal) => Regex.Replace(literal[1..^1], @"\\(.)|\$\{", m => m.Value == "${"
        ? throw new FormatException("string interpolation is not supported")
        : m.Groups[1].Value switch
        {
            "n" => "\n",
            "r" => "\r",
            "t" => "\t",
            "\\" or "\"" or "$" => m.Groups[1].Value,
            var c => throw new FormatException($"invalid escape sequence \\{c}")
        }, RegexOptions.Singleline);

    public List<(string Name, Dictionary<string, object> Args)> Pipeline()
    {
        var calls = new List<(string, Dictionary<string, object>)>();
        do
        {
            var name = Take(Identifier);
            var args = new Dictionary<string, object>();
            Expect("(");
            while (!Accept(")"))
            {
                if (args.Count > 0)
                    Expect(",");
                var key = Take(Identifier);
                Expect(":");
                args[key] = Value();
            }

            calls.Add((name, args));
        }
        while (Accept("|>"));

        return position == tokens.Count ? calls : throw Unexpected();
    }

    FormatException Unexpected() => new($"unexpected token {(position < tokens.Count ? tokens[position].Text : "EOF")}");

    bool Accept(string text)
    {
        bool found = position < tokens.Count && tokens[position].Kind != String && tokens[position].Text == text;
        position += found ? 1 : 0;
        return found;
    }

    void Expect(string text)
    {
        if (!Accept(text))
            throw Unexpected();
    }

    string Take(int kind) => position < tokens.Count && tokens[position].Kind == kind ? tokens[position++].Text : throw Unexpected();

    object Value()
    {
        if (Accept("["))
        {
            var items = new List<object>();
            while (!Accept("]"))
            {
                if (items.Count > 0)
                    Expect(",");
                items.Add(Value());
            }

            return items;
        }

        if (Accept("("))
        {
            var parameter = Take(Identifier);
            Expect(")");
            Expect("=>");
            return Or(parameter);
        }

        if (Accept("now"))
        {
            Expect("(");
            Expect(")");
            return DateTimeOffset.UtcNow;
        }

        if (Accept("true") || Accept("false"))
            return tokens[position - 1].Text == "true";
        if (position < tokens.Count && tokens[position].Kind == String)
            return tokens[position++].Text;

        var literal = Take(Literal);
        if (long.TryParse(literal, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
            return number;
        if (DateTimeOffset.TryParseExact(literal, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
            return time;
        position--;
        throw Unexpected();
    }

    Func<Row, bool> Or(string parameter)
    {
        var left = And(parameter);
        while (Accept("or"))
        {
            var (l, r) = (left, And(parameter));
            left = row => l(row) || r(row);
        }

        return left;
    }

    Func<Row, bool> And(string parameter)
    {
        var left = Term(parameter);
        while (Accept("and"))
        {
            var (l, r) = (left, Term(parameter));
            left = row => l(row) && r(row);
        }

        return left;
    }

    Func<Row, bool> Term(string parameter)
    {
        if (Accept("("))
        {
            var inner = Or(parameter);
            Expect(")");
            return inner;
        }

        Expect(parameter);
        Expect("[");
        var column = Take(String);
        Expect("]");
        Expect("==");
        var value = Take(String);
        return row => row[column] is string s && s == value;
    }
}
