/*
 * Runs the tools in a "media" folder beside the app to read video properties, grab single frames
 * and render whole projects. RunAsync is the shared launcher. It drains stdout and stderr
 * together, kills the process tree on cancellation and throws with the stderr tail on a non-zero
 * exit. ExportAsync cuts the project's clips down to the requested time window and probes each
 * one. It then builds a single filter graph and renders into a hidden temp file in the destination
 * folder, which replaces the destination only after the render succeeds. Temporary caption and
 * overlay files are removed in the finally block whatever the outcome.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DorriTia.Core;

namespace DorriTia.App;

internal static class MediaTools
{
    /// <summary>
    /// The path is the tool name plus ".exe" under AppContext.BaseDirectory/media.
    /// </summary>
    internal static string Executable(string name) => Path.Combine(AppContext.BaseDirectory, "media", name + ".exe");
    /// <summary>
    /// Invariant culture keeps the decimal separator a dot in every locale, as the filter syntax
    /// needs. Up to six decimals are kept with trailing zeros dropped: 2.5 gives "2.5", 1.0/3 gives
    /// "0.333333" and 4.0 gives "4".
    /// </summary>
    internal static string N(double value) => value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the captured stdout; the optional callback sees each stdout line as it arrives,
    /// which ExportAsync uses for progress.
    /// </summary>
    internal static async Task<string> RunAsync(string tool, IEnumerable<string> args, CancellationToken token = default, Action<string>? line = null)
    {
        // Checking first turns a missing tool into a message key instead of a process start
        // failure.
        if (!File.Exists(Executable(tool))) throw new InvalidOperationException("MediaToolsMissing");
        var start = new ProcessStartInfo(Executable(tool)) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        // ArgumentList passes each item as its own argument, so paths containing spaces need no
        // manual quoting.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = new Process { StartInfo = start };
        process.Start();
        // Kill errors are swallowed because the process can exit between the HasExited check and
        // Kill.
        using var registration = token.Register(() => { try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { } });
        var text = new StringBuilder();
        var error = new StringBuilder();
        async Task ReadAsync(StreamReader reader, StringBuilder target, bool notify)
        {
            while (await reader.ReadLineAsync() is { } value)
            {
                // Once a buffer passes 65536 characters, only its last 32768 are kept, so memory
                // stays bounded and only the tail of long output survives.
                if (target.Length > 65536) target.Remove(0, target.Length - 32768);
                target.AppendLine(value);
                if (notify) line?.Invoke(value);
            }
        }
        // Both pipes are read concurrently, so the child cannot stall on one full pipe while the
        // other is waited on.
        await Task.WhenAll(ReadAsync(process.StandardOutput, text, true), ReadAsync(process.StandardError, error, false), process.WaitForExitAsync());
        // A killed process also exits non-zero, so cancellation is reported before the exit code
        // is checked.
        token.ThrowIfCancellationRequested();
        // Only the last 1600 characters of stderr go into the message.
        if (process.ExitCode != 0) throw new InvalidOperationException("Media processing: " + error.ToString()[Math.Max(0, error.Length - 1600)..]);
        return text.ToString();
    }

    internal static async Task<MediaInfo> ProbeAsync(string path, CancellationToken token = default)
    {
        // The linked source adds a 20 second limit on top of the caller's token; when it fires,
        // ffprobe is killed and RunAsync throws OperationCanceledException.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var json = JsonDocument.Parse(await RunAsync("ffprobe", ["-v", "error", "-show_streams", "-show_format", "-of", "json", path], timeout.Token));
        var streams = json.RootElement.GetProperty("streams").EnumerateArray().ToArray();
        // FirstOrDefault on the JsonElement struct yields a default whose ValueKind is Undefined,
        // which is what the next line tests.
        var video = streams.FirstOrDefault(s => s.GetProperty("codec_type").GetString() == "video");
        if (video.ValueKind == JsonValueKind.Undefined) throw new InvalidOperationException("InvalidVideo");
        var duration = 0.0;
        // Duration stays 0 when format.duration is absent or unparsable.
        if (json.RootElement.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var text)) double.TryParse(text.GetString(), System.Globalization.CultureInfo.InvariantCulture, out duration);
        return new(video.GetProperty("width").GetInt32(), video.GetProperty("height").GetInt32(), duration, streams.Any(s => s.GetProperty("codec_type").GetString() == "audio"));
    }

    internal static async Task FrameAsync(string video, string png, double seconds = 0, int maxWidth = 1280, CancellationToken token = default)
    {
        // The scale keeps at most maxWidth columns, and -1 keeps the aspect ratio, so 1920x1080
        // with maxWidth 1280 becomes 1280x720.
        await RunAsync("ffmpeg", ["-v", "error", "-y", "-ss", N(seconds), "-i", video, "-frames:v", "1", "-vf", $"scale='min({maxWidth},iw)':-1", "-threads", "1", png], token);
        // A successful exit can still leave no frame, for example when seeking past the end, so
        // the output file itself is checked.
        if (!File.Exists(png) || new FileInfo(png).Length == 0) throw new InvalidOperationException("InvalidVideo");
    }

    internal static Task<string[]> Mp4EncoderAsync() => Task.FromResult<string[]>(["-c:v", "libopenh264", "-b:v", "6000k", "-pix_fmt", "yuv420p"]);

    internal static async Task ExportAsync(VideoProject project, string destination, CancellationToken token, Action<double>? progress = null, double previewStart = 0, double? previewDuration = null, bool stillFrame = false)
    {
        var invalid = project.Validate();
        if (invalid != null) throw new InvalidOperationException(invalid);
        var full = Path.GetFullPath(destination);
        // Rendering into any source clip is refused, using a case-insensitive comparison of full
        // paths.
        if (project.Clips.Any(c => Path.GetFullPath(c.Path).Equals(full, StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("KeepOriginal");
        var extension = Path.GetExtension(full).ToLowerInvariant();
        // PNG is accepted only for still-frame renders.
        if (!(stillFrame && extension == ".png") && !new[] { ".mp4", ".webm", ".gif", ".wav", ".mp3" }.Contains(extension)) throw new InvalidOperationException("InvalidVideo");
        // The temp file sits in the destination folder so the final File.Move stays on one volume.
        var temp = Path.Combine(Path.GetDirectoryName(full)!, ".dorritia-" + Guid.NewGuid().ToString("N") + extension);
        var captionFile = Path.Combine(Path.GetTempPath(), "DorriTia-caption-" + Guid.NewGuid().ToString("N") + ".txt");
        var annotationFiles = new List<string>();
        // The offset is clamped so at least one frame remains: with Duration 10, Fps 30 and
        // previewStart 12, the offset becomes 9.9667.
        var offset = Math.Clamp(previewStart, 0, Math.Max(0, project.Duration - 1.0 / project.Fps));
        var available = project.Duration - offset;
        // A still frame renders two frame durations; otherwise the preview length or the full
        // duration is used, capped by what remains.
        var renderDuration = Math.Min(available, stillFrame ? 2.0 / project.Fps : previewDuration ?? project.Duration);
        var renderClips = new List<VideoClip>();
        var clipTimelineStart = 0.0;
        // Each clip takes (End-Start)/Speed seconds of output. With Speed 2, clips 0-10 and 5-15
        // each take 5 s; a window from 3 to 7 maps to source 6-10 in the first clip and 5-9 in the
        // second.
        foreach (var clip in project.Clips)
        {
            var exportedDuration = (clip.End - clip.Start) / project.Speed;
            var overlapStart = Math.Max(offset, clipTimelineStart);
            var overlapEnd = Math.Min(offset + renderDuration, clipTimelineStart + exportedDuration);
            if (overlapEnd > overlapStart) renderClips.Add(new() { Path = clip.Path, Start = clip.Start + (overlapStart - clipTimelineStart) * project.Speed, End = clip.Start + (overlapEnd - clipTimelineStart) * project.Speed });
            clipTimelineStart += exportedDuration;
        }
        try
        {
            var info = new List<MediaInfo>();
            foreach (var clip in renderClips) info.Add(await ProbeAsync(clip.Path, token));
            var args = new List<string> { "-hide_banner", "-v", "error", "-y", "-filter_complex_threads", "1" };
            // Input-side -ss and -t make each input start at its clip's source start.
            foreach (var clip in renderClips) args.AddRange(["-ss", N(clip.Start), "-t", N(clip.End - clip.Start), "-i", clip.Path]);
            var filters = new List<string>();
            // Dimensions are rounded down to even numbers (1081 becomes 1080), as yuv420p
            // requires.
            var width = project.Width / 2 * 2;
            var height = project.Height / 2 * 2;
            for (var i = 0; i < renderClips.Count; i++)
            {
                var clip = renderClips[i];
                // A clip may end at most 0.15 s past its probed duration.
                if (clip.End > info[i].Duration + .15) throw new InvalidOperationException("InvalidClips");
                var video = $"[{i}:v]trim=duration={N(clip.End - clip.Start)},setpts=(PTS-STARTPTS)/{N(project.Speed)}";
                if (project.Crop.IsValid)
                {
                    var crop = project.Crop;
                    // The crop is checked against each source's own size, using long so the sums
                    // cannot overflow.
                    if (crop.X < 0 || crop.Y < 0 || (long)crop.X + crop.Width > info[i].Width || (long)crop.Y + crop.Height > info[i].Height) throw new InvalidOperationException("InvalidCrop");
                    video += $",crop={crop.Width}:{crop.Height}:{crop.X}:{crop.Y}";
                }
                // Rotation 1 turns clockwise, 2 turns 180° with two flips, and 3 turns
                // counterclockwise; the horizontal flip comes after rotation.
                if (project.Rotation == 1) video += ",transpose=1";
                else if (project.Rotation == 2) video += ",hflip,vflip";
                else if (project.Rotation == 3) video += ",transpose=2";
                if (project.FlipHorizontal) video += ",hflip";
                // Every segment is scaled to fit and centred on black padding with equal SAR,
                // frame rate and pixel format, so concat can join them.
                video += $",scale={width}:{height}:force_original_aspect_ratio=decrease,pad={width}:{height}:(ow-iw)/2:(oh-ih)/2:black,setsar=1,fps={project.Fps},format=yuv420p[v{i}]";
                filters.Add(video);
                // Clips without audio get trimmed silence, so every segment offers the audio pad
                // that concat expects.
                var audio = info[i].HasAudio ? $"[{i}:a]atrim=duration={N(clip.End - clip.Start)},asetpts=PTS-STARTPTS" : "anullsrc=r=48000:cl=stereo,atrim=duration=" + N(clip.End - clip.Start);
                var tempo = project.Speed;
                // A single atempo step cannot cover every speed, so the speed is split into a
                // chain. Speed 5 gives 2, 2 and 1.25, and speed 0.2 gives 0.5, 0.5 and 0.8.
                for (; tempo > 2; tempo /= 2) audio += ",atempo=2";
                for (; tempo < 0.5; tempo /= 0.5) audio += ",atempo=0.5";
                audio += ",atempo=" + N(tempo);
                // Mute sets the volume to 0, so the audio stream and its layout remain.
                filters.Add(audio + $",aformat=sample_rates=48000:channel_layouts=stereo,volume={N(project.Mute ? 0 : project.Volume)}[a{i}]");
            }
            filters.Add(string.Concat(Enumerable.Range(0, renderClips.Count).Select(i => $"[v{i}][a{i}]")) + $"concat=n={renderClips.Count}:v=1:a=1[vjoined][ajoined]");
            // Timestamps are shifted by the offset so redaction, caption, overlay and fade times,
            // given in project time, line up in previews; they are shifted back in the final step.
            var final = "[vjoined]setpts=PTS+" + N(offset) + "/TB";
            if (project.Redaction.IsValid)
            {
                var redaction = project.Redaction;
                // The redaction is checked against the output frame, since it is drawn after
                // scaling.
                if (redaction.X < 0 || redaction.Y < 0 || (long)redaction.X + redaction.Width > width || (long)redaction.Y + redaction.Height > height) throw new InvalidOperationException("InvalidCrop");
                final += $",drawbox=x={redaction.X}:y={redaction.Y}:w={redaction.Width}:h={redaction.Height}:color=black:t=fill:enable='between(t,{N(project.RedactionStart)},{N(project.RedactionEnd)})'";
            }
            if (!string.IsNullOrWhiteSpace(project.Caption))
            {
                await File.WriteAllTextAsync(captionFile, project.Caption, new UTF8Encoding(false), token);
                // The path is rewritten for filter syntax: forward slashes, escaped colons and
                // escaped single quotes.
                var path = captionFile.Replace('\\', '/').Replace(":", "\\:").Replace("'", "'\\''");
                var y = project.CaptionPosition switch { "Top" => "32", "Center" => "(h-th)/2", _ => "h-th-32" };
                // CaptionColor loses its first character, and the percent opacity becomes alpha,
                // with the box at 0.65 of that.
                final += $",drawtext=textfile='{path}':expansion=none:fontfile='C\\:/Windows/Fonts/segoeui.ttf':fontsize={project.CaptionSize}:fontcolor=0x{project.CaptionColor[1..]}@{N(project.CaptionOpacity / 100.0)}:box={(project.CaptionBackground ? 1 : 0)}:boxcolor=black@{N(.65 * project.CaptionOpacity / 100.0)}:boxborderw=12:x=(w-tw)/2:y={y}:enable='between(t,{N(project.CaptionStart)},{N(project.CaptionEnd)})'";
            }
            var overlayIndex = 0;
            // Each visible overlay becomes a looped PNG input at index renderClips.Count plus its
            // position. The current chain is labelled base{n}, the overlay is applied on top, and
            // the result becomes the new chain; shortest=1 stops the endless image from extending
            // the output.
            foreach (var annotation in project.Annotations.Where(a => a.Visible))
            {
                var overlayPath = Path.Combine(Path.GetTempPath(), "DorriTia-layer-" + Guid.NewGuid().ToString("N") + ".png");
                annotationFiles.Add(overlayPath);
                using (var overlay = VideoAnnotationRenderer.Render(annotation, width, height)) overlay.Save(overlayPath, System.Drawing.Imaging.ImageFormat.Png);
                args.AddRange(["-loop", "1", "-framerate", project.Fps.ToString(), "-i", overlayPath]);
                filters.Add(final + $"[base{overlayIndex}]");
                filters.Add($"[{renderClips.Count + overlayIndex}:v]setpts=PTS+{N(offset)}/TB[layer{overlayIndex}]");
                final = $"[base{overlayIndex}][layer{overlayIndex}]overlay=x={(int)Math.Round(annotation.X * width)}:y={(int)Math.Round(annotation.Y * height)}:shortest=1:enable='gte(t,{N(annotation.Start)})*lt(t,{N(annotation.End)})'";
                overlayIndex++;
            }
            if (project.FadeSeconds > 0) final += $",fade=t=in:d={N(project.FadeSeconds)},fade=t=out:st={N(project.Duration - project.FadeSeconds)}:d={N(project.FadeSeconds)}";
            filters.Add(final + ",setpts=PTS-" + N(offset) + "/TB[outv]");
            var audioFilter = "[ajoined]asetpts=PTS+" + N(offset) + "/TB";
            if (project.FadeSeconds > 0) audioFilter += $",afade=t=in:d={N(project.FadeSeconds)},afade=t=out:st={N(project.Duration - project.FadeSeconds)}:d={N(project.FadeSeconds)}";
            filters.Add(audioFilter + ",asetpts=PTS-" + N(offset) + "/TB[outa]");
            if (extension is ".wav" or ".mp3")
            {
                // Audio-only exports sink the video output, because every labelled output in the
                // graph must be consumed.
                filters.Add("[outv]nullsink");
                args.AddRange(["-filter_complex", string.Join(';', filters), "-map", "[outa]", "-c:a", extension == ".wav" ? "pcm_s16le" : "libmp3lame"]);
            }
            else
            {
                // GIF and still-frame outputs carry no audio, so the audio output is sunk.
                if (extension is ".gif" || stillFrame) filters.Add("[outa]anullsink");
                args.AddRange(["-filter_complex", string.Join(';', filters), "-map", "[outv]"]);
                if (extension != ".gif" && !stillFrame) args.AddRange(["-map", "[outa]"]);
                if (extension == ".mp4") { args.AddRange(await Mp4EncoderAsync()); args.AddRange(["-c:a", "aac", "-b:a", "192k", "-movflags", "+faststart"]); }
                else if (extension == ".webm") args.AddRange(["-c:v", "libvpx-vp9", "-crf", "32", "-b:v", "0", "-deadline", "realtime", "-cpu-used", "6", "-c:a", "libopus"]);
                else if (stillFrame) args.AddRange(["-frames:v", "1", "-c:v", "png"]);
                else args.AddRange(["-loop", "0"]);
            }
            // Still frames are limited by -frames:v 1 instead of a duration.
            if (!stillFrame) args.AddRange(["-t", N(renderDuration)]);
            // -progress pipe:1 writes key=value lines to stdout, which RunAsync passes to the
            // callback below.
            args.AddRange(["-threads", "2", "-progress", "pipe:1", "-nostats", temp]);
            await RunAsync("ffmpeg", args, token, line =>
            {
                // out_time_us is in microseconds, so the fraction is us/1e6/renderDuration,
                // clamped to 0..1.
                if (line.StartsWith("out_time_us=") && double.TryParse(line[12..], System.Globalization.CultureInfo.InvariantCulture, out var us)) progress?.Invoke(Math.Clamp(us / 1e6 / renderDuration, 0, 1));
            });
            token.ThrowIfCancellationRequested();
            // Output under 100 bytes counts as a failed render.
            if (!File.Exists(temp) || new FileInfo(temp).Length < 100) throw new InvalidOperationException("InvalidVideo");
            File.Move(temp, full, true);
            progress?.Invoke(1);
        }
        finally
        {
            // Deleting the temp path after a successful move finds nothing there; any deletion
            // error is ignored.
            foreach (var path in annotationFiles.Append(temp).Append(captionFile)) { try { File.Delete(path); } catch { } }
        }
    }
}
