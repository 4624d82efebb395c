using System.Text.RegularExpressions;
using DorriTia.Core;

namespace DorriTia.Core.Tests;

public class LocalizerTests
{
    [Fact]
    public void ReturnsTheTextOfTheChosenLanguage()
    {
        Assert.Equal("Settings", new Localizer("en")["Settings"]);
        Assert.Equal("Einstellungen", new Localizer("de")["Settings"]);
    }

    [Fact]
    public void EveryLiteralKeyInTheSourcesIsTranslated()
    {
        // The sources sit beside the core project, so the test walks up from its output folder
        // to the folder that holds DorriTia.Core.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root is not null && !Directory.Exists(Path.Combine(root.FullName, "DorriTia.Core"))) root = root.Parent;
        Assert.NotNull(root);
        // Only literal lookups: l["Key"], owner.l["Key"], localizer["Key"], loc["Key"] and
        // new Localizer(...)["Key"], and keys thrown as exception messages, which the window
        // shows through l[ex.Message]: new XException("Key") or (cond ? "Key" : "Other").
        var lookup = new Regex(@"(?:\b(?:l|localizer|loc)|\bLocalizer\s*\([^()]*\))\[""(\w+)""\]|new \w*Exception\((?:[^()"";]*\?\s*)?""(\w+)""(?:\s*:\s*""(\w+)"")?");
        var used = new[] { "DorriTia.App/src", "DorriTia.Core/src" }
            .SelectMany(folder => Directory.EnumerateFiles(Path.Combine(root.FullName, folder), "*.cs", SearchOption.AllDirectories))
            .SelectMany(file => lookup.Matches(File.ReadAllText(file)).SelectMany(m => m.Groups.Values.Skip(1).Where(g => g.Success).Select(g => g.Value)))
            .ToHashSet();
        Assert.NotEmpty(used);
        Assert.Empty(used.Except(new Localizer("en").Keys).Order());
    }
}
