using DorriTia.Core;

namespace DorriTia.App;

/// <summary>
/// Owns a temporary recording that is never offered to the library.
/// </summary>
internal sealed class RecordingTestSession : IDisposable
{
    private readonly string folder;
    private VideoRecorder? recorder;

    /// <summary>
    /// Temporary video path.
    /// </summary>
    internal string FilePath => Path.Combine(folder, "test.mp4");

    /// <summary>
    /// Creates a session below the application temporary root.
    /// </summary>
    internal RecordingTestSession(string root)
    {
        folder = Path.Combine(root, "recording-tests", Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// Records exactly the requested area for a bounded duration.
    /// </summary>
    /// <param name="remaining">Called with the seconds remaining.</param>
    internal async Task<MediaInfo> RecordAsync(
        Rectangle area,
        RecordingSettings options,
        int seconds,
        CancellationToken token,
        Action<int>? remaining = null)
    {
        // Test recordings are limited to 1 to 15 seconds; anything else throws before a recorder
        // is created.
        if (seconds is < 1 or > 15)
            throw new ArgumentOutOfRangeException(nameof(seconds));
        token.ThrowIfCancellationRequested();

        recorder = new VideoRecorder();
        bool started = false;
        try
        {
            await recorder.StartAsync(
                FilePath,
                nint.Zero,
                area,
                options);
            // Only a recorder that actually started has a completion worth awaiting during
            // cleanup.
            started = true;
            token.ThrowIfCancellationRequested();

            // One tick per second, counting down from the requested seconds to 1; cancellation
            // ends the delay with an exception.
            for (int left = seconds; left > 0; left--)
            {
                remaining?.Invoke(left);
                await Task.Delay(1000, token);
            }

            recorder.Stop();
            // Probing waits for the file to finish; a finalize taking over 45 seconds throws a
            // TimeoutException.
            await recorder.Completion.WaitAsync(
                TimeSpan.FromSeconds(45),
                token);
            return await MediaTools.ProbeAsync(FilePath, token);
        }
        finally
        {
            // Stop runs again on every exit path, including failure or cancellation before the
            // normal stop.
            recorder.Stop();
            if (started)
            {
                try
                {
                    // The cleanup wait takes no token so a cancelled session still lets the file
                    // close before disposal; its errors are swallowed so the original exception
                    // surfaces.
                    await recorder.Completion.WaitAsync(
                        TimeSpan.FromSeconds(45));
                }
                catch
                {
                }
            }
            recorder.Dispose();
            recorder = null;
        }
    }

    /// <summary>
    /// Deletes the temporary folder.
    /// </summary>
    public void Dispose()
    {
        recorder?.Dispose();
        recorder = null;
        try
        {
            // Deleting the whole folder removes the video and any side files; failures are only
            // logged so Dispose never throws.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
    }
}
