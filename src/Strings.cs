/*
 * Loads a JSON resource embedded in the assembly on first use of Strings and looks up text by
 * dot-separated paths into nested objects. A missing or non-string entry comes back as "[key]", so
 * the gap stays visible in the UI. Format fills {name} placeholders, and HelpText builds an
 * aligned two-column list from help.lines. StrExtension exposes Get to XAML.
 */
using System.Text.Json.Nodes;
using System.Windows.Markup;
namespace BrontoPDF;
public static class Strings
{
    private const string ResourceName = "BrontoPDF.strings.it.json";
    // This client's platform tag: help lines tagged for other platforms are
    // skipped in HelpText().
    private const string Platform = "windows";
    // Column where the action text starts in HelpText().
    private const int HelpKeysColumn = 33;
    /// <summary>
    /// A missing resource throws inside the type initializer, so every later use of Strings fails
    /// too.
    /// </summary>
    private static readonly JsonObject Root = Load();
    private static JsonObject Load()
    {
        using var stream = typeof(Strings).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("Risorsa " + ResourceName + " mancante.");
        // A root that is not an object becomes an empty one, so every key misses.
        return JsonNode.Parse(stream) as JsonObject ?? new JsonObject();
    }
    private static  JsonNode? Node(string key)
    {
        JsonNode? node = Root;
        foreach (string part in key.Split('.'))
            node = node is JsonObject o ? o[part] : null;
        return node;
    }
    public static string Get(string key)
        => (Node(key) as JsonValue)?.TryGetValue<string>(out string? value) == true
            ? value : "[" + key + "]";
    public static string Format(string key, params (string name, object? value)[] args)
    {
        string text = Get(key);
        foreach ((string name, object? value) in args)
            text = text.Replace("{" + name + "}", Convert.ToString(value, System.Globalization.CultureInfo.CurrentCulture));
        return text;
    }
    public static string HelpText()
    {
        var lines = new System.Text.StringBuilder();
        if (Node("help.lines") is not JsonArray array) return "";
        foreach (var line in array.OfType<JsonObject>())
        {
            // A line with an "only" array is kept only when that array lists "windows"; lines
            // without one are always kept.
            if (line["only"] is JsonArray onlyPlatforms &&
                !onlyPlatforms.Any(p => p?.GetValue<string>() == Platform)) continue;
            string keys = line["keys"]?.GetValue<string>() ?? "";
            string action = line["action"]?.GetValue<string>() ?? "";
            if (lines.Length > 0) lines.Append('\n');
            // "Ctrl+O" is padded to 32 characters plus a space, so the action starts at column 33;
            // longer keys are not cut and push the action right.
            lines.Append(keys.PadRight(HelpKeysColumn - 1)).Append(' ').Append(action);
        }
        return lines.ToString();
    }
}
[MarkupExtensionReturnType(typeof(string))]
public sealed class StrExtension : MarkupExtension
{
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";
    public StrExtension() { }
    public StrExtension(string key) => Key = key;
    public override object ProvideValue(IServiceProvider serviceProvider)
        => Strings.Get(Key);
}
