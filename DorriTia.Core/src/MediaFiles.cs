/*
 * Checks a new file name stem and renames a library item's file on disk, keeping the record and
 * the disk in step. Rename moves the file, sets FilePath and Title, and then calls the caller's
 * persist callback. If persist throws, it restores both fields, moves the file back and rethrows.
 */
namespace DorriTia.Core;
public static class MediaFiles
{
    /// <summary>
    /// Reserved device names are judged on the part before the first dot. "con.backup" and "COM1"
    /// fail, while "COM0" and "console" pass.
    /// </summary>
    public static bool ValidStem(string name) => !string.IsNullOrWhiteSpace(name) && name.Length<=180 && name==name.Trim() && !name.EndsWith('.') && name.IndexOfAny(Path.GetInvalidFileNameChars())<0
        && name.Split('.')[0].TrimEnd().ToUpperInvariant() is var r and not ("CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") && !((r.StartsWith("COM") || r.StartsWith("LPT")) && r.Length == 4 && "123456789¹²³".Contains(r[3]));
    public static void Rename(ScreenshotRecord record, string stem, Action<ScreenshotRecord> persist)
    {
        if(!ValidStem(stem)) throw new ArgumentException("InvalidFileName");
        var current=Path.GetFullPath(record.FilePath); if(!File.Exists(current)) throw new FileNotFoundException("MissingFile");
        var target=Path.Combine(Path.GetDirectoryName(current)!,stem+Path.GetExtension(current));
        var rename=!target.Equals(current,StringComparison.Ordinal);
        // A case-only change such as "Shot" to "shot" still moves the file. For that change the
        // existence check is skipped, since the target would otherwise match the current file
        // itself.
        if(!target.Equals(current,StringComparison.OrdinalIgnoreCase) && (File.Exists(target)||Directory.Exists(target))) throw new IOException("FileNameExists");
        var previousPath=record.FilePath;var previousTitle=record.Title;
        if(rename) File.Move(current,target);
        record.FilePath=target;record.Title=stem;
        try { persist(record); }
        catch { record.FilePath=previousPath;record.Title=previousTitle;if(rename) File.Move(target,current);throw; }
    }
}
