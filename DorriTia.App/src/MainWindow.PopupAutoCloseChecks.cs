/*
 * Drives the capture popup's auto-close timer and the AI profile settings UI through scripted
 * checks that raise an exception or call Require when an expectation fails. Each popup check
 * builds a popup with a chosen duration, action delegate and hover predicate, then activates it.
 * It waits fixed delays and compares against a task that completes when the popup hides, and
 * closes any popup still open in a finally block. AiProfileChecks supplies shared helpers for
 * AiProfileRunState: recording results, finding controls by localized header or automation name,
 * settling layout and taking screenshots.
 */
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
 private sealed partial class PopupTimerChecks
 {
	/// <summary>
	/// Builds a popup with one "Copy" action, a Dutch localizer, the main window handle and the
	/// auto-close flag on. With no action given, the action resolves at once to a fixed success
	/// text. With no hover predicate, the pointer never counts as over the popup. So only the
	/// duration and the action's outcome drive the timer.
	/// </summary>
	internal CapturePopup CreatePopup(DorriTia.Core.ScreenshotRecord record,int seconds=1,Func<CaptureAction,nint,Task<string>> action=null,Func<bool> hover=null)
	{
		DorriTia.Core.ScreenshotRecord record2 = record;
		int seconds2 = seconds;
		List<CaptureAction> actions = new List<CaptureAction>(1) { new CaptureAction("Copy") };
		bool close = false;
		Localizer localizer = new Localizer("nl");
		nint handle = window.hwnd;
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
	/// <summary>
	/// With a 1 second duration the popup must still be open at 400 ms and then hide within a
	/// further 2000 ms.
	/// </summary>
	internal async Task VerifyAutoCloseAsync()
	{
		CapturePopup popup = CreatePopup(SampleRecord(true), 1, null, null);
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
			// Closes the popup only when the check failed before it hid, so a failed run does not
			// leave it on screen.
			if (!closed.IsCompleted)
			{
				popup.Close();
			}
		}
	}
	/// <summary>
	/// A duration of 0 turns the timer off, so the popup must stay open for 1400 ms, past the 1
	/// second used elsewhere.
	/// </summary>
	internal async Task VerifyZeroDurationKeepsOpenAsync()
	{
		CapturePopup popup = CreatePopup(SampleRecord(true), 0, null, null);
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
	/// <summary>
	/// The lambda captures the local, so setting hover to false later is seen on the popup's next
	/// check. While the lambda returns true, the popup must outlast its 1 second; once it returns
	/// false, the popup must hide within 2000 ms.
	/// </summary>
	internal async Task VerifyHoverPausesAsync()
	{
		bool hover = true;
		CapturePopup popup = CreatePopup(SampleRecord(true), 1, null, () => hover);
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
	/// <summary>
	/// Pinning at 200 ms must keep the popup open past 1200 ms, when a 1 second timer would have
	/// fired.
	/// </summary>
	internal async Task VerifyPinRestartsTimerAsync()
	{
		CapturePopup popup = CreatePopup(SampleRecord(true), 1, null, null);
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
			// Still open 300 ms after unpinning shows the count restarted from the full second
			// instead of resuming; the popup must then hide within 2000 ms.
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
	internal async Task VerifyActionHoldsTimerAsync()
	{
		// The action returns this pending task, so the popup stays inside a running action until
		// SetResult is called.
		TaskCompletionSource<string> work = new TaskCompletionSource<string>();
		CapturePopup popup = CreatePopup(SampleRecord(true), 1, (CaptureAction _, nint _) => work.Task, null);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(200);
			Task action = popup.RunActionAsync(0);
			await Task.Delay(1400);
			if (closed.IsCompleted)
			{
				throw new Exception("Closed during action");
			}
			work.SetResult("Gekopieerd");
			await action;
			// A popup still open 300 ms after the action ends shows the duration restarted at
			// completion.
			await Task.Delay(300);
			if (closed.IsCompleted || !(await MainWindow.AwaitWithDelayAsync(closed, 2000)))
			{
				throw new Exception("Action did not restart duration");
			}
		}
		finally
		{
			// Completes the action if the check failed early, so the pending action does not stay
			// waiting; TrySetResult does nothing once a result is set.
			work.TrySetResult("");
			if (!closed.IsCompleted)
			{
				popup.RequestClose();
			}
		}
	}
	internal async Task VerifyRetryRestartsTimerAsync()
	{
		bool fail = true;
		// Reading fail at call time lets the same popup see a failing first run and a successful
		// retry.
		CapturePopup popup = CreatePopup(SampleRecord(true), 1, (CaptureAction _, nint _) => fail ? Task.FromException<string>(new InvalidOperationException("Timer test error")) : Task.FromResult("Gekopieerd"), null);
		Task closed = MainWindow.WhenHidden(popup);
		popup.Activate();
		try
		{
			await Task.Delay(200);
			// Awaited without a catch, so the check expects RunActionAsync to absorb the action's
			// exception rather than rethrow it.
			await popup.RunActionAsync(0);
			// After an error the popup must stay open past its duration so the error remains
			// visible.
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
	internal async Task VerifyUnsavedStaysOpenAsync()
	{
		// SampleRecord(false) gives a record that is not yet in the library, which should keep the popup
		// open.
		DorriTia.Core.ScreenshotRecord record = SampleRecord(false);
		// The action flips InLibrary on the same record object the popup holds, so running it must
		// turn the timer on.
		CapturePopup popup = CreatePopup(record, 1, (CaptureAction _, nint _) => { record.InLibrary = true; return Task.FromResult("Opgeslagen"); }, null);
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
	/// <summary>
	/// Runs the real ShowCapturePopup path on the first library record with a 2 second auto-close
	/// and no hover pause. It then requires that within 3500 ms the popup hides, the window drops
	/// it from capturePopups and the record id from popupRecords, and the record's file still
	/// exists.
	/// </summary>
	internal async Task VerifyPopupCleanupAsync()
	{
		// The settings are cloned so the finally block can put back the user's values changed
		// below.
		DorriTia.Core.AppSettings saved = MainWindow.Clone(window.settings);
		CapturePopup popup = null;
		Task closed = null;
		try
		{
			window.settings.PopupAutoClose = true;
			window.settings.PopupAutoCloseSeconds = 2;
			window.settings.PopupPauseOnHover = false;
			// First throws when the query returns no record, which fails the check.
			DorriTia.Core.ScreenshotRecord record = window.library.Query(new DorriTia.Core.LibraryFilter("", false, false, "", null, null, "", "", 0, null, 0)).First();
			window.ShowCapturePopup(record, null, null);
			popup = (CapturePopup)window.capturePopups.Last();
			closed = MainWindow.WhenHidden(popup);
			// WaitAsync throws TimeoutException if the preview is not ready within 5 seconds.
			await popup.PreviewReady.WaitAsync(TimeSpan.FromSeconds(5));
			await Task.Delay(200);
			string path = Path.Combine(output, "capture-popup-countdown.png");
			// The file is created empty, then WindowCapture.SaveAsync writes the captured window
			// image into it.
			File.WriteAllBytes(path, Array.Empty<byte>());
			await WindowCapture.SaveAsync(popup.Handle, path, false);
			if (!(await MainWindow.AwaitWithDelayAsync(closed, 3500)) || window.popupRecords.Contains(record.Id) || window.capturePopups.Contains(popup) || !File.Exists(record.FilePath))
			{
				throw new Exception("Timed popup did not clean up ownership while preserving saved capture");
			}
		}
		finally
		{
			window.settings = saved;
			// closed is still null if the exception came before WhenHidden, and "?. != true"
			// treats that as not yet closed.
			if (popup != null && closed?.IsCompleted != true)
			{
				popup.Close();
			}
		}
	}
}
private sealed class AiProfileChecks
{
	public List<object> results;
	public MainWindow window;
	public string output;
	public Window fixture;
	public Func<bool> hasWorkModel;
	public Func<bool> hasPrivateModel;
	public Func<ComboBox, bool> isProfilePicker;
	public Func<CheckBox, bool> isUseGeneralBox;
	public Func<ComboBox, bool> hasProfileHeader;
	public Func<ComboBox, bool> isAiProfileComboBox;
	public Func<ToggleSwitch, bool> isAutoCategorizeToggle;
	public Func<bool> isConsentDialogOpen;
	public Func<bool> consentDialogShown;
	public Func<bool> isDeleteDialogOpen;
	public Func<bool> isDeleteDialogClosed;
	public Func<bool> deleteDialogShown;
	public Func<bool> deleteDialogGone;
	/// <summary>
	/// Appends an anonymous result holding the name and an ok flag. A thrown exception is logged
	/// and recorded with its full text, so one failing check does not stop the caller from running
	/// the next.
	/// </summary>
	internal async Task RunTestAsync(string name,Func<Task> test)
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
	internal Button ButtonByName(string key)
	{
		// Matches the automation name against the localized string for key, so lookups follow the
		// current language; Single throws when zero or several buttons match.
		return MainWindow.Descendants(window.mainHost).OfType<Button>().Single((Button b) => AutomationProperties.GetName(b) == window.l[key]);
	}
	internal ComboBox ProfilePicker()
	{
		// The visibility filter lets Single skip collapsed combo boxes that carry the same
		// localized header.
		return MainWindow.Descendants(window.mainHost).OfType<ComboBox>().Single((ComboBox c) => Equals(c.Header, window.l["AiProfile"]) && c.Visibility == Visibility.Visible);
	}
	internal TextBox TextBoxByHeader(string key)
	{
		return MainWindow.Descendants(window.mainHost).OfType<TextBox>().Single((TextBox t) => Equals(t.Header, window.l[key]));
	}
	/// <summary>
	/// The 300 ms delay and forced layout pass let ActualWidth and rendered content catch up before
	/// they are read or captured.
	/// </summary>
	internal async Task SettleAsync()
	{
		await Task.Delay(300);
		window.root.UpdateLayout();
	}
	internal async Task SaveScreenshotAsync(string name)
	{
		await SettleAsync();
		string path = Path.Combine(output, name + ".png");
		File.WriteAllBytes(path, Array.Empty<byte>());
		await WindowCapture.SaveAsync(window.hwnd, path, false);
	}
	internal bool HasPrivateModel()
	{
		return ((System.Collections.Generic.IEnumerable<MainWindow.ModelChoice>)window.aiModelPicker.ItemsSource).Any((MainWindow.ModelChoice m) => m.Id == "fixture-private");
	}
	/// <summary>
	/// IsProfilePicker, HasProfileHeader and IsAiProfileComboBox match on the header alone and,
	/// unlike ProfilePicker, ignore visibility.
	/// </summary>
	internal bool IsProfilePicker(ComboBox c)
	{
		return Equals(c.Header, window.l["AiProfile"]);
	}
	internal bool IsUseGeneralBox(CheckBox c)
	{
		return Equals(c.Content, window.l["UseGeneralSettings"]);
	}
	internal bool HasProfileHeader(ComboBox c)
	{
		return Equals(c.Header, window.l["AiProfile"]);
	}
	internal bool IsAiProfileComboBox(ComboBox c)
	{
		return Equals(c.Header, window.l["AiProfile"]);
	}
	internal bool IsAutoCategorizeToggle(ToggleSwitch t)
	{
		return AutomationProperties.GetName(t) == window.l["AutoShort"];
	}
	internal bool IsConsentDialogOpen()
	{
		return window.aiConsentDialog != null;
	}
	internal bool ConsentDialogShown()
	{
		return window.aiConsentDialog != null;
	}
	/// <summary>
	/// Sizes the window to 1100 by 850 scaled by DPI; at 144 DPI the scale is 1.5, giving 1650 by
	/// 1275 pixels. It then rebuilds the shell for three languages in both themes, six runs in all.
	/// Each run requires the picker wider than 300 and narrower than mainHost, and saves a
	/// screenshot.
	/// </summary>
	internal async Task VerifyPickerFitsLanguagesAsync()
	{
		double scale = Native.GetDpiForWindow(window.hwnd) / 96.0;
		window.AppWindow.Resize(new SizeInt32((int)(1100.0 * scale), (int)(850.0 * scale)));
		foreach (string lang in new[] { "nl", "de", "fr" })
		{
			foreach (string theme in new[] { "Light", "Dark" })
			{
				window.l.Language=lang;
				window.settings.Language=lang;
				window.settings.Theme=theme;
				window.settingsDraft=MainWindow.Clone(window.settings);
				window.BuildShell();
				await SettleAsync();
				MainWindow.Require(ProfilePicker().ActualWidth>300.0&&ProfilePicker().ActualWidth<window.mainHost.ActualWidth, "Profile picker clipped");
				await SaveScreenshotAsync("ai-profile-"+lang+"-"+theme.ToLowerInvariant());
			}
		}
		// Resets both languages to nl; the theme keeps the loop's last value, Dark.
		window.l.Language=window.settings.Language="nl";
	}
	/// <summary>
	/// Open and shown both mean aiProfileDeleteDialog is set; closed and gone both mean it is null.
	/// </summary>
	internal bool IsDeleteDialogOpen()
	{
		return window.aiProfileDeleteDialog != null;
	}
	internal bool IsDeleteDialogClosed()
	{
		return window.aiProfileDeleteDialog == null;
	}
	internal bool DeleteDialogShown()
	{
		return window.aiProfileDeleteDialog != null;
	}
	internal bool DeleteDialogGone()
	{
		return window.aiProfileDeleteDialog == null;
	}
}
private sealed partial class AiProfileRunState
{
	/// <summary>
	/// Id of the profile added by VerifyProfileSwitchKeepsDraftAsync, which IsWorkProfile compares
	/// against.
	/// </summary>
	public string workId;
	public string copyId;
	public AiProfile work;
	public MainWindow.AiProfileFixtureHandler handler;
	public System.Drawing.Rectangle bounds;
	public nint handle;
	public DorriTia.Core.ScreenshotRecord recordForAction;
	public AiProfileChecks checks;
	public Func<AiProfile, bool> isWorkProfile;
	public Func<AiProfile, bool> chr;
	public Func<AiProfile, bool> chs;
	public Func<AiProfile, bool> cht;
	public Func<AiProfile, bool> chu;
	public Func<AiProfile, bool> chv;

	/// <summary>
	/// Adds a profile and fills its fields, switches the picker to the default profile and back,
	/// then requires every field to return unchanged. The base draft must also keep its
	/// fixture-base model, which shows profile edits stay off the base.
	/// </summary>
	internal async Task VerifyProfileSwitchKeepsDraftAsync()
	{
		MainWindow.Click(checks.ButtonByName("AddAiProfile"));
		await checks.SettleAsync();
		// Adding a profile makes it the one being edited, so its id is kept for switching back.
		workId = checks.window.editingAiProfileId;
		checks.TextBoxByHeader("ProfileName").Text = "Werk";
		checks.TextBoxByHeader("AiFolderContext").Text = "Group by customer and project.";
		// The provider combo box is found by an option list containing OpenAI, and its second
		// entry is selected.
		MainWindow.Descendants(checks.window.mainHost).OfType<ComboBox>().Single((ComboBox c) => c.ItemsSource is string[] values && values.Contains("OpenAI")).SelectedIndex = 1;
		checks.TextBoxByHeader("Endpoint").Text = "https://work.example.test/v1/chat/completions";
		MainWindow.Descendants(checks.window.mainHost).OfType<PasswordBox>().Single().Password = "fixture-work-key";
		Func<bool> func = checks.hasWorkModel;
		if (func == null)
		{
			// The predicate is built once and stored in checks.hasWorkModel for reuse;
			// WaitForUiAsync waits on it until the fixture work model is listed.
			func = checks.hasWorkModel = () => ((System.Collections.Generic.IEnumerable<MainWindow.ModelChoice>)checks.window.aiModelPicker.ItemsSource).Any((MainWindow.ModelChoice m) => m.Id == "fixture-work");
		}
		await MainWindow.WaitForUiAsync(func);
		checks.window.aiModelPicker.SelectedValue = "fixture-work";
		checks.ProfilePicker().SelectedValue = "default";
		await checks.SettleAsync();
		checks.ProfilePicker().SelectedValue = workId;
		await checks.SettleAsync();
		MainWindow.Require(checks.TextBoxByHeader("AiFolderContext").Text == "Group by customer and project." && checks.TextBoxByHeader("Endpoint").Text.Contains("work.example.test") && MainWindow.Descendants(checks.window.mainHost).OfType<PasswordBox>().Single().Password == "fixture-work-key" && Equals(checks.window.aiModelPicker.SelectedValue, "fixture-work"), "Switching lost profile-specific draft fields");
		MainWindow.Require(((AiOptions)checks.window.settingsDraft).AiModel == "fixture-base", "Editing custom profile changed base");
		await checks.SaveScreenshotAsync("ai-profile-work");
	}

	internal bool IsWorkProfile(AiProfile p)
	{
		return p.Id == workId;
	}
}
}
