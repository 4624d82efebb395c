// Stands in for the WinUI XAML compiler, which runs on Windows only: on Windows the compiler
// generates App.InitializeComponent from App.xaml; the compile check here uses this empty one.
namespace DorriTia.App;

partial class App
{
    void InitializeComponent() { }
}
