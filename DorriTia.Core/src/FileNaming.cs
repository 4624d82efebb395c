/*
 * Turns a screenshot or video record into a file name stem and a destination folder from
 * configurable patterns, then copies the file there without overwriting anything. Patterns mix
 * {variable} tokens with bare runs of date codes such as YYYYMMdd, and Expand fills both from the
 * record using its creation time in UTC or local time. Stem and both Folder overloads run Validate
 * first and throw its error code as InvalidOperationException. They then pass results through
 * SafePart to get Windows-safe names. Copy builds on Stem, shortening it to fit the folder's path
 * length and probing suffixed names until one can be created.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorriTia.Core;

/// <summary>
/// The modes are plain strings and numbers here; only Validate restricts them to the accepted
/// values and ranges.
/// </summary>
public sealed class FileNamingOptions
{
    public string ImagePattern { get; set; } = "YYYYMMdd hhmmss";
    public bool SeparateVideoPattern { get; set; }
    public string VideoPattern { get; set; } = "YYYYMMdd hhmmss";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Spaces { get; set; } = "keep";
    public bool Lowercase { get; set; }
    public bool Utc { get; set; }
    public string DateFolders { get; set; } = "month";
    public string FolderPattern { get; set; } = "YYYY/MM";
    public string Collision { get; set; } = "number";
    public int MaxLength { get; set; } = 120;
}

public static class FileNaming
{
    /// <summary>
    /// These are the names allowed inside braces, and each has a case in Expand.
    /// </summary>
    public static readonly string[] Variables =
    [
        "date","time","YYYY","MM","dd","hh","mm","ss","fff",
        "quarter","week","weekYear","monthName",
        "title","window","app","host","width","height","kind","category","id","guid"
    ];
    /// <summary>
    /// The first branch takes any brace pair's content. The second takes a run of date codes that
    /// touches no letter on either side, so the mm in Summary is left alone while the run in
    /// IMG_YYYYMMdd is replaced.
    /// </summary>
    private static readonly Regex Tokens = new(@"\{(?<var>[^{}]*)\}|(?<![A-Za-z])(?<date>(?:YYYY|yyyy|MM|dd|HH|hh|mm|ss|fff)+)(?![A-Za-z])", RegexOptions.CultureInvariant);
    /// <summary>
    /// Splits a matched run into single codes: YYYYMMdd gives YYYY, MM and dd.
    /// </summary>
    private static readonly Regex DateTokens = new(@"YYYY|yyyy|MM|dd|HH|hh|mm|ss|fff", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches Windows device names, alone or before a dot, including the superscript-digit
    /// variants of COM and LPT.
    /// </summary>
    private static readonly Regex Reserved = new(@"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(?:\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// YYYY maps to yyyy and hh to HH, so hours are always 24-hour. Every code has at least two
    /// characters, so .NET reads it as a custom format rather than a standard one.
    /// </summary>
    private static string Format(DateTimeOffset date, string token) => date.ToString(token switch
    {
        "YYYY" => "yyyy",
        "hh" => "HH",
        _ => token
    }, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null when the options are usable, otherwise one of the codes NamingInvalid,
    /// NamingFolderInvalid or NamingInvalidVariable.
    /// </summary>
    public static string? Validate(FileNamingOptions? o)
    {
        if (o is null || o.MaxLength is < 40 or > 180 ||
            !new[] { "keep", "underscore", "hyphen" }.Contains(o.Spaces) ||
            !new[] { "none", "year", "month", "day", "custom" }.Contains(o.DateFolders) ||
            !new[] { "number", "id" }.Contains(o.Collision) ||
            o.Prefix is null || o.Suffix is null || o.Prefix.Length is > 80 || o.Suffix.Length is > 80)
            return "NamingInvalid";
        // A custom folder pattern must be relative and contain no colon. It may have at most 8
        // segments, none of them blank, . or ..
        if (o.DateFolders == "custom" && (string.IsNullOrWhiteSpace(o.FolderPattern) ||
            Path.IsPathRooted(o.FolderPattern) || o.FolderPattern.Contains(':') ||
            o.FolderPattern.Split('/', '\\').Any(p => string.IsNullOrWhiteSpace(p) || p.Trim() is "." or "..") ||
            o.FolderPattern.Split('/', '\\').Length > 8))
            return "NamingFolderInvalid";
        // Checks the image, video and folder patterns; a slot whose pattern is unused rechecks the
        // image pattern instead.
        foreach (var pattern in new[] { o.ImagePattern, o.SeparateVideoPattern ? o.VideoPattern : o.ImagePattern,
            o.DateFolders == "custom" ? o.FolderPattern : o.ImagePattern })
        {
            if (string.IsNullOrWhiteSpace(pattern) || pattern.Length > 300)
                return "NamingInvalid";
            // Known variables and date runs vanish and unknown names become {invalid}, so any
            // brace left over means a bad variable or a stray brace: {title}_{foo} leaves
            // _{invalid} and fails.
            var expanded = Tokens.Replace(pattern, m => m.Groups["var"].Success
                ? Variables.Contains(m.Groups["var"].Value) ? "" : "{invalid}" : "");
            if (expanded.Contains('{') || expanded.Contains('}')) return "NamingInvalidVariable";
        }
        return null;
    }

    public static string Stem(FileNamingOptions options, ScreenshotRecord r)
    {
        var value = Validate(options);
        if (value is not null) throw new InvalidOperationException(value);
        var pattern = r.IsVideo && options.SeparateVideoPattern ? options.VideoPattern : options.ImagePattern;
        // Prefix and Suffix go through the same sanitizing and length cap as the expanded pattern.
        return SafePart(options.Prefix + Expand(pattern, options, r) + options.Suffix, options, r.CreatedAt, options.MaxLength);
    }

    private static string Expand(string pattern, FileNamingOptions options, ScreenshotRecord r)
    {
        // Date values use this converted time, and monthName is the only value taken from the
        // current culture.
        var date = options.Utc ? r.CreatedAt.ToUniversalTime() : r.CreatedAt.ToLocalTime();
        // ISO weeks can cross the calendar year: 30 Dec 2024 gives week 01 and weekYear 2025. For
        // May, quarter is (4 / 3) + 1 = 2. host is empty unless Url parses as an absolute URI.
        return Tokens.Replace(pattern, m => m.Groups["var"].Success ? m.Groups["var"].Value switch
        {
            "YYYY" or "MM" or "dd" or "hh" or "mm" or "ss" or "fff" => Format(date, m.Groups["var"].Value),
            "quarter" => ((date.Month - 1) / 3 + 1).ToString(CultureInfo.InvariantCulture),
            "week" => ISOWeek.GetWeekOfYear(date.DateTime).ToString("00", CultureInfo.InvariantCulture),
            "weekYear" => ISOWeek.GetYear(date.DateTime).ToString(CultureInfo.InvariantCulture),
            "monthName" => date.ToString("MMMM", CultureInfo.CurrentCulture),
            "date" => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            "time" => date.ToString("HHmmss", CultureInfo.InvariantCulture),
            "title" => r.Title,
            "window" => r.WindowTitle,
            "app" => r.AppName,
            "host" => Uri.TryCreate(r.Url, UriKind.Absolute, out var u) ? u.IdnHost : "",
            "width" => r.Width.ToString(CultureInfo.InvariantCulture),
            "height" => r.Height.ToString(CultureInfo.InvariantCulture),
            "kind" => r.IsVideo ? "video" : "screenshot",
            "category" => r.Category,
            "id" => r.Id[..Math.Min(8, r.Id.Length)],
            "guid" => r.Id,
            _ => throw new InvalidOperationException("NamingInvalidVariable")
        } : DateTokens.Replace(m.Value, t => Format(date, t.Value)));
    }

    private static string SafePart(string name, FileNamingOptions options, DateTimeOffset created, int maxLength)
    {
        var date = options.Utc ? created.ToUniversalTime() : created.ToLocalTime();
        // Control characters and <>:"/\|?* become underscores, then whitespace collapses and edge
        // spaces and dots are trimmed: " a:b.. " becomes a_b.
        name = string.Concat(name.Select(c => c < ' ' || "<>:\"/\\|?*".Contains(c) ? '_' : c));
        name = Regex.Replace(name, @"\s+", " ").Trim(' ', '.');
        if (options.Spaces != "keep") name = name.Replace(' ', options.Spaces == "underscore" ? '_' : '-');
        if (options.Lowercase) name = name.ToLowerInvariant();
        // An empty result falls back to the timestamp in yyyyMMdd HHmmss form.
        if (name.Length == 0) name = date.ToString("yyyyMMdd HHmmss", CultureInfo.InvariantCulture);
        // Device names get a leading underscore, so con becomes _con.
        if (Reserved.IsMatch(name)) name = "_" + name;
        return Trim(name, maxLength);
    }

    private static string Trim(string value, int length)
    {
        if (value.Length > length)
        {
            // Steps back one character when the cut would split a surrogate pair. Trailing spaces
            // and dots exposed by the cut are removed afterwards.
            if (char.IsHighSurrogate(value[length - 1])) length--;
            value = value[..length];
        }
        return value.TrimEnd(' ', '.');
    }

    public static string Folder(string root, FileNamingOptions options, DateTimeOffset created)
        => Folder(root, options, new ScreenshotRecord { CreatedAt = created });

    public static string Folder(string root, FileNamingOptions options, ScreenshotRecord @record)
    {
        var value = Validate(options);
        if (value is not null) throw new InvalidOperationException(value);
        root = Path.GetFullPath(root);
        if (options.DateFolders == "custom")
        {
            // Each segment is expanded and sanitized on its own with a 60-character cap, so a
            // slash inside a variable value becomes an underscore instead of a new directory.
            var parts = options.FolderPattern.Split('/', '\\')
                .Select(p => SafePart(Expand(p, options, @record), options, @record.CreatedAt, 60)).ToArray();
            var path = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
            // The combined path must lie strictly below root, compared case-insensitively; a path
            // longer than 200 characters throws PathTooLongException.
            if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("NamingFolderInvalid");
            if (path.Length > 200) throw new PathTooLongException("NamingFolderTooLong");
            return path;
        }
        var created = @record.CreatedAt;
        var date = options.Utc ? created.ToUniversalTime() : created.ToLocalTime();
        // Any other mode, including month, gives yyyy-MM. For 5 March 2024, day mode yields a
        // 2024-03-05 subfolder.
        var format = options.DateFolders switch { "none" => "", "year" => "yyyy", "day" => "yyyy-MM-dd", _ => "yyyy-MM" };
        return format.Length == 0 ? Path.GetFullPath(root) : Path.Combine(Path.GetFullPath(root), date.ToString(format, CultureInfo.InvariantCulture));
    }

    public static string Copy(string source, string folder, FileNamingOptions options, ScreenshotRecord @record)
    {
        var stem = Stem(options, @record);
        var ext = Path.GetExtension(source);
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        // The whole path gets 240 characters, with 18 held back for the separator and a suffix of
        // at most 9 characters. A 100-character folder with .png gives min(120, 118) = 118. A
        // limit under 16 throws.
        var limit = Math.Min(options.MaxLength, 240 - folder.Length - ext.Length - 18);
        if (limit < 16) throw new PathTooLongException();
        stem = Trim(stem, limit);
        // Attempt 0 uses the bare stem, and later ones add " (2)", " (3)" and so on, or in id mode
        // an underscore plus 8 random hex digits.
        for (var i = 0; i < 10000; i++)
        {
            var suffix = i == 0 ? "" : options.Collision == "id"
                ? "_" + Guid.NewGuid().ToString("N")[..8] : $" ({i + 1})";
            var path = Path.Combine(folder, stem + suffix + ext);
            FileStream output;
            try
            {
                // CreateNew fails if the name is taken, so checking and claiming a name is one
                // step. Only failures where the path now exists move on to the next name; others
                // propagate.
                output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            }
            catch (IOException) when (File.Exists(path) || Directory.Exists(path)) { continue; }
            // If copying fails, the partial file is closed and deleted where possible, and the
            // original exception is rethrown.
            try
            {
                using (output)
                using (var input = File.OpenRead(source))
                    input.CopyTo(output);
                return path;
            }
            catch
            {
                output.Dispose();
                try { File.Delete(path); } catch { }
                throw;
            }
        }
        throw new IOException("NamingCollisionLimit");
    }
}
