using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace DorriTia.App;

/// <summary>
/// Names under which several self-test files call the assertion and wait helpers of
/// MainWindow.3.xaml.cs; each forwards to the helper of the same meaning.
/// </summary>
public sealed partial class MainWindow : Window
{
    private static void Must(bool value, string message) => Require(value, message);
    private static void AiAssert(bool value, string message) => Require(value, message);
    private static void akh(bool value, string message) => Require(value, message);
    private static Task Until(Func<bool> condition, int timeout) => WaitForRecordingAsync(condition, timeout);
    private static Task WaitForAsync(Func<bool> condition, int timeout) => WaitForRecordingAsync(condition, timeout);
    private Task Settle() => WaitLayoutAsync();
}
