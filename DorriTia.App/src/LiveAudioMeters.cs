using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DorriTia.Core;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
namespace DorriTia.App;

/// <summary>
/// The recording dialog's live levels: one peak meter for system audio and one for the
/// microphone, read from the endpoints a recording with the same settings would use. Nothing is
/// recorded.
/// </summary>
sealed class LiveAudioMeters : StackPanel, IDisposable
{
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
    internal LiveAudioMeters(Localizer l)
    {
        Spacing = 8;
        SystemAudio = new(l["SystemAudio"]); Microphone = new(l["Microphone"]);
        Children.Add(SystemAudio); Children.Add(Microphone);
        timer.Tick += delegate { SystemAudio.Read(); Microphone.Read(); };
    }
    internal Meter SystemAudio { get; }
    internal Meter Microphone { get; }
    internal bool IsRunning => timer.IsEnabled;

    /// <summary>
    /// Reopens both meters for options: the chosen endpoint, or the default one when none is
    /// chosen; a source that is off is closed. Call it whenever options or the device list change.
    /// </summary>
    internal void Monitor(RecordingSettings options)
    {
        SystemAudio.Open(options.SystemAudio, options.OutputDevice, capture: false);
        Microphone.Open(options.Microphone, options.MicrophoneDevice, capture: true);
        timer.Start();
    }

    public void Dispose() { timer.Stop(); SystemAudio.Close(); Microphone.Close(); }

    internal sealed class Meter : Grid
    {
        internal Meter(string label)
        {
            ColumnSpacing = 10;
            ColumnDefinitions.Add(new() { Width = new(120) }); ColumnDefinitions.Add(new()); ColumnDefinitions.Add(new() { Width = new(44) });
            Ui.Place(this, Ui.SingleLine(label, 12, "738196"), 0, 0); Ui.Place(this, Bar, 0, 1); Ui.Place(this, Percent, 0, 2);
            Ui.Name(Bar, label);
        }
        internal TextBlock Percent { get; } = Ui.Text("—", 12, "738196");
        internal ProgressBar Bar { get; } = new() { Maximum = 100, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>The open endpoint; null while the source is off or could not be opened.</summary>
        internal Level? Source { get; private set; }
        /// <summary>The source is on but its endpoint is missing or could not be opened.</summary>
        internal bool Failed { get; private set; }

        internal void Open(bool enabled, string device, bool capture)
        {
            Close();
            if (!enabled) return;
            try { Source = new(device.Length > 0 ? device : AudioDevices.DefaultId(capture) ?? throw new InvalidOperationException("AudioDeviceMissing"), capture); Show(0); }
            catch (Exception exception) { App.Log(exception); Failed = true; }
        }

        internal void Read()
        {
            if (Source is null) return;
            // An endpoint unplugged while open fails here; the meter then shows failure, not its last level.
            try { Show(Source.Peak()); }
            catch (Exception exception) { App.Log(exception); Close(); Failed = true; }
        }

        internal void Close() { Source?.Dispose(); Source = null; Failed = false; Bar.Value = 0; Percent.Text = "—"; }

        void Show(float peak) { Bar.Value = Math.Round(Math.Clamp(peak, 0, 1) * 100); Percent.Text = Bar.Value + "%"; }
    }

    /// <summary>The peak meter of one endpoint.</summary>
    internal sealed class Level : IDisposable
    {
        readonly IAudioMeterInformation meter;
        readonly IAudioClient? stream;
        internal Level(string deviceId, bool capture)
        {
            DeviceId = deviceId;
            var device = AudioDevices.Open(deviceId);
            var iid = typeof(IAudioMeterInformation).GUID;
            device.Activate(ref iid, 23, 0, out var meterObject); // 23: CLSCTX_ALL
            meter = (IAudioMeterInformation)meterObject;
            if (!capture) return; // A render endpoint's meter reads what is being played.
            // A capture endpoint's meter reads silence while no stream is open on it, so a shared
            // stream is opened and started; its data is never read.
            iid = typeof(IAudioClient).GUID;
            device.Activate(ref iid, 23, 0, out var clientObject);
            stream = (IAudioClient)clientObject;
            stream.GetMixFormat(out var format);
            try { stream.Initialize(0, 0, 1_000_000, 0, format, 0); } // shared mode, 100 ms buffer
            finally { Marshal.FreeCoTaskMem(format); }
            stream.Start();
        }
        internal string DeviceId { get; }
        internal float Peak() { meter.GetPeakValue(out var peak); return peak; }
        public void Dispose()
        {
            // Stop fails on an endpoint that has gone away; releasing the stream ends it either way.
            if (stream is not null) { try { stream.Stop(); } catch (COMException) { } Marshal.ReleaseComObject(stream); }
            Marshal.ReleaseComObject(meter);
        }
    }

    [ComImport, Guid("C02216F6-8C67-4B5B-9D00-D008E73E0064"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioMeterInformation { void GetPeakValue(out float peak); }

    [ComImport, Guid("1CB9AD4C-DBFA-4C32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IAudioClient
    {
        void Initialize(int shareMode, int streamFlags, long bufferDuration, long periodicity, nint format, nint session);
        void GetBufferSize(out int frames);
        void GetStreamLatency(out long latency);
        void GetCurrentPadding(out int frames);
        void IsFormatSupported(int shareMode, nint format, out nint closest);
        void GetMixFormat(out nint format);
        void GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        void Start();
        void Stop();
    }
}
