/*
 * Describes one log file by parsing its name. A name that matches crash_ or fatal_, then eight
 * date digits, an underscore, six time digits and .log, in any letter case, gives a lowercase
 * Prefix, a parsed Timestamp and a label such as "Crash — " followed by the formatted time.
 */
namespace syrifen.ViewModels;

public class CrashLogViewModel
{
    public string FileName { get; }
    public string FilePath { get; }
    public string Prefix { get; }
    public DateTime Timestamp { get; }
    public string DisplayName { get; }

    public CrashLogViewModel(string filePath)
    {
        FilePath = filePath;
        FileName = Path.GetFileName(filePath);

        var m = System.Text.RegularExpressions.Regex.Match(FileName, @"^(crash|fatal)_(\d{8})_(\d{6})\.log$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        if (m.Success)
        {
            Prefix = m.Groups[1].Value.ToLowerInvariant();
            if (DateTime.TryParseExact($"{m.Groups[2].Value}{m.Groups[3].Value}", "yyyyMMddHHmmss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var parsed))
            {
                Timestamp = parsed;
                string label = Prefix == "crash" ? "Crash" : "Fatal";
                DisplayName = $"{label} — {parsed:MMM dd, yyyy  h:mm tt}";
                return;
            }
        }
        else
        {
            // A name that doesn't match gets "unknown". A name that matches but whose digits are
            // not a real date and time keeps crash or fatal. Both cases fall through to the file's
            // last write time and the bare file name.
            Prefix = "unknown";
        }

        Timestamp = File.GetLastWriteTime(filePath);
        DisplayName = FileName;
    }
}
