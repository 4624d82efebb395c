using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using DorriTia;
using DorriTia.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using Application = Microsoft.UI.Xaml.Application;
using NativeClipboard = System.Windows.Forms.Clipboard;
using SystemColors = System.Drawing.SystemColors;
using SystemIcons = System.Drawing.SystemIcons;
using Task = System.Threading.Tasks.Task;
namespace DorriTia.App;
public sealed partial class MainWindow:Window{
 private sealed partial class fx
 {
	/// <summary>
	/// Builds a popup with one "Copy" action, a Dutch localizer and autoclose on. When no action is
	/// given, it reports "Gekopieerd" at once. When no hover probe is given, the pointer is never
	/// over the popup.
	/// </summary>
	internal CapturePopup cfo(DorriTia.Core.ScreenshotRecord record,int seconds=1,Func<CaptureAction,nint,Task<string>> action=null,Func<bool> hover=null)
	{
		DorriTia.Core.ScreenshotRecord record2 = record;
		int seconds2 = seconds;
		List<CaptureAction> actions = new List<CaptureAction>(1) { new CaptureAction("Copy") };
		bool close = false;
		Localizer localizer = new Localizer("nl");
		nint handle = cfm.hwnd;
		Func<CaptureAction, nint, Task<string>> func = action;
		if (action == null)
		{
			func = (CaptureAction _, nint _) => Task.FromResult("Gekopieerd");
		}
		int seconds3 = seconds2;
		bool auto = true;
		Func<bool> hover2 = hover;
		if (hover == null)
		{
			hover2 = () => false;
		}
		return new CapturePopup(record2, actions, close, localizer, handle, func, seconds3, auto, hover2);
	}
	internal async Task cfp()
	{
		// Autoclose after 1 second: at 400 ms the popup must still be open, and within a further
		// 2000 ms it must have closed. The saved capture file must survive the close.
		CapturePopup popup = cfo(cfn(true), 1, null, null);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(400);
			if (closed.IsCompleted)
			{
				throw new Exception("Closed before configured duration");
			}
			// AwaitWithDelayAsync is awaited as a bool, true once closed completes within the given milliseconds.
			// Short-circuit means the file check runs only after the close is confirmed.
			if (!(await MainWindow.AwaitWithDelayAsync(closed, 2000)) || !File.Exists(capture))
			{
				throw new Exception("Popup did not close or removed saved image");
			}
		}
		finally
		{
			if (!closed.IsCompleted)
			{
				popup.Close();
			}
		}
	}
	internal async Task cfq()
	{
		// A duration of 0 should disable the timer, so after 1400 ms, well past a 1 second
		// timeout, the popup must still be open.
		CapturePopup popup = cfo(cfn(true), 0, null, null);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(1400);
			if (closed.IsCompleted)
			{
				throw new Exception("Disabled timer closed popup");
			}
		}
		finally
		{
			if (!closed.IsCompleted)
			{
				popup.Close();
			}
		}
	}
	internal async Task cfr()
	{
		// The hover lambda captures this local, so setting it false later is seen by the popup on
		// its next check.
		bool hover = true;
		CapturePopup popup = cfo(cfn(true), 1, null, () => hover);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(1400);
			if (closed.IsCompleted)
			{
				throw new Exception("Hover did not pause timer");
			}
			hover = false;
			if (!(await MainWindow.AwaitWithDelayAsync(closed, 2000)))
			{
				throw new Exception("Leaving did not resume timer");
			}
		}
		finally
		{
			if (!closed.IsCompleted)
			{
				popup.Close();
			}
		}
	}
	internal async Task cfs()
	{
		CapturePopup popup = cfo(cfn(true), 1, null, null);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(200);
			// InvokePopupKeepOpen is called twice: the first call pins the popup and the second unpins it.
			MainWindow.InvokePopupKeepOpen(popup);
			await Task.Delay(1400);
			if (closed.IsCompleted)
			{
				throw new Exception("Pinned popup closed");
			}
			MainWindow.InvokePopupKeepOpen(popup);
			// After unpinning, 300 ms is shorter than the 1 second duration, so an early close
			// here means the old elapsed time was kept instead of restarting.
			await Task.Delay(300);
			if (closed.IsCompleted || !(await MainWindow.AwaitWithDelayAsync(closed, 2000)))
			{
				throw new Exception("Unpin did not restart duration");
			}
		}
		finally
		{
			if (!closed.IsCompleted)
			{
				popup.Close();
			}
		}
	}
	internal async Task cft()
	{
		// The action stays pending until SetResult is called, which holds the popup in its running
		// state.
		TaskCompletionSource<string> work = new TaskCompletionSource<string>();
		CapturePopup popup = cfo(cfn(true), 1, (CaptureAction _, nint _) => work.Task, null);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(200);
			// Not awaited here, so the popup stays mid-action during the delay below.
			Task action = popup.RunActionAsync(0);
			await Task.Delay(1400);
			if (closed.IsCompleted)
			{
				throw new Exception("Closed during action");
			}
			work.SetResult("Gekopieerd");
			await action;
			await Task.Delay(300);
			if (closed.IsCompleted || !(await MainWindow.AwaitWithDelayAsync(closed, 2000)))
			{
				throw new Exception("Action did not restart duration");
			}
		}
		finally
		{
			// This completes the pending action even when the test fails, so the awaited action
			// does not hang.
			work.TrySetResult("");
			if (!closed.IsCompleted)
			{
				// This uses RequestClose rather than Close, unlike the other tests.
				popup.RequestClose();
			}
		}
	}
	internal async Task cfu()
	{
		bool fail = true;
		// The action reads fail each time it runs, so the same popup sees a failure first and a
		// success on retry.
		CapturePopup popup = cfo(cfn(true), 1, (CaptureAction _, nint _) => fail ? Task.FromException<string>(new InvalidOperationException("Timer test error")) : Task.FromResult("Gekopieerd"), null);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(200);
			// Awaiting the failing action does not throw here, so RunActionAsync must catch and
			// show the error itself.
			await popup.RunActionAsync(0);
			await Task.Delay(1400);
			if (closed.IsCompleted)
			{
				throw new Exception("Error was auto-dismissed");
			}
			fail = false;
			await popup.RunActionAsync(0);
			if (!(await MainWindow.AwaitWithDelayAsync(closed, 2000)))
			{
				throw new Exception("Successful retry did not restart timer");
			}
		}
		finally
		{
			if (!closed.IsCompleted)
			{
				popup.Close();
			}
		}
	}
	internal async Task cfv()
	{
		// cfn(false) gives a record that is not yet in the library, which should keep the popup
		// open.
		DorriTia.Core.ScreenshotRecord record = cfn(false);
		// The action marks the record as in the library, and that change alone should switch
		// autoclose on.
		CapturePopup popup = cfo(record, 1, (CaptureAction _, nint _) => { record.InLibrary = true; return Task.FromResult("Opgeslagen"); }, null);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(1400);
			if (closed.IsCompleted)
			{
				throw new Exception("Unsaved capture auto-dismissed");
			}
			await popup.RunActionAsync(0);
			if (!(await MainWindow.AwaitWithDelayAsync(closed, 2000)))
			{
				throw new Exception("Saved capture did not enable timer");
			}
		}
		finally
		{
			if (!closed.IsCompleted)
			{
				popup.Close();
			}
		}
	}
	internal async Task cfw()
	{
		// Live settings are changed below, so a clone is taken here and restored in finally, even
		// when the test fails.
		DorriTia.Core.AppSettings saved = MainWindow.Clone(cfm.settings);
		CapturePopup popup = null;
		Task closed = null;
		try
		{
			cfm.settings.PopupAutoClose = true;
			cfm.settings.PopupAutoCloseSeconds = 2;
			cfm.settings.PopupPauseOnHover = false;
			// The filter is meant to match any record. First() throws when the library is empty.
			DorriTia.Core.ScreenshotRecord record = cfm.library.Query(new DorriTia.Core.LibraryFilter("", false, false, "", null, null, "", "", 0, null, 0)).First();
			cfm.ShowCapturePopup(record, null, null);
			// This relies on ShowCapturePopup appending the new popup last in capturePopups.
			popup = (CapturePopup)cfm.capturePopups.Last();
			closed = MainWindow.WhenHidden(popup);
			await popup.PreviewReady.WaitAsync(TimeSpan.FromSeconds(5));
			await Task.Delay(200);
			string path = Path.Combine(output, "capture-popup-countdown.png");
			// Creates an empty file before SaveAsync writes the screenshot to this path.
			File.WriteAllBytes(path, Array.Empty<byte>());
			await WindowCapture.SaveAsync(popup.Handle, path, false);
			// The 3500 ms wait covers the 2 second setting plus the preview and delay time. Once
			// closed, the popup and its record id must be gone from the window's tracking lists,
			// while the image file stays on disk.
			if (!(await MainWindow.AwaitWithDelayAsync(closed, 3500)) || cfm.popupRecords.Contains(record.Id) || cfm.capturePopups.Contains(popup) || !File.Exists(record.FilePath))
			{
				throw new Exception("Timed popup did not clean up ownership while preserving saved capture");
			}
		}
		finally
		{
			cfm.settings = saved;
			if (popup != null && closed?.IsCompleted != true)
			{
				popup.Close();
			}
		}
	}
}
private sealed class gd
{
	public List<object> results;
	public MainWindow cgc;
	public string output;
	public Window fixture;
	public Func<bool> cgd;
	public Func<bool> cge;
	public Func<ComboBox, bool> cgf;
	public Func<CheckBox, bool> cgg;
	public Func<ComboBox, bool> cgh;
	public Func<ComboBox, bool> cgi;
	public Func<ToggleSwitch, bool> cgj;
	public Func<bool> cgk;
	public Func<bool> cgl;
	public Func<bool> cgm;
	public Func<bool> cgn;
	public Func<bool> cgo;
	public Func<bool> cgp;
	/// <summary>
	/// Runs one named test and records pass or fail. Exceptions are logged and stored with their
	/// text, never rethrown, so the later tests still run.
	/// </summary>
	internal async Task cgq(string name,Func<Task> test)
	{
		try
		{
			await test();
			results.Add(new { name, ok = true });
		}
		catch(Exception err)
		{
			App.Log(err);
			results.Add(new { name, ok = false, error = err.ToString() });
		}
	}
	internal Button cgr(string key)
	{
		// Single throws if zero or more than one button carries the localized name, which also
		// checks that the name is unique.
		return MainWindow.Descendants(cgc.mainHost).OfType<Button>().Single((Button b) => AutomationProperties.GetName(b) == cgc.l[key]);
	}
	internal ComboBox cgs()
	{
		// Filters to the visible picker, since more than one ComboBox may share the "AiProfile"
		// header.
		return MainWindow.Descendants(cgc.mainHost).OfType<ComboBox>().Single((ComboBox c) => Equals(c.Header, cgc.l["AiProfile"]) && c.Visibility == Visibility.Visible);
	}
	internal TextBox cgu(string key)
	{
		return MainWindow.Descendants(cgc.mainHost).OfType<TextBox>().Single((TextBox t) => Equals(t.Header, cgc.l[key]));
	}
	/// <summary>
	/// Waits for pending UI work before forcing a layout pass, so measurements and captures see the
	/// settled state.
	/// </summary>
	internal async Task cgv()
	{
		await Task.Delay(300);
		cgc.root.UpdateLayout();
	}
	internal async Task cgw(string name)
	{
		await cgv();
		string path = Path.Combine(output, name + ".png");
		File.WriteAllBytes(path, Array.Empty<byte>());
		await WindowCapture.SaveAsync(cgc.hwnd, path, false);
	}
	internal bool cgy()
	{
		return ((System.Collections.Generic.IEnumerable<MainWindow.ModelChoice>)cgc.aiModelPicker.ItemsSource).Any((MainWindow.ModelChoice m) => m.Id == "fixture-private");
	}
	internal bool cgz(ComboBox c)
	{
		return Equals(c.Header, cgc.l["AiProfile"]);
	}
	internal bool cha(CheckBox c)
	{
		return Equals(c.Content, cgc.l["UseGeneralSettings"]);
	}
	internal bool chb(ComboBox c)
	{
		return Equals(c.Header, cgc.l["AiProfile"]);
	}
	internal bool chc(ComboBox c)
	{
		return Equals(c.Header, cgc.l["AiProfile"]);
	}
	internal bool chd(ToggleSwitch t)
	{
		return AutomationProperties.GetName(t) == cgc.l["AutoShort"];
	}
	internal bool che()
	{
		return cgc.aiConsentDialog != null;
	}
	internal bool chf()
	{
		return cgc.aiConsentDialog != null;
	}
	internal async Task chg()
	{
		// GetDpiForWindow returns 96 at 100% scaling, so at 150% (144 DPI) the window becomes
		// 1650x1275 physical pixels for a 1100x850 logical size.
		double scale = Native.GetDpiForWindow(cgc.hwnd) / 96.0;
		cgc.AppWindow.Resize(new SizeInt32((int)(1100.0 * scale), (int)(850.0 * scale)));
		foreach (string lang in new[] { "nl", "de", "fr" })
		{
			foreach (string theme in new[] { "Light", "Dark" })
			{
				cgc.l.Language=lang;
				cgc.settings.Language=lang;
				cgc.settings.Theme=theme;
				// The draft is cloned after each language and theme change so that BuildShell
				// renders from the new values.
				cgc.settingsDraft=MainWindow.Clone(cgc.settings);
				cgc.BuildShell();
				await cgv();
				// The picker must be wider than 300 px yet narrower than the host, or its text is
				// taken as clipped.
				MainWindow.Require(cgs().ActualWidth>300.0&&cgs().ActualWidth<cgc.mainHost.ActualWidth, "Profile picker clipped");
				await cgw("ai-profile-"+lang+"-"+theme.ToLowerInvariant());
			}
		}
		// Leaves both the localizer and the settings set to Dutch, which the later fixtures
		// expect.
		cgc.l.Language=cgc.settings.Language="nl";
	}
	internal bool chh()
	{
		return cgc.aiProfileDeleteDialog != null;
	}
	internal bool chi()
	{
		return cgc.aiProfileDeleteDialog == null;
	}
	internal bool chj()
	{
		return cgc.aiProfileDeleteDialog != null;
	}
	internal bool chk()
	{
		return cgc.aiProfileDeleteDialog == null;
	}
}
private sealed partial class gg
{
	public string workId;
	public string copyId;
	public AiProfile work;
	public MainWindow.AiProfileFixtureHandler handler;
	public System.Drawing.Rectangle bounds;
	public nint handle;
	public DorriTia.Core.ScreenshotRecord recordForAction;
	public gd chp;
	public Func<AiProfile, bool> chq;
	public Func<AiProfile, bool> chr;
	public Func<AiProfile, bool> chs;
	public Func<AiProfile, bool> cht;
	public Func<AiProfile, bool> chu;
	public Func<AiProfile, bool> chv;

	internal async Task chw()
	{
		MainWindow.Click(chp.cgr("AddAiProfile"));
		await chp.cgv();
		// The new profile's id is read from the editor state right after the add button is
		// pressed.
		workId = chp.cgc.editingAiProfileId;
		chp.cgu("ProfileName").Text = "Werk";
		chp.cgu("AiFolderContext").Text = "Group by customer and project.";
		MainWindow.Descendants(chp.cgc.mainHost).OfType<ComboBox>().Single((ComboBox c) => c.ItemsSource is string[] values && values.Contains("OpenAI")).SelectedIndex = 1;
		chp.cgu("Endpoint").Text = "https://work.example.test/v1/chat/completions";
		MainWindow.Descendants(chp.cgc.mainHost).OfType<PasswordBox>().Single().Password = "fixture-work-key";
		Func<bool> func = chp.cgd;
		if (func == null)
		{
			func = chp.cgd = () => ((System.Collections.Generic.IEnumerable<MainWindow.ModelChoice>)chp.cgc.aiModelPicker.ItemsSource).Any((MainWindow.ModelChoice m) => m.Id == "fixture-work");
		}
		// The model list fills asynchronously once the endpoint and key are set, so this waits for
		// the fixture model to appear before selecting it.
		await MainWindow.WaitForUiAsync(func);
		chp.cgc.aiModelPicker.SelectedValue = "fixture-work";
		// Switches to the default profile and back again. The work profile's unsaved draft fields
		// must survive the round trip.
		chp.cgs().SelectedValue = "default";
		await chp.cgv();
		chp.cgs().SelectedValue = workId;
		await chp.cgv();
		MainWindow.Require(chp.cgu("AiFolderContext").Text == "Group by customer and project." && chp.cgu("Endpoint").Text.Contains("work.example.test") && MainWindow.Descendants(chp.cgc.mainHost).OfType<PasswordBox>().Single().Password == "fixture-work-key" && Equals(chp.cgc.aiModelPicker.SelectedValue, "fixture-work"), "Switching lost profile-specific draft fields");
		// Editing the custom profile must leave the base model setting unchanged.
		MainWindow.Require(((AiOptions)chp.cgc.settingsDraft).AiModel == "fixture-base", "Editing custom profile changed base");
		await chp.cgw("ai-profile-work");
	}

	internal bool chy(AiProfile p)
	{
		return p.Id == workId;
	}
}
}
