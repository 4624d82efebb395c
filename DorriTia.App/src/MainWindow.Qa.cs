/*
 * Support for the window's QA run. Text boxes are located by localized header, Wait pauses 300 ms
 * and then forces layout, and Case runs each check, logging any exception and recording it as a
 * failure so the run continues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DorriTia.App;

public sealed partial class MainWindow
{
    private TextBox Box(string key) => VisualTree(mainHost).OfType<TextBox>().Single(t => Equals(t.Header, l[key]));
    private async Task Wait()
    {
        await Task.Delay(300);
        root.UpdateLayout();
    }
    private async Task Case(List<object> results, string name, Func<Task> action)
    {
        try { await action(); results.Add(new { Name = name, Passed = true }); }
        catch (Exception ex) { App.Log(ex); results.Add(new { Name = name, Passed = false, Error = ex.ToString() }); }
    }
}
