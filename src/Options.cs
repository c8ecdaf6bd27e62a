/*
 * Turns command-line arguments into start options: a page number after -p or --page, a swap flag,
 * and the last argument not starting with a dash as the file.
 */
namespace BrontoPDF;

public sealed class Options
{
    public string? File;
    public int StartPage = 1;
    public bool Swap;

    public static Options Parse(string[] args)
    {
        var o = new Options();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "-p" or "--page":
                    // Next consumes the following argument even when it fails to parse, so "-p
                    // abc" never sets File; a missing, non-numeric or non-positive value leaves
                    // StartPage at 1.
                    if (int.TryParse(Next(), out int p) && p > 0)
                    {
                        o.StartPage = p;
                    }
                    break;
                case "-s" or "--swap":
                    o.Swap = true;
                    break;
                default:
                    if (!args[i].StartsWith('-'))
                    {
                        o.File = args[i];
                    }
                    break;
            }
            string? Next() => i + 1 < args.Length ? args[++i] : null;
        }
        return o;
    }
}
