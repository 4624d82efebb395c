/*
 * Starts the app: registers crash logging, then either runs an isolated crash test or starts the
 * WinUI application on this thread. ImportWindowsCrashReports copies recent Windows
 * Application-log crash events that mention DorriTia.exe into the diagnostic log. It keeps a
 * cursor file so each event record is reported at most once.
 */
namespace DorriTia.App;

using DorriTia.Core; using System.Runtime.InteropServices;
public static class Program
{
 [DllImport("kernel32.dll")]static extern uint SetErrorMode(uint mode);
 /// <summary>
 /// Created during type initialisation, so the log exists before Main registers its handlers.
 /// </summary>
 internal static readonly DiagnosticLog Diagnostics=new(SettingsStore.DefaultRoot,System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString()??"unknown",1048576);
 [STAThread]public static void Main(string[] args)
 {
  Diagnostics.Write("Application entry point reached");
  // The handlers are attached before anything else runs, so failures during startup are logged
  // too.
  AppDomain.CurrentDomain.UnhandledException+=(_,e)=>Diagnostics.Fatal("AppDomain unhandled exception",e.ExceptionObject as Exception??new(e.ExceptionObject?.ToString()));
  TaskScheduler.UnobservedTaskException+=(_,e)=>Diagnostics.Write("Unobserved task exception",e.Exception);
  try{
   // Test mode needs exactly one argument and a non-blank DORRITIA_DATA_DIR, which keeps these
   // deliberate crashes away from the normal data folder.
   if(args.Length==1&&args[0].StartsWith("--diagnostic-test-",StringComparison.Ordinal)&&!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DORRITIA_DATA_DIR"))){
    // SetErrorMode(0x0002) turns off the Windows fault dialog, so the test crashes end the process
    // without asking the user anything.
    SetErrorMode(0x0002);Diagnostics.BeginSession();
    if(args[0]=="--diagnostic-test-managed")throw new InvalidOperationException("Deliberate isolated crash test");
    // An unhandled exception on the new thread should end the process first. Exit code 38 is
    // reached only if it survives the ten-second wait.
    if(args[0]=="--diagnostic-test-thread"){new Thread(()=>throw new InvalidOperationException("Deliberate isolated thread crash")).Start();Thread.Sleep(10000);Environment.Exit(38);}
    // Exits without EndSession, so the session is left open on purpose to act as an abrupt stop.
    if(args[0]=="--diagnostic-test-abrupt")Environment.Exit(37);
    Diagnostics.EndSession();return;
   }
   // ThrowException mode sends WinForms exceptions to the catch below and the AppDomain handler
   // instead of the WinForms error dialog.
   System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.ThrowException);WinRT.ComWrappersSupport.InitializeComWrappers();
   // Application.Start blocks until the XAML app quits. Installing the dispatcher context first
   // makes awaits inside App resume on the UI thread.
   Microsoft.UI.Xaml.Application.Start(_=>{SynchronizationContext.SetSynchronizationContext(new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread()));
   new App();});Diagnostics.EndSession();
  }catch(Exception error){Diagnostics.Fatal("Application entry point",error);throw;}
 }
 internal static void ImportWindowsCrashReports()
 {
  if(Environment.GetEnvironmentVariable("DORRITIA_DATA_DIR")!=null)return;
  try{
   System.IO.Directory.CreateDirectory(Diagnostics.Folder);var cursorPath=System.IO.Path.Combine(Diagnostics.Folder,"windows-event-cursor.txt");
   // A missing or unreadable cursor parses to 0, which means every matching event from the last
   // seven days (604800000 ms) is eligible.
   _=long.TryParse(System.IO.File.Exists(cursorPath)?System.IO.File.ReadAllText(cursorPath):"0",out var saved);var newest=saved;
   var query=new System.Diagnostics.Eventing.Reader.EventLogQuery("Application",System.Diagnostics.Eventing.Reader.PathType.LogName,"*[System[(EventID=1000 or EventID=1026 or EventID=1001) and TimeCreated[timediff(@SystemTime) <= 604800000]]]"){ReverseDirection=true};
   using var reader=new System.Diagnostics.Eventing.Reader.EventLogReader(query);
   // Reads newest first and stops at the first record already seen or after 400 records, so one
   // run costs a bounded amount of work.
   for(int i=0;i<400;i++){using var record=reader.ReadEvent();if(record==null)break;long id=record.RecordId??0;if(id<=saved)break;newest=Math.Max(newest,id);
    var text=record.FormatDescription()??record.ToXml();if(text.Contains("DorriTia.exe",StringComparison.OrdinalIgnoreCase))
     Diagnostics.Report("windows-"+id,"Windows Application event "+record.Id,$"Event time: {record.TimeCreated:O}\nProvider: {record.ProviderName}\nRecord: {id}\n{text}",record.TimeCreated?.ToUniversalTime());
   }
   // The cursor advances even when nothing matched, so records already scanned are skipped next
   // time.
   System.IO.File.WriteAllText(cursorPath,newest.ToString(System.Globalization.CultureInfo.InvariantCulture));
  }catch(Exception error){Diagnostics.Write("Windows crash log import unavailable",error);}
 }
}
