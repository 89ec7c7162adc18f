using Galsavel._3DViewerV2;
using Kitware.VTK;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Concurrent;
using System.Windows.Controls;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System.Runtime.InteropServices;
using VTKImageData = Kitware.VTK.vtkImageData;
using _3D_Viewer_V2;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Syncfusion.Windows.Shared.ChromelessWindow
    {
        // Normalize a point [0..1] back into world coordinates using old/new bounds.
        private double[] DenormalizeVec(double[] norm, double[] oldBounds, double[] newBounds)
        {
            // Each axis takes its own min/max pair from the six-element bounds array, laid out as
            // xmin, xmax, ymin, ymax, zmin, zmax.
            return new double[]
            {
        DenormalizeValue(norm[0], oldBounds[0], oldBounds[1], newBounds[0], newBounds[1]),
        DenormalizeValue(norm[1], oldBounds[2], oldBounds[3], newBounds[2], newBounds[3]),
        DenormalizeValue(norm[2], oldBounds[4], oldBounds[5], newBounds[4], newBounds[5])
            };
        }

        private double DenormalizeValue(double n, double oldMin, double oldMax, double newMin, double newMax)
        {
            return n * (newMax - newMin) + newMin;
        }

        /// <summary>
        /// Sets measurement visibility from a stamp, then refreshes every measurement line.
        /// </summary>
        private void ApplyStampMeasurements(Stamp s)
        {
            if (s == null || MeasurementsVM?.Items == null) return;

            // A null list is treated like an empty one, so the HashSet constructor never gets
            // null.
            var visibleIds = new HashSet<Guid>(s.VisibleMeasurements ?? new List<Guid>());
            // An empty id list means the stamp recorded no visibility, so every measurement is
            // shown rather than hiding all of them.
            bool hasVisibilityList = visibleIds.Count > 0;

            foreach (var m in MeasurementsVM.Items)
            {
                bool show = hasVisibilityList ? visibleIds.Contains(m.Id) : true;
                m.IsVisible = show;

                // Always ensure the line exists and is updated
                CreateOrUpdateLine(m);
            }

            // A single render after the loop avoids one render per measurement.
            RenderWindow?.RenderWindow?.Render();
        }

        // Returns a state label for builder selection.
        private string ApplyStampFrameAtIndex(IList<Stamp> stamps, int fps, int frameIndex)
        {
            // With fewer than two stamps there is no segment to play. The empty label tells the
            // caller that no state was applied.
            if (stamps == null || stamps.Count < 2) return "";

            // The playback order is the order of the list passed in. No sorting happens here.
            var ordered = stamps.ToList();

            //hold top stamp duration
            double firstTs = ordered[0].Timestamp;
            // The first stamp's Timestamp is its initial hold in seconds. At 25 fps, 1.5 s gives
            // 37.5, which rounds to 38 frames. The hold never drops below 2 frames.
            int holdFrames = (int)Math.Round(firstTs * fps);
            if (holdFrames < 2) holdFrames = 2;

            // Frames inside the initial hold show stamp 0 exactly. Later frames are rebased so
            // that segment 0 starts at local frame 0.
            if (frameIndex < holdFrames)
            {
                //exact hold for first stamp
                Dispatcher.Invoke(() =>
                {
                    ApplyStampState(ordered[0]);
                    RenderWindow.RenderWindow.Render();
                });
                return "hold";
            }
            else
            {
                //shift inside interval builder so timing stays correct
                frameIndex -= holdFrames;
            }

            // Build cumulative schedule where Timestamp = seconds each state lasts Stamp[i] lasts until Stamp[i+1]
            // Duration of stamp K = how long state K should remain visible
            // Transition from Stamp[K] to Stamp[K+1] uses Stamp[K+1] timing.

            // Figure out which segment this frame belongs to
            // durations[i] = seconds spent in state i BEFORE transitioning to i+1
            int total = 0;
            int idx = -1;
            int localFrame = 0;
            int dur = 0;

            // Segment i runs from stamp i to stamp i+1, and its length comes from stamp i+1's
            // Timestamp. A value of zero or less counts as 1 s, and the frame count is truncated
            // with a floor of 2. For example, 2.0 s at 25 fps gives 50 frames.
            for (int i = 0; i < ordered.Count - 1; i++)
            {
                var next = ordered[i + 1];
                double ts = next.Timestamp;
                if (ts <= 0) ts = 1.0;

                dur = (int)(ts * fps);
                if (dur < 2) dur = 2;

                // `total` is the first frame of segment i. The first segment whose end passes
                // frameIndex owns the frame, and `dur` keeps that segment's length after the
                // break.
                if (frameIndex < total + dur)
                {
                    idx = i;
                    localFrame = frameIndex - total;
                    break;
                }

                total += dur;
            }

            // A frame index past the last segment yields an empty label, and nothing is rendered.
            if (idx < 0) return "";

            var a = ordered[idx];
            var b = ordered[idx + 1];

            // The orbit is driven by the target stamp B's axis. A's axis does not affect this
            // segment.
            bool hasOrbit = b.RotationAxis != StampRotationAxis.None;
            bool hasMovement = StampsDiffer(a, b);

            int transFrames, holdFramesB;

            // The segment is split into a movement phase followed by an orbit phase. For dur = 50
            // with both movement and orbit, there are 25 movement frames and 25 orbit frames.
            if (hasOrbit)
            {
                if (hasMovement)
                {
                    // Reserve half of the segment for orbit
                    holdFramesB = dur / 2;      // orbit portion
                    if (holdFramesB < 2) holdFramesB = 2;

                    transFrames = dur - holdFramesB;
                    // This keeps at least one movement frame when the orbit share takes the whole
                    // segment. The orbit share is then clamped to 2 again.
                    if (transFrames < 1)
                    {
                        transFrames = 1;
                        holdFramesB = dur - transFrames;
                        if (holdFramesB < 2)
                            holdFramesB = 2;
                    }
                }
                else
                {
                    // Pure orbit: no movement frames
                    transFrames = 0;
                    // With no movement, the whole segment is orbit, and phase 1 is skipped because
                    // transFrames is 0.
                    holdFramesB = dur;
                    if (holdFramesB < 2) holdFramesB = 2;
                }
            }
            else
            {
                // Non-orbit: all frames are movement/hold (interpolated)
                transFrames = dur;
                // Without an orbit, every frame goes through phase 1, so the fallback freeze at
                // the end is never reached on this path.
                holdFramesB = 0;
            }

            // Phase 1: interpolate between A and B (movement or plain hold)
            if (localFrame < transFrames)
            {
                // The divisor is transFrames - 1, so the last movement frame lands exactly on t =
                // 1, which is state B. With 25 frames, frame 12 gives t = 0.5.
                double t = (transFrames <= 1) ? 1.0 : (double)localFrame / (transFrames - 1);

                Dispatcher.Invoke(() =>
                {
                    // When A and B match, B is applied directly instead of interpolating, so these
                    // frames are reported as a hold.
                    if (hasMovement)
                    {
                        ApplyInterpolatedState(a, b, t);
                    }
                    else
                    {
                        ApplyStampState(b);
                        RenderWindow.RenderWindow.Render();
                    }
                });

                return hasMovement ? "move" : "hold";
            }

            // Phase 2: orbit at B (only if B has a rotation axis and time remains)
            if (holdFramesB > 0 && hasOrbit)
            {
                // The orbit index restarts at 0 after the movement frames.
                int orbitIndex = localFrame - transFrames;

                // u runs from 0 to 1 over the orbit frames, so the final frame reaches the full
                // StampTotalOrbitAngle.
                double u = (holdFramesB <= 1) ? 1.0 : (double)orbitIndex / (holdFramesB - 1);
                double angle = StampTotalOrbitAngle * u;

                double[] axisVec;
                double sign = 1.0;

                // Each negative axis reuses the positive unit vector and flips the sign of the
                // angle. An unrecognised axis falls back to +Y.
                switch (b.RotationAxis)
                {
                    case StampRotationAxis.X:
                        axisVec = new[] { 1.0, 0.0, 0.0 };
                        break;
                    case StampRotationAxis.NegX:
                        axisVec = new[] { 1.0, 0.0, 0.0 };
                        sign = -1.0;
                        break;
                    case StampRotationAxis.Y:
                        axisVec = new[] { 0.0, 1.0, 0.0 };
                        break;
                    case StampRotationAxis.NegY:
                        axisVec = new[] { 0.0, 1.0, 0.0 };
                        sign = -1.0;
                        break;
                    case StampRotationAxis.Z:
                        axisVec = new[] { 0.0, 0.0, 1.0 };
                        break;
                    case StampRotationAxis.NegZ:
                        axisVec = new[] { 0.0, 0.0, 1.0 };
                        sign = -1.0;
                        break;
                    default:
                        axisVec = new[] { 0.0, 1.0, 0.0 };
                        break;
                }

                double signedAngle = angle * sign;

                Dispatcher.Invoke(() =>
                {
                    // Every orbit frame restarts from B's exact camera, and the angle is absolute
                    // rather than incremental, so no error builds up between frames.
                    ApplyStampState(b);  // start from exact B

                    var cam = _renderer.GetActiveCamera();
                    double[] fp = cam.GetFocalPoint();
                    double[] pos = cam.GetPosition();
                    double[] up = cam.GetViewUp();

                    // The camera offset from the focal point is rotated, which keeps the distance
                    // to the focal point constant.
                    double[] dir = new[]
                    {
                pos[0] - fp[0],
                pos[1] - fp[1],
                pos[2] - fp[2]
            };

                    var rotatedDir = RotateVectorAroundAxis(dir, axisVec, signedAngle);

                    // The view-up vector turns with the same rotation so that the view does not
                    // roll relative to the orbit.
                    var rotatedUp = RotateVectorAroundAxis(up, axisVec, signedAngle);

                    cam.SetFocalPoint(fp[0], fp[1], fp[2]);
                    cam.SetPosition(
                        fp[0] + rotatedDir[0],
                        fp[1] + rotatedDir[1],
                        fp[2] + rotatedDir[2]);
                    cam.SetViewUp(rotatedUp[0], rotatedUp[1], rotatedUp[2]);

                    // The camera position has changed, so the clipping range is recomputed to stop
                    // the volume from being clipped at the near or far plane.
                    _renderer.ResetCameraClippingRange();
                    RenderWindow.RenderWindow.Render();
                });

                return "orbit";
            }

            // If no orbit or no hold-time, just freeze on B
            Dispatcher.Invoke(() =>
            {
                ApplyStampState(b);
                RenderWindow.RenderWindow.Render();
            });

            return "hold";
        }



        private async void ExportFrames_Click(object sender, RoutedEventArgs e)
        {
            // Re-entry guard. A second click while an export runs returns straight away.
            if (_isExporting) return;
            _isExporting = true;
            _exportCancelRequested = false;

            _exportCts = new CancellationTokenSource();

            try
            {
                ShowLoadingOverlay("Starting export…");

                ReadExportSettingsFromUi();

                // The stamps are snapshotted so that edits during the export do not change the
                // list being exported.
                var stamps = _volumeMetadata.Stamps.ToList();
                if (stamps.Count < 2)
                {
                    System.Windows.MessageBox.Show("Need at least 2 stamps to create a video.");
                    HideLoadingOverlay();
                    return;
                }

                // Ask for MP4 path
                var dlg = new SaveFileDialog
                {
                    Filter = "MP4 Video (*.mp4)|*.mp4",
                    FileName = "animation.mp4"
                };

                if (dlg.ShowDialog() != true)
                {
                    HideLoadingOverlay();
                    return;
                }

                string outputPath = dlg.FileName;

                // This is now the only export function used
                await SaveVideoFromStampsAsync(stamps, outputPath, _exportCts.Token);

                // Cancellation can arrive as a flag or a token without an exception, so both are
                // checked before the success message is shown.
                if (_exportCancelRequested || _exportCts.IsCancellationRequested)
                {
                    HideLoadingOverlay("Export cancelled.");
                }
                else
                {
                    HideLoadingOverlay("Export finished.");
                }
            }
            catch (OperationCanceledException)
            {
                HideLoadingOverlay("Export cancelled.");
            }
            catch (Exception ex)
            {
                HideLoadingOverlay("Error during export.");
                System.Windows.MessageBox.Show(ex.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The flag and token source are reset on every exit path, including the early
                // returns, so a later export can start.
                _isExporting = false;
                _exportCts?.Dispose();
                _exportCts = null;
            }
        }

        /// <summary>
        /// Returns the first ffmpeg.exe found, searching in this order: the base directory, an
        /// "ffmpeg" subfolder, the whole base directory tree, and then each PATH entry. Returns an
        /// empty string when none is found.
        /// </summary>
        private string GetFfmpegPath()
        {
            string exeName = "ffmpeg.exe";

            // 1) Try application base directory (e.g. where the .exe is)
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string candidate1 = Path.Combine(baseDir, exeName);
            if (File.Exists(candidate1)) return candidate1;

            // 2) Try an ffmpeg subfolder under the base directory
            string candidate2 = Path.Combine(baseDir, "ffmpeg", exeName);
            if (File.Exists(candidate2)) return candidate2;

            // 3) Optionally search the base directory tree for ffmpeg.exe
            try
            {
                // Access-denied or I/O errors during the recursive search are swallowed, and the
                // search moves on to PATH.
                var found = Directory.GetFiles(baseDir, exeName, SearchOption.AllDirectories)
                                     .FirstOrDefault();
                if (found != null) return found;
            }
            catch
            {
                // ignore search errors
            }

            // 4) As a last resort, just try "ffmpeg.exe" on PATH
            var pathEnv = Environment.GetEnvironmentVariable("PATH");
            if (pathEnv != null)
            {
                var parts = pathEnv.Split(';');
                foreach (var part in parts)
                {
                    try
                    {
                        // Path.Combine can throw on PATH entries with invalid characters. Such an
                        // entry is skipped and the loop continues.
                        string pathCandidate = Path.Combine(part.Trim(), exeName);
                        if (File.Exists(pathCandidate))
                            return pathCandidate;
                    }
                    catch
                    {
                        // ignore weird PATH entries
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Tries codecs in order: H264 in .mp4, then mp4v in .mp4, then MJPG in .avi. actualPath
        /// reports the file really written, which may have a different extension from
        /// preferredPath.
        /// </summary>
        private VideoWriter OpenStampVideoWriter(
     string preferredPath,
     int w,
     int h,
     int fps,
     out string actualPath)
        {
            var size = new System.Drawing.Size(w, h);

            try
            {
                actualPath = Path.ChangeExtension(preferredPath, ".mp4");
                var writer = new VideoWriter(
                    actualPath,
                    VideoWriter.Fourcc('H', '2', '6', '4'),
                    fps,
                    size,
                    true);

                // A writer that constructs without throwing can still fail to open, so IsOpened
                // decides. A failed writer is disposed before the next codec is tried.
                if (writer.IsOpened) return writer;
                writer.Dispose();
            }
            catch { }

            try
            {
                actualPath = Path.ChangeExtension(preferredPath, ".mp4");
                var writer = new VideoWriter(
                    actualPath,
                    VideoWriter.Fourcc('m', 'p', '4', 'v'),
                    fps,
                    size,
                    true);

                if (writer.IsOpened) return writer;
                writer.Dispose();
            }
            catch { }

            try
            {
                actualPath = Path.ChangeExtension(preferredPath, ".avi");
                var writer = new VideoWriter(
                    actualPath,
                    VideoWriter.Fourcc('M', 'J', 'P', 'G'),
                    fps,
                    size,
                    true);

                if (writer.IsOpened) return writer;
                writer.Dispose();
            }
            catch { }

            // An out parameter must be assigned before the method throws.
            actualPath = preferredPath;
            throw new Exception("No suitable video codec available via EmguCV on this system.");
        }

        /// <summary>
        /// Callers may run on worker threads, so the append is marshalled to the UI dispatcher when
        /// needed. Without an open export window the text is dropped.
        /// </summary>
        private void LogToExportWindow(string text)
        {
            if (_exportWindow != null)
            {
                if (!Dispatcher.CheckAccess())
                    Dispatcher.Invoke(() => _exportWindow.AppendLog(text));
                else
                    _exportWindow.AppendLog(text);
            }
        }

        private async Task ExportStampsToFramesAsync(List<Stamp> stamps, string outputFolder, CancellationToken token)
        {
            var stampsCopy = stamps.ToList();
            int fps = _exportFps;
            int w = _exportWidth;
            int h = _exportHeight;

            // A size of zero or less means "use the render window size". The window size falls
            // back to 800x600 when the layout has no size yet.
            if (w <= 0 || h <= 0)
            {
                int capW = 0;
                int capH = 0;
                // use current render window size
                Dispatcher.Invoke(() =>
                {
                    capW = RenderWindow.ActualWidth > 0 ? (int)RenderWindow.ActualWidth : 800;
                    capH = RenderWindow.ActualHeight > 0 ? (int)RenderWindow.ActualHeight : 600;
                });
                w = capW;
                h = capH;
            }

            if (w <= 0 || h <= 0)
                throw new InvalidOperationException("Invalid frame dimensions for export.");

            int ffmpegThreadCount = Environment.ProcessorCount; // use all logical cores

            // Compute total frames
            int totalFrames = 0;
            int segCount = stampsCopy.Count - 1;

            // The frame count here only feeds the progress and log messages. ffmpeg decides the
            // real length from the PNGs present.
            for (int i = 0; i < segCount; i++)
            {
                double ts = stampsCopy[i].Timestamp;
                if (ts <= 0) ts = 1.0;
                int dur = (int)(ts * fps);
                if (dur < 2) dur = 2;
                totalFrames += dur;
            }
            if (totalFrames <= 0)
                throw new InvalidOperationException("Total frame count is zero.");

            // UI + log on the same task, but all awaits are on thread-pool tasks
            _exportWindow?.SetBusy(
                $"Exporting {totalFrames} frames at {fps} FPS " +
                $"using {ffmpegThreadCount} parallel threads...");
            LogToExportWindow($"Starting frame export: {totalFrames} frames, {fps} FPS, {w}x{h}, {ffmpegThreadCount} threads.");

            var ffmpegPath = GetFfmpegPath();
            if (string.IsNullOrWhiteSpace(ffmpegPath) || !File.Exists(ffmpegPath))
            {
                LogToExportWindow($"FFmpeg executable not found at: {ffmpegPath}");
                LogToExportWindow("Place ffmpeg.exe in the application folder or ensure it is on PATH.");
                throw new FileNotFoundException("FFmpeg executable could not be found. Check log for details.");
            }

            // Heavy CPU work in background – this Task.Run is NOT awaited from UI
            var convertTask = Task.Run(() =>
            {
                // Output video next to the PNG folder
                var outputPath = System.IO.Path.Combine(outputFolder, "My_Video.mp4");

                // ffmpeg's %06d pattern expects frame_000000.png, frame_000001.png and so on, with
                // no gaps in the sequence.
                var inputPattern = System.IO.Path.Combine(outputFolder, "frame_%06d.png");

                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = $"-y -framerate {fps} -i \"{inputPattern}\" -c:v libx264 -pix_fmt yuv420p \"{outputPath}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false
                };

                using (var proc = System.Diagnostics.Process.Start(startInfo))
                {
                    if (proc == null)
                        throw new InvalidOperationException("Failed to start ffmpeg.");

                    // Blocks until ffmpeg exits. This is acceptable here because the code runs on
                    // a pool thread.
                    proc.WaitForExit(); // blocking is OK here – we're on a worker thread
                }
            });

            // Await the heavy work – UI thread is **captured context** here, but
            // Task.Run is already outside the UI thread, so nothing blocks.
            await convertTask;

            _exportWindow?.SetProgress(1.0);
            _exportWindow?.SetBusy($"FFmpeg export complete ({totalFrames} frames).");
            LogToExportWindow($"Export completed: {totalFrames} frames.");

            await Task.CompletedTask;
        }

        /// <summary>
        /// Returns a new BGRA Mat that the caller must dispose. Pixels within ±tol of the chroma
        /// colour on every channel get alpha 0, and all others get 255.
        /// </summary>
        private static Mat MakeBgraWithChromaTransparency(Mat bgr, System.Drawing.Color chroma, int tol)
        {
            var bgra = new Mat();
            CvInvoke.CvtColor(bgr, bgra, Emgu.CV.CvEnum.ColorConversion.Bgr2Bgra);

            using (var bgrMask = new Mat())
            using (var alpha = new Mat())
            using (var alphaSingle = new Mat())
            {
                // The range is clamped to 0..255 per channel. For B = 250 with tol = 10, the range
                // is 240..255.
                var low = new MCvScalar(Math.Max(0, chroma.B - tol), Math.Max(0, chroma.G - tol), Math.Max(0, chroma.R - tol));
                var high = new MCvScalar(Math.Min(255, chroma.B + tol), Math.Min(255, chroma.G + tol), Math.Min(255, chroma.R + tol));

                // find chroma-colored pixels
                CvInvoke.InRange(bgr, new ScalarArray(low), new ScalarArray(high), bgrMask);

                // non-chroma area becomes the main alpha
                CvInvoke.BitwiseNot(bgrMask, alpha);

                // extract existing alpha channel
                CvInvoke.ExtractChannel(bgra, alphaSingle, 3);

                // The computed alpha replaces the extracted channel entirely. The extraction only
                // sizes the single-channel Mat.
                alpha.CopyTo(alphaSingle);

                CvInvoke.InsertChannel(alphaSingle, bgra, 3);
            }

            return bgra;
        }

        /// <summary>
        /// Export stamps as an MP4 video.
        /// Frames are rendered via VTK -> System.Drawing.Bitmap.
        /// </summary>
        private async Task ExportStampsToMp4Async(List<Stamp> stamps, string outputPath, CancellationToken token)
        {
            var stampsCopy = stamps.ToList();
            int fps = _exportFps;
            int w = _exportWidth;
            int h = _exportHeight;

            // Same rule as the frame export: zero means the current render window size, with
            // 800x600 as the fallback.
            if (w <= 0 || h <= 0)
            {
                int capW = 0, capH = 0;
                Dispatcher.Invoke(() =>
                {
                    capW = RenderWindow.ActualWidth > 0 ? (int)RenderWindow.ActualWidth : 800;
                    capH = RenderWindow.ActualHeight > 0 ? (int)RenderWindow.ActualHeight : 600;
                });

                w = capW;
                h = capH;
            }

            if (w <= 0 || h <= 0)
                throw new InvalidOperationException("Invalid frame dimensions for MP4 export.");

            int outputWidth = w;
            int outputHeight = h;

            // ---------- PASS 1: count and cache frame states ----------
            var frameStates = new List<(int StampIndex, int LocalFrame)>();

            int segCount = stampsCopy.Count - 1;
            // Each segment's frame count here comes from stamp i's Timestamp. A value of zero or
            // less counts as 1 s, with a minimum of 2 frames.
            for (int i = 0; i < segCount; i++)
            {
                double ts = stampsCopy[i].Timestamp;
                if (ts <= 0) ts = 1.0;
                int dur = (int)(ts * fps);
                if (dur < 2) dur = 2;

                for (int localFrame = 0; localFrame < dur; localFrame++)
                    frameStates.Add((i, localFrame));
            }
            int totalFrames = frameStates.Count;

            if (totalFrames <= 0)
                throw new InvalidOperationException("Total frame count is zero.");

            _exportWindow?.SetBusy($"Rendering video ({totalFrames} frames at {fps} FPS)...");
            LogToExportWindow($"Starting MP4 export: {totalFrames} frames, {fps} FPS, {w}x{h}");

            // A unique temp folder per export keeps concurrent or leftover exports from
            // colliding. Pass 1b saves each rendered frame there for pass 2 to read.
            var tempDir = Path.Combine(Path.GetTempPath(), "VolumeExport_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);

            // ---------- PASS 1b: render on VTK (UI thread only) ----------
            var states = new Stamp[totalFrames];
            for (int i = 0; i < totalFrames; i++)
            {
                // Cancellation is checked once per frame, between dispatcher calls, so the UI
                // stays responsive while cancelling.
                token.ThrowIfCancellationRequested();
                (int stampIndex, int localFrame) = frameStates[i];
                var a = stampsCopy[stampIndex];
                var b = stampsCopy[stampIndex + 1];

                Dispatcher.Invoke(() =>
                {
                    // t is localFrame divided by the segment's frame count, so within a segment it
                    // stays below 1.
                    ApplyInterpolatedState(a, b, (double)localFrame / Math.Max((int)((a.Timestamp <= 0 ? 1.0 : a.Timestamp) * fps), 1));
                    RenderWindow.RenderWindow.Render();

                    // All VTK rendering and capture runs on the UI thread through
                    // Dispatcher.Invoke. Each frame is saved under its own index in the temp
                    // folder.
                    string framePath = Path.Combine(tempDir, $"frame_{i:000000}.png");
                    SaveCurrentFrame(framePath);

                    var bmp = new System.Drawing.Bitmap(framePath);
                    states[i] = ExtractStampStateFromBitmap(bmp);
                    bmp.Dispose();
                });

                // Waiting a moment lets the dispatcher repaint and handle the cancel button
                // between frames; Delay also notices token cancellation.
                await Task.Delay(1, token);
            }

            // ---------- PASS 2: encode in parallel ----------
            int pass2Frames = 0;

            await Task.Run(() =>
            {
                try
                {
                    var encodeOptions = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Environment.ProcessorCount,
                        CancellationToken = token
                    };

                    Parallel.For(0, totalFrames, encodeOptions, idx =>
                    {
                        // Load the bitmap from the saved PNG
                        var path = Path.Combine(tempDir, $"frame_{idx:000000}.png");

                        using (var bmp = new System.Drawing.Bitmap(path))
                        {
                            bool isFirst = (idx == 0);
                            // The states index is shifted back by one and clamped at 0. Frame 0 is
                            // flagged as the first frame. The video frame, at the export size, goes
                            // to its own file, since the rendered one is still open.
                            BuildAndSaveStampFrame(states, Math.Max(0, idx -  1), bmp, outputWidth, outputHeight, Path.Combine(tempDir, $"video_{idx:000000}.png"), isFirst, true);
                        }

                        // The counter is incremented atomically because Parallel.For calls this
                        // from many threads. Progress maps from 0.5 to 1.0 across this pass.
                        int fCount = Interlocked.Increment(ref pass2Frames);
                        double p = 0.5 + 0.5 * fCount / totalFrames;
                        Dispatcher.Invoke(() => _exportWindow?.SetProgress(p));
                    });

                    Dispatcher.Invoke(() =>
                    {
                        _exportWindow?.SetBusy($"Assembling video ({totalFrames} frames)...");
                        LogToExportWindow("Gray encode via GDI+ complete; wrapping up video.");
                    });

                    // The frames are written in order to the chosen path; the writer reports the
                    // file it really wrote, which may have another extension.
                    using (var writer = OpenStampVideoWriter(outputPath, outputWidth, outputHeight, fps, out outputPath))
                    {
                        for (int idx = 0; idx < totalFrames; idx++)
                        {
                            token.ThrowIfCancellationRequested();
                            using (var bmp = new System.Drawing.Bitmap(Path.Combine(tempDir, $"video_{idx:000000}.png")))
                            {
                                // A 24-bit bitmap holds its pixels as BGR rows, as the writer
                                // takes them.
                                var bits = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                                using (var frame = new Mat(bmp.Height, bmp.Width, DepthType.Cv8U, 3, bits.Scan0, bits.Stride))
                                    writer.Write(frame);
                                bmp.UnlockBits(bits);
                            }
                        }
                    }
                }
                catch
                {
                    // Errors and cancellation go on to the caller; the temp folder is still
                    // removed below.
                    throw;
                }
                finally
                {
                    try
                    {
                        // The temp folder is removed even after a failure or cancellation. Cleanup
                        // errors are ignored.
                        Directory.Delete(tempDir, recursive: true);
                    }
                    catch
                    {
                        // ignore cleanup errors
                    }
                }
            }, token);

            _exportWindow?.SetProgress(1.0);
            _exportWindow?.SetBusy($"Video export complete ({totalFrames} frames).");
            LogToExportWindow($"MP4 export completed: {outputPath}.");
        }

        /// <summary>
        /// The state a rendered frame shows: the current view taken as a stamp, with the frame
        /// itself, decoded 80 px wide as CaptureThumbnail does, as its thumbnail. The thumbnail is
        /// frozen so the encoding pass can read the state off the UI thread.
        /// </summary>
        private Stamp ExtractStampStateFromBitmap(System.Drawing.Bitmap bmp)
        {
            Stamp state = CaptureCurrentStamp();

            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                ms.Position = 0;

                var thumb = new BitmapImage();
                thumb.BeginInit();
                thumb.CacheOption = BitmapCacheOption.OnLoad;
                thumb.StreamSource = ms;
                thumb.DecodePixelWidth = 80;
                thumb.EndInit();
                thumb.Freeze();
                state.Thumbnail = thumb;
            }

            return state;
        }

        /// <summary>
        /// Builds one frame of the stamp animation with GDI+: the bitmap drawn at width x height,
        /// in grey (Rec. 601 luminance) when grayscale is set, and saved as a PNG at path.
        /// </summary>
        private void BuildAndSaveStampFrame(Stamp[] states, int stateIndex, System.Drawing.Bitmap bmp, int width, int height, string path, bool isFirst, bool grayscale)
        {
            using (var frame = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
            using (var g = Graphics.FromImage(frame))
            using (var attributes = new ImageAttributes())
            {
                if (grayscale)
                {
                    attributes.SetColorMatrix(new ColorMatrix(new[]
                    {
                        new float[] { 0.299f, 0.299f, 0.299f, 0, 0 },
                        new float[] { 0.587f, 0.587f, 0.587f, 0, 0 },
                        new float[] { 0.114f, 0.114f, 0.114f, 0, 0 },
                        new float[] { 0, 0, 0, 1, 0 },
                        new float[] { 0, 0, 0, 0, 1 }
                    }));
                }

                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(bmp, new Rectangle(0, 0, width, height), 0, 0, bmp.Width, bmp.Height, GraphicsUnit.Pixel, attributes);

                frame.Save(path, ImageFormat.Png);
            }
        }


        /// <summary>
        /// FPS must be between 1 and 120, otherwise it defaults to 25. The resolution comes from
        /// the selected item's Tag, such as "1920x1080". Anything unparsable leaves 0x0, which
        /// means "use the window size".
        /// </summary>
        private void ReadExportSettingsFromUi()
        {

            // FPS
            if (int.TryParse(updnExportFps.Value.ToString(), out var fps) && fps > 0 && fps <= 120)
                _exportFps = fps;
            else
                _exportFps = 25; // default

            _exportWidth = 0;
            _exportHeight  = 0;
            // Resolution (0 = use current window size)
            if (cbExportResolution.SelectedItem is ComboBoxItem item)
            {
                var tag = item.Tag as string;
                if (!string.IsNullOrWhiteSpace(tag) && tag.Contains("x"))
                {
                    var parts = tag.Split('x');
                    if (parts.Length == 2 &&
                        int.TryParse(parts[0], out var widthInTag) &&
                        int.TryParse(parts[1], out var heightInTag) &&
                        widthInTag > 0 && heightInTag > 0)
                    {
                        _exportWidth = widthInTag;
                        _exportHeight = heightInTag;
                    }
                }
            }
        }

        private Stamp CaptureCurrentStamp_UIThread()
        {
            // VTK state must be read on the UI thread, so calls from other threads re-enter
            // through the dispatcher.
            if (!Dispatcher.CheckAccess())
                return Dispatcher.Invoke(() => CaptureCurrentStamp_UIThread());

            var mapper = _volume.GetMapper() as vtkSmartVolumeMapper;
            var bounds = mapper.GetCroppingRegionPlanes();

            // With cropping off, the mapper bounds are stored instead of the stale crop planes, so
            // the stamp always carries a full box.
            bool cropOn = mapper.GetCropping() == 1;
            if (!cropOn)
            {
                var b = mapper.GetBounds();
                bounds[0] = b[0];
                bounds[1] = b[1];
                bounds[2] = b[2];
                bounds[3] = b[3];
                bounds[4] = b[4];
                bounds[5] = b[5];
            }

            var cam = RenderWindow.RenderWindow.GetRenderers().GetFirstRenderer().GetActiveCamera();

            // The default time is twice the number of existing stamps. With 3 stamps, the new one
            // gets 6.0 and is labelled "Stamp 4".
            var s = new Stamp
            {
                Timestamp = _volumeMetadata.Stamps.Count * 2.0,
                Label = $"Stamp {_volumeMetadata.Stamps.Count + 1}",
                CameraPosition = cam.GetPosition(),
                CameraFocalPoint = cam.GetFocalPoint(),
                CameraViewUp = cam.GetViewUp(),
                ViewAngle = cam.GetViewAngle(),
                CropX1 = bounds[0],
                CropX2 = bounds[1],
                CropY1 = bounds[2],
                CropY2 = bounds[3],
                CropZ1 = bounds[4],
                CropZ2 = bounds[5],
                LightingEnabled = (chkEnableShading.IsChecked == true),
                Ambient = GetDouble(txtAmbient, 0.12),
                Diffuse = GetDouble(txtDiffuse, 0.95),
                Specular = GetDouble(txtSpecular, 0.10),
                SpecularPower = GetDouble(txtSpecularPower, 18)
            };

            // IMPORTANT: thumbnail from VTK window on UI thread as well
            s.Thumbnail = CaptureThumbnail();

            return s;
        }



        /// <summary>
        /// Reads the back buffer as RGBA. width * height * 4 bytes are copied from the image
        /// pointer, so the sizes passed in must match the window image.
        /// </summary>
        private byte[] CaptureRawRgbaFrame(int width, int height)
        {
            var w2i = vtkWindowToImageFilter.New();
            w2i.SetInput(RenderWindow.RenderWindow);
            w2i.SetInputBufferTypeToRGBA();
            w2i.ReadFrontBufferOff();
            w2i.Update();

            var img = w2i.GetOutput();

            // Raw RGBA pointer
            IntPtr ptr = img.GetScalarPointer();
            int size = width * height * 4;

            byte[] data = new byte[size];
            System.Runtime.InteropServices.Marshal.Copy(ptr, data, 0, size);

            w2i.Dispose();
            return data;
        }

        /// <summary>
        /// Maps 0..1 to 0..1 with zero slope at both ends. For example, t = 0.25 gives 0.15625 and
        /// t = 0.5 gives 0.5.
        /// </summary>
        private static double Smoothstep(double t)
        {
            // Ease-in-out: slow start, slow end, fast in the middle
            return t * t * (3.0 - 2.0 * t);
        }

        private void SaveCurrentFrame(string filePath)
        {
            var w2i = vtkWindowToImageFilter.New();
            w2i.SetInput(RenderWindow.RenderWindow);
            w2i.Update();

            var writer = vtkPNGWriter.New();
            writer.SetFileName(filePath);
            writer.SetInputConnection(w2i.GetOutputPort());
            writer.Write();

            w2i.Dispose();
            writer.Dispose();
        }

        private void StampTimestamp_LostFocus(object sender, RoutedEventArgs e)
        {
            // Re-sorting after an edit keeps the stamp order consistent with the edited times,
            // which playback relies on.
            _volumeMetadata.SortStamps();
        }

        private void StampTimestamp_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                _volumeMetadata.SortStamps();
            }
        }

        /// <summary>
        /// Replaces a stamp with the current view while keeping its time and label. The stamp is
        /// found by instance, so a stamp no longer in the collection is ignored.
        /// </summary>
        private void OverwriteStamp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn) return;
            if (btn.DataContext is not Stamp oldStamp) return;

            // Capture current UI camera / crop / lighting / transform without adding a new stamp
            var updated = CaptureCurrentStamp();
            if (updated == null) return;

            // Preserve slot/time/label of the old stamp
            updated.Timestamp = oldStamp.Timestamp;
            updated.Label = oldStamp.Label;

            var col = _volumeMetadata.Stamps;
            int idx = col.IndexOf(oldStamp);
            if (idx >= 0)
            {
                // Replace the existing stamp instance in place
                col[idx] = updated;
                // The list is re-sorted after the replacement.
                _volumeMetadata.SortStamps();
            }
        }

        /// <summary>
        /// Show and update the export overlay window.
        /// </summary>
        private void ShowExportOverlay(string message)
        {
            if (_exportWindow == null)
            {
                _exportWindow = new ExportProgressWindow
                {
                    Owner = this
                };
            }
            _exportWindow.Reset(message);
            _exportWindow.Show();
            _exportWindow.Activate();
        }

        /// <summary>
        /// Close the export overlay window if it is open.
        /// </summary>
        private void HideExportOverlay()
        {
            if (_exportWindow != null)
            {
                _exportWindow.Close();
                _exportWindow = null;
            }

            _isExporting = false;
            _exportCancelRequested = false;
        }
        private void lstStamps_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            _volumeMetadata.SortStamps();
        }
        private void Iren_MouseMoveEvt(vtkObject sender, vtkObjectEventArgs e)
        {
            // Previews only while a measurement is being placed.
            if (!_isCreating || _activeMeasurement == null)
                return;

            var iren = vtkRenderWindowInteractor.SafeDownCast(sender);
            if (iren == null)
                return;

            int[] pos = iren.GetEventPosition();
            _picker.Pick(pos[0], pos[1], 0, _renderer);

            double[] world = _picker.GetPickPosition();
            // A NaN pick position means nothing was hit, so the marker is hidden instead of being
            // left at an old spot.
            if (double.IsNaN(world[0]))
            {
                HidePreviewMarker();
                return;
            }

            // The world pick is mapped back into volume-local space before it is clamped to the
            // crop box and snapped to the measurement plane.
            var inverse = GetInverseVolumeTransform();
            double[] local = TransformPoint(inverse, world);
            double[] clamped = ClampToCropBox(local);
            double[] snapped = SnapToPlane(clamped, _activeMeasurement);

            UpdatePreviewMarkerData(snapped);
            RenderWindow?.RenderWindow?.Render();
        }
        /// <summary>
        /// CT-style axial-only pitch/yaw/roll control.
        /// When sliders are 0, identity.
        /// PitchSlider  -> X rotation (axial tilt up/down)
        /// YawSlider    -> Y rotation (left/right)
        /// RollSlider   -> Z rotation (in-plane spin)
        /// </summary>
        private vtkTransform BuildCurrentVolumeUserTransform()
        {
            // 1) Rotation matrix from slider state
            var orient = _volumeOrientationMatrix;
            // A missing orientation matrix is treated as identity.
            if (orient == null)
            {
                orient = vtkMatrix4x4.New();
                orient.Identity();
            }

            // 2) Pivot at volume center
            double[] pivot = _volumeCenter ?? GetCurrentDataCenter();
            if (pivot == null || pivot.Length < 3)
                pivot = new double[3];   // safe default (0,0,0)

            // 3) Compose: T(pivot) * R * T(-pivot)
            vtkTransform t = vtkTransform.New();
            // With PostMultiply, each call applies after the previous one: the pivot moves to the
            // origin, the rotation is applied, then the pivot moves back. Rotation therefore
            // happens about the pivot.
            t.PostMultiply();
            t.Identity();
            t.Translate(-pivot[0], -pivot[1], -pivot[2]);
            t.Concatenate(orient);
            t.Translate(pivot[0], pivot[1], pivot[2]);

            return t;
        }

        private void ChromelessWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // VTK graphics errors and warnings are silenced before any rendering starts.
            RenderWindow.RenderWindow.SetReportGraphicErrors(0);
            RenderWindow.RenderWindow.SetDebug(0);
            vtkObject.GlobalWarningDisplayOff();

            SetupOrientationCube();
            LoadSettings();

            // The interactor is initialised and the first render happens before the event handlers
            // are attached.
            var iren = RenderWindow.RenderWindow.GetInteractor();
            iren.Initialize();
            RenderWindow.RenderWindow.Render();

            // Hook VTK events directly (no WinForms wrapper)
            iren.LeftButtonPressEvt += Iren_LeftButtonPressEvt;
            iren.MouseMoveEvt += Iren_MouseMoveEvt;

            StartResourceMonitor();

            // A start argument selects the mode directly and bypasses the start-mode prompt.
            if (System.Windows.Application.Current.Properties["PassedArgument"] != null)
            {
                if (System.Windows.Application.Current.Properties["PassedArgument"].ToString() == "VOLUME_VIEWER")
                {
                    // nothing needed: the main window is already shown
                }
                else if (System.Windows.Application.Current.Properties["PassedArgument"].ToString() == "STL_WIZARD")
                {
                    // The main window hides itself. Each wizard is owned by it, and closing the
                    // wizard shuts down the app through ModeWindow_Closing.
                    Hide();
                    Visibility = System.Windows.Visibility.Collapsed;
                    // Resolve current dataset (in-memory preferred)
                    string dataPath = GetCurrentDatasetPathOrFallback();

                    StlExportWizardWindow windowSTL = new StlExportWizardWindow(dataPath)
                    {
                        Owner = this
                    };

                    windowSTL.Closing += ModeWindow_Closing;
                    windowSTL.Show();

                }
                else if (System.Windows.Application.Current.Properties["PassedArgument"].ToString() == "PLANE_VIEWER")
                {
                    Hide();
                    Visibility = System.Windows.Visibility.Collapsed;
                    // Resolve current dataset (in-memory preferred)
                    string dataPath = GetCurrentDatasetPathOrFallback();

                    var windowPlane = new Galsavel._3DViewerV2.PlaneViewerWindow
                    {
                        Owner = this
                    };

                    windowPlane.Closing += ModeWindow_Closing;
                    windowPlane.Show();
                }
                else if (System.Windows.Application.Current.Properties["PassedArgument"].ToString() == "SEGMENTATION_WIZARD")
                {
                    Hide();
                    Visibility = System.Windows.Visibility.Collapsed;
                    // Resolve current dataset (in-memory preferred)
                    string dataPath = GetCurrentDatasetPathOrFallback();

                    var windowSegmentation = new SegmentationWizardWindow
                    {
                        Owner = this
                    };

                    windowSegmentation.Closing += ModeWindow_Closing;
                    windowSegmentation.Show();
                }
            }
            else // only show if app let by .exe not passing argument
            {
                // The prompt appears only when no start argument was passed.
                ShowStartModePromptOnce();
            }
        }
        //-----------------------------------Rotation----------------------------
        private void RotationSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }
        /// <summary>
        /// Rotates the volume, surface and axes about the current data centre using the same
        /// transform instance. All three therefore move together.
        /// </summary>
        private void ApplyOrientationTransform()
        {
            double[] center = GetCurrentDataCenter();

            // Full CT-like transform: T(center) * Rx * Ry * Rz * T(-center). The transform
            // pre-multiplies, so the calls come in that order.
            _orientationTransform.Identity();
            _orientationTransform.Translate(center[0], center[1], center[2]);

            _orientationTransform.RotateX(_rotX);
            _orientationTransform.RotateY(_rotY);
            _orientationTransform.RotateZ(_rotZ);

            _orientationTransform.Translate(-center[0], -center[1], -center[2]);

            if (_volume != null)
                _volume.SetUserTransform(_orientationTransform);
            if (_surfaceActor != null)
                _surfaceActor.SetUserTransform(_orientationTransform);
            if (_xyzAssembly != null)
                _xyzAssembly.SetUserTransform(_orientationTransform);

            RenderWindow?.RenderWindow?.Render();
        }
        /// <summary>
        /// One stride is used on all three axes, the cube root of voxels per point rounded up. For
        /// example, with 1,000,000 voxels and maxPoints 10,000, the stride is 5, so every 5th voxel
        /// is visited per axis (8,000 voxels). Only positive values are kept, and at most maxPoints
        /// points are returned.
        /// </summary>
        private vtkPoints SampleImagePoints(vtkImageData img, int maxPoints)
        {
            var pts = vtkPoints.New();

            int[] dims = img.GetDimensions();
            double[] spacing = img.GetSpacing();
            double[] origin = img.GetOrigin();

            int total = dims[0] * dims[1] * dims[2];
            int stride = Math.Max(1, (int)Math.Ceiling(Math.Pow((double)total / maxPoints, 1.0 / 3.0))); // sample stride to keep point count manageable

            int inserted = 0;

            for (int z = 0; z < dims[2]; z += stride)
            {
                for (int y = 0; y < dims[1]; y += stride)
                {
                    for (int x = 0; x < dims[0]; x += stride)
                    {
                        double value = img.GetScalarComponentAsDouble(x, y, z, 0);

                        // Simple threshold: keep positive values
                        if (value <= 0.0)
                            continue;

                        double px = origin[0] + x * spacing[0];
                        double py = origin[1] + y * spacing[1];
                        double pz = origin[2] + z * spacing[2];

                        pts.InsertNextPoint(px, py, pz);
                        inserted++;

                        if (inserted >= maxPoints)
                            return pts; // early exit when we have enough
                    }
                }
            }

            return pts;
        }


        /// <summary>
        /// Gets the current geometric center of the displayed data:
        /// - Prefer the surface actor if it exists
        /// - Otherwise fall back to the volume image center
        /// </summary>
        private double[] GetCurrentDataCenter()
        {
            // The centre of the surface bounds is preferred. Otherwise the centre of the volume
            // image is used, and (0,0,0) is the last resort.
            vtkPolyData poly = null;

            // If we know there is an active VOI surface, use it
            poly = _surfaceActor?.GetMapper()?.GetInput() as vtkPolyData;
            if (poly != null && poly.GetNumberOfPoints() > 0)
            {
                double[] b = poly.GetBounds();
                return new[]
                {
                0.5 * (b[0] + b[1]),
                0.5 * (b[2] + b[3]),
                0.5 * (b[4] + b[5])
            };
            }

            // Otherwise, fall back to the mapper input (volume image)
            var volImg = _volumeMapper?.GetInput();
            if (volImg != null)
            {
                double[] b = volImg.GetBounds();
                return new[]
                {
                0.5 * (b[0] + b[1]),
                0.5 * (b[2] + b[3]),
                0.5 * (b[4] + b[5])
            };
            }

            // Last resort
            return new[] { 0.0, 0.0, 0.0 };
        }




        //-----------------------------------------------------------------------

        private void ShowStartModePromptOnce()
        {
            // The prompt is shown at most once per window instance.
            if (_startModePromptShown) return;
            _startModePromptShown = true;

            var win = new StartModeWindow
            {
                Owner = this
            };

            bool? result = win.ShowDialog();
            // Cancelling the prompt leaves the main viewer in place.
            if (result != true)
            {
                return;
            }

            // Wizard-like workflows take ownership of the main window.
            // Show them with the same optional dataset initialization pattern.
            string dataPath = GetCurrentDatasetPathOrFallback();

            if (win.SelectedMode == StartModeWindow.StartMode.PlaneViewer)
            {
                Hide();
                Visibility = System.Windows.Visibility.Collapsed;

                var planeViewer = new Galsavel._3DViewerV2.PlaneViewerWindow { Owner = this };
                planeViewer.Closing += ModeWindow_Closing;
                planeViewer.Show();
            }
            else if (win.SelectedMode == StartModeWindow.StartMode.STLWizards)
            {
                Hide();
                Visibility = System.Windows.Visibility.Collapsed;

                var stlWizard = new StlExportWizardWindow(dataPath)
                {
                    Owner = this
                };
                stlWizard.Closing += ModeWindow_Closing;
                stlWizard.Show();
            }
            else if (win.SelectedMode == StartModeWindow.StartMode.SegmentationWizard)
            {
                Hide();
                Visibility = System.Windows.Visibility.Collapsed;

                var segmentationWizard = new SegmentationWizardWindow
                {
                    Owner = this
                };
                segmentationWizard.Closing += ModeWindow_Closing;
                segmentationWizard.Show();
            }
        }

        /// <summary>
        /// Closing any mode window closes this window and ends the application.
        /// </summary>
        private void ModeWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Close();
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Uses the saved directory setting, or the process working directory when the setting is
        /// blank.
        /// </summary>
        private string GetCurrentDatasetPathOrFallback()
        {
            // Dataset save path from current settings.
            if (!string.IsNullOrWhiteSpace(Properties.Settings.Default.Directory))
                return Properties.Settings.Default.Directory;
            // Fallback
            return System.Environment.CurrentDirectory;
        }
    }
}
