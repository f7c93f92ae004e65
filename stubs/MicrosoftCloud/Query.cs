// Stand-in for Microsoft's cloud (Entra ID login, Graph, SharePoint Online, Partner Center), used for running and testing TenantSupport365 without Microsoft.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MicrosoftCloud;

/// <summary>
/// The OData query options of Graph and SharePoint over a collection of JSON objects: <c>$filter</c>
/// (eq ne gt ge lt le, and or not, in (...), startswith/endswith/contains, <c>x/any(v:v eq '...')</c>,
/// <c>collection/$count</c>), Graph's <c>$search</c> (<c>"property:text"</c> clauses joined by OR/AND),
/// <c>$orderby</c>, <c>$select</c>, <c>$top</c> and <c>$skiptoken</c>. Property names match case-insensitively.
/// </summary>
public static partial class Query
{
    /// <summary>Filters, searches and orders; paging and $select are left to the caller.</summary>
    public static List<JsonObject> Apply(HttpContext ctx, IEnumerable<JsonObject> items)
    {
        var q = ctx.Request.Query;
        var list = items.ToList();
        if (q["$filter"].ToString() is { Length: > 0 } filter) list = list.Where(Filter(filter)).ToList();
        if (q["$search"].ToString() is { Length: > 0 } search) list = list.Where(Search(search)).ToList();
        if (q["$orderby"].ToString() is { Length: > 0 } orderby)
        {
            IOrderedEnumerable<JsonObject>? ordered = null;
            foreach (var part in orderby.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            {
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Every sort key is compared as case-insensitive text, numbers included, so 10
                // sorts before 9 here, unlike Graph, which orders numeric properties by value; a
                // missing property sorts as an empty string.
                Func<JsonObject, string> key = o => Text(Path(o, words[0])) ?? "";
                var desc = words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                ordered = ordered is null
                    ? desc ? list.OrderByDescending(key, StringComparer.OrdinalIgnoreCase) : list.OrderBy(key, StringComparer.OrdinalIgnoreCase)
                    : desc ? ordered.ThenByDescending(key, StringComparer.OrdinalIgnoreCase) : ordered.ThenBy(key, StringComparer.OrdinalIgnoreCase);
            }
            if (ordered is not null) list = ordered.ToList();
        }
        return list;
    }

    /// <summary>The object cut down to the properties of <c>$select</c> (and its @odata annotations); a copy.</summary>
    public static JsonObject Select(HttpContext ctx, JsonObject item)
    {
        var select = ctx.Request.Query["$select"].ToString();
        if (select.Length == 0) return (JsonObject)item.DeepClone();
        var wanted = select.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('/')[0]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var result = new JsonObject();
        foreach (var (key, value) in item)
            if (wanted.Contains(key) || key.StartsWith("@odata", StringComparison.Ordinal) || key.StartsWith("odata.", StringComparison.Ordinal))
                result[key] = value?.DeepClone();
        return result;
    }

    /// <summary>True when the request uses what Graph calls an advanced query on directory objects:
    /// $search, $count, or a filter with ne, not, endsWith or /$count.</summary>
    public static string? Advanced(HttpContext ctx)
    {
        var q = ctx.Request.Query;
        if (q.ContainsKey("$search")) return "Request with $search query parameter only works through MSGraph with a special request header: 'ConsistencyLevel: eventual'";
        if (q["$count"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) || ctx.Request.Path.Value!.EndsWith("/$count"))
            return "$count is not currently supported.";
        var filter = q["$filter"].ToString();
        if (AdvancedFilter().IsMatch(filter)) return "Unsupported property filter clause operator or function.";
        if (filter.Contains("/$count", StringComparison.OrdinalIgnoreCase)) return "Unsupported Query.";
        return null;
    }

    [GeneratedRegex(@"\b(ne|not)\b|endswith\(", RegexOptions.IgnoreCase)]
    private static partial Regex AdvancedFilter();

    // ---- $search ----

    [GeneratedRegex("\"([^\":]+):([^\"]*)\"")]
    private static partial Regex SearchClause();

    /// <summary>Graph's $search: each "property:text" clause matches when a word of the property starts with the text.</summary>
    public static Func<JsonObject, bool> Search(string search)
    {
        var clauses = SearchClause().Matches(search).Select(m => (Property: m.Groups[1].Value.Trim(), Text: m.Groups[2].Value.Replace("\\\"", "\"").Replace("\\\\", "\\").Trim())).ToList();
        if (clauses.Count == 0) throw new CloudError(400, "Request_UnsupportedQuery", "Syntax error: the $search query must have the form \"property:text\".");
        var all = Regex.IsMatch(Regex.Replace(search, "\"[^\"]*\"", ""), @"\bAND\b");
        bool Hit(JsonObject o, (string Property, string Text) c)
        {
            var value = Text(Path(o, c.Property)) ?? "";
            return value.StartsWith(c.Text, StringComparison.OrdinalIgnoreCase)
                || Regex.Split(value, @"[^\p{L}\p{N}]+").Any(w => w.StartsWith(c.Text, StringComparison.OrdinalIgnoreCase));
        }
        // A single AND anywhere outside the quoted clauses makes every clause required, so "a:x"
        // OR "b:y" AND "c:z" needs all three to match here, unlike Graph, which combines the
        // clauses by their own AND and OR operators.
        return o => all ? clauses.All(c => Hit(o, c)) : clauses.Any(c => Hit(o, c));
    }

    // ---- $filter ----

    [GeneratedRegex(@"'(?:[^']|'')*'|[(),:]|[^\s(),:']+")]
    private static partial Regex FilterToken();

    /// <summary>A compiled $filter; an expression it cannot read is a 400 as at Graph.</summary>
    public static Func<JsonObject, bool> Filter(string filter)
    {
        var parser = new Parser(FilterToken().Matches(filter).Select(m => m.Value).ToList());
        var expr = parser.Or();
        if (!parser.AtEnd) throw Invalid(filter);
        return o => Truthy(expr(new Env(o, null, null)));
    }

    private static CloudError Invalid(string what) => new(400, "BadRequest", $"Invalid filter clause: syntax error near '{what}'.");

    private sealed record Env(JsonNode Item, string? Var, JsonNode? Value);

    private sealed class Parser(List<string> tokens)
    {
        private int _pos;
        public bool AtEnd => _pos >= tokens.Count;
        private string? Peek => AtEnd ? null : tokens[_pos];
        private bool Is(string word) => Peek?.Equals(word, StringComparison.OrdinalIgnoreCase) == true;
        private string Next() => AtEnd ? throw Invalid("end") : tokens[_pos++];
        private void Expect(string t) { if (Next() != t) throw Invalid(tokens[_pos - 1]); }

        public Func<Env, object?> Or()
        {
            var left = And();
            while (Is("or")) { Next(); var l = left; var r = And(); left = e => Truthy(l(e)) || Truthy(r(e)); }
            return left;
        }

        private Func<Env, object?> And()
        {
            var left = Not();
            while (Is("and")) { Next(); var l = left; var r = Not(); left = e => Truthy(l(e)) && Truthy(r(e)); }
            return left;
        }

        private Func<Env, object?> Not()
        {
            if (!Is("not")) return Compare();
            Next();
            var inner = Not();
            return e => !Truthy(inner(e));
        }

        private Func<Env, object?> Compare()
        {
            var left = Value();
            if (Is("in"))
            {
                Next(); Expect("(");
                var options = new List<Func<Env, object?>>();
                while (true) { options.Add(Value()); if (Next() == ")") break; }
                return e => { var v = left(e); return options.Any(o => Equal(v, o(e))); };
            }
            if (Peek?.ToLowerInvariant() is not ("eq" or "ne" or "gt" or "ge" or "lt" or "le")) return left;
            var op = Next().ToLowerInvariant();
            var right = Value();
            return e =>
            {
                var (a, b) = (left(e), right(e));
                if (op == "eq") return Equal(a, b);
                if (op == "ne") return !Equal(a, b);
                if (a is null || b is null) return false;
                var c = a is double x && b is double y ? x.CompareTo(y) : string.Compare(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);
                return op switch { "gt" => c > 0, "ge" => c >= 0, "lt" => c < 0, _ => c <= 0 };
            };
        }

        private Func<Env, object?> Value()
        {
            var t = Next();
            if (t == "(") { var inner = Or(); Expect(")"); return inner; }
            if (t.StartsWith('\'')) { var s = t[1..^1].Replace("''", "'"); return _ => s; }
            if (t.Equals("true", StringComparison.OrdinalIgnoreCase)) return _ => true;
            if (t.Equals("false", StringComparison.OrdinalIgnoreCase)) return _ => false;
            if (t.Equals("null", StringComparison.OrdinalIgnoreCase)) return _ => null;
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return _ => number;
            if (Peek == "(")
            {
                var lambda = t.Split('/');
                if (lambda.Length > 1 && lambda[^1].ToLowerInvariant() is "any" or "all")
                {
                    Next();
                    var collection = string.Join('/', lambda[..^1]);
                    var variable = Next(); Expect(":");
                    var body = Or(); Expect(")");
                    var any = lambda[^1].Equals("any", StringComparison.OrdinalIgnoreCase);
                    return e =>
                    {
                        var items = Resolve(e, collection) as JsonArray ?? [];
                        bool Test(JsonNode? el) => Truthy(body(e with { Var = variable, Value = el }));
                        return any ? items.Any(Test) : items.All(Test);
                    };
                }
                Next();
                var args = new List<Func<Env, object?>>();
                if (Peek != ")") while (true) { args.Add(Value()); if (Next() == ")") break; }
                var name = t.ToLowerInvariant();
                return e =>
                {
                    var values = args.Select(a => Text(a(e))).ToList();
                    string At(int i) => i < values.Count ? values[i] ?? "" : "";
                    return name switch
                    {
                        "startswith" => At(0).StartsWith(At(1), StringComparison.OrdinalIgnoreCase),
                        "endswith" => At(0).EndsWith(At(1), StringComparison.OrdinalIgnoreCase),
                        "contains" => At(0).Contains(At(1), StringComparison.OrdinalIgnoreCase),
                        "substringof" => At(1).Contains(At(0), StringComparison.OrdinalIgnoreCase),
                        "tolower" => At(0).ToLowerInvariant(),
                        "toupper" => At(0).ToUpperInvariant(),
                        _ => throw Invalid(t),
                    };
                };
            }
            return e => Resolve(e, t);
        }
    }

    /// <summary>A property path against the item or the lambda's variable; arrays stay arrays, /$count counts.</summary>
    private static object? Resolve(Env e, string path)
    {
        var parts = path.Split('/');
        JsonNode? node = e.Item;
        var start = 0;
        if (e.Var is not null && parts[0] == e.Var) { node = e.Value; start = 1; }
        for (var i = start; i < parts.Length; i++)
        {
            if (parts[i] == "$count") return node is JsonArray a ? (double)a.Count : 0d;
            node = node is JsonObject o ? Property(o, parts[i]) : null;
        }
        return Plain(node);
    }

    /// <summary>A property of an object, its name matched case-insensitively.</summary>
    public static JsonNode? Property(JsonObject o, string name)
    {
        if (o.TryGetPropertyValue(name, out var exact)) return exact;
        foreach (var (key, value) in o) if (key.Equals(name, StringComparison.OrdinalIgnoreCase)) return value;
        return null;
    }

    /// <summary>A property path such as customer/tenantId.</summary>
    public static object? Path(JsonObject o, string path) => Resolve(new Env(o, null, null), path);

    private static object? Plain(JsonNode? node) => node switch
    {
        null => null,
        JsonArray a => a,
        JsonObject o => o,
        JsonValue v when v.TryGetValue<string>(out var s) => s,
        _ => node.GetValueKind() switch
        {
            System.Text.Json.JsonValueKind.True => true,
            System.Text.Json.JsonValueKind.False => false,
            System.Text.Json.JsonValueKind.Number => double.Parse(node.ToJsonString(), CultureInfo.InvariantCulture),
            System.Text.Json.JsonValueKind.Null => null,
            _ => node.ToJsonString().Trim('"'),
        },
    };

    private static string? Text(object? v) => v switch
    {
        null => null,
        string s => s,
        bool b => b ? "true" : "false",
        double d => d.ToString(CultureInfo.InvariantCulture),
        _ => v.ToString(),
    };

    private static bool Equal(object? a, object? b) => a is null || b is null ? a is null && b is null
        : a is double x && b is double y ? x == y
        : a is bool p && b is bool q ? p == q
        : string.Equals(Text(a), Text(b), StringComparison.OrdinalIgnoreCase);

    private static bool Truthy(object? v) => v is true;
}
