/*
 * Plays back a list of stamps frame by frame in the VTK render window and saves the frames, either
 * as one video file or as a folder of numbered PNG images. Both export methods copy the stamp
 * list, pin the WPF host to its current size, set the VTK window to the export size, and read back
 * the size it actually took. They then loop over every frame: ApplyStampFrameAtIndex sets up the
 * scene, the window renders, the back buffer is grabbed, and the image is converted from RGB to
 * BGR, flipped, resized if needed and written. Progress goes to the loading overlay, and
 * cancellation is checked before each frame. Their finally blocks restore the host layout and the
 * stamp captured before the loop, on success, error or cancel alike.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Kitware.VTK;
using Syncfusion.Windows.Shared;
using Color = System.Drawing.Color;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Holds a pair of bounds for each of the X, Y and Z axes.
        /// </summary>
        private struct CropRanges
        {
            public double X1;
            public double X2;
            public double Y1;
            public double Y2;
            public double Z1;
            public double Z2;
        }

        public enum LayerRenderMode
        {
            Composite,
            MIP
        }

        /// <summary>
        /// Pairs a measurement plane with a single coordinate value on it.
        /// </summary>
        private struct PlaneLock { public MeasurementPlane Plane; public double Coord; }

        private enum RenderMode
        {
            VolumeComposite,
            VolumeMIP,
            SurfaceIso,
            ProjectionXYZ
        }

        private enum StlPreset
        {
            Draft,
            Standard,
            Fine,
            Ultra,
            Custom
        }

        /// <summary>
        /// Writes one video frame per animation step through the writer that OpenStampVideoWriter
        /// returns, and sizes the output from the VTK window after it has been resized.
        /// </summary>
        private async System.Threading.Tasks.Task SaveVideoFromStampsAsync(
    List<Stamp> stamps,
    string outputPath,
    System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Fewer than two stamps is rejected before any layout or window state is changed, so
            // nothing needs restoring on this path.
            if (stamps == null || stamps.Count < 2) throw new ArgumentException("At least two stamps are required.", nameof(stamps));

            // copy so caller can mutate/clear UI list safely
            stamps = stamps.ToList();

            // A non-positive configured rate falls back to 25 fps, which is also the rate handed
            // to ComputeStampTotalFrames and the writer.
            int fps = _exportFps > 0 ? _exportFps : 25;

            // An actual size of 1 or less means the host has not been laid out yet, so 800x600 is
            // used instead.
            double vtkW = WFH.ActualWidth > 1 ? WFH.ActualWidth : 800;
            double vtkH = WFH.ActualHeight > 1 ? WFH.ActualHeight : 600;

            // Without a configured export size, the rounded host size is used, for example an
            // actual width of 1023.6 gives 1024.
            int targetW = _exportWidth > 0 ? _exportWidth : (int)Math.Round(vtkW);
            int targetH = _exportHeight > 0 ? _exportHeight : (int)Math.Round(vtkH);

            if (targetW <= 0 || targetH <= 0) throw new InvalidOperationException("Invalid export size.");

            // A NaN width or height means the host was auto-sized, so the flags let the finally
            // block put back NaN rather than a fixed value.
            double origW = WFH.Width, origH = WFH.Height;
            double origMinW = WFH.MinWidth, origMinH = WFH.MinHeight;
            double origMaxW = WFH.MaxWidth, origMaxH = WFH.MaxHeight;
            bool widthWasAuto = double.IsNaN(origW);
            bool heightWasAuto = double.IsNaN(origH);

            // Setting min, max and size to the same value stops WPF layout from resizing the host
            // while the VTK window is set to the export size. Invoke runs this synchronously on
            // the UI thread.
            Dispatcher.Invoke(() =>
            {
                WFH.MinWidth = vtkW; WFH.MaxWidth = vtkW; WFH.Width = vtkW;
                WFH.MinHeight = vtkH; WFH.MaxHeight = vtkH; WFH.Height = vtkH;
                RenderWindow.RenderWindow.SetSize(targetW, targetH);
                RenderWindow.RefreshLayout();
                RenderWindow.UpdateLayout();
                RenderWindow.SetNeedsRedraw();
            });

            // The size is read back instead of trusting targetW/targetH, because outW/outH set
            // both the writer size and the resize target for every frame.
            int[] winSize = RenderWindow.RenderWindow.GetSize();
            int outW = winSize[0], outH = winSize[1];
            if (outW <= 0 || outH <= 0) throw new InvalidOperationException("vtkRenderWindow reported an invalid size.");

            // This check comes before the try block, so an empty animation throws before the
            // writer is opened or the scene is touched.
            int totalFrames = ComputeStampTotalFrames(stamps, fps);
            if (totalFrames <= 0) throw new InvalidOperationException("No frames to export from the provided stamps.");

            vtkWindowToImageFilter exporter = null;
            VideoWriter writer = null;
            Stamp restoreStamp = null;
            string effectiveOutputPath = outputPath;

            try
            {
                // The filter reads the RGB back buffer, and the first Update primes it before the
                // loop.
                exporter = vtkWindowToImageFilter.New();
                exporter.SetInput(RenderWindow.RenderWindow);
                exporter.SetInputBufferTypeToRGB();
                exporter.ReadFrontBufferOff();
                exporter.Update();

                // The effective path can differ from the requested one, so the overlay messages
                // report the path actually written.
                writer = OpenStampVideoWriter(outputPath, outW, outH, fps, out effectiveOutputPath);
                // Captured after the filter is set up and before the first frame changes the
                // scene, and restored in finally.
                restoreStamp = CaptureCurrentStamp();

                UpdateLoadingOverlay(0.0, "Starting export", $"Starting export... {outW}x{outH} @ {fps} fps\r\nOutput: {effectiveOutputPath}");

                int globalFrame = 0;
                for (int i = 0; i < totalFrames; i++)
                {
                    // Three cancel sources are checked: the flag, the token and the export window.
                    // Any one of them ends the loop through the catch below.
                    if (_exportCancelRequested || token.IsCancellationRequested || (_exportWindow?.IsCancelled ?? false))
                    {
                        throw new OperationCanceledException(token);
                    }

                    string stage = ApplyStampFrameAtIndex(stamps, fps, globalFrame) ?? "Animation";

                    // Modified marks the filter as out of date, so Update grabs the newly rendered
                    // frame instead of returning its cached output.
                    RenderWindow.RenderWindow.Render();
                    exporter.Modified();
                    exporter.Update();

                    vtkImageData img = exporter.GetOutput();
                    int[] dims = img.GetDimensions();
                    int iw = dims[0], ih = dims[1], comps = img.GetNumberOfScalarComponents();
                    // The pointer refers to memory owned by VTK. The Mat below wraps it with a row
                    // stride of iw*comps, so it is only used inside this iteration, before the
                    // next Update.
                    IntPtr ptr = img.GetScalarPointer();

                    if (iw <= 0 || ih <= 0 || comps < 3) throw new InvalidOperationException("Unexpected VTK image size/components during export.");

                    using (var vtkRgb = new Emgu.CV.Mat(ih, iw, DepthType.Cv8U, comps, ptr, iw * comps))
                    using (var bgr = new Emgu.CV.Mat())
                    {
                        // The OpenCV conversion is RGB to BGR, then a vertical flip, because VTK
                        // image rows start at the bottom.
                        CvInvoke.CvtColor(vtkRgb, bgr, Emgu.CV.CvEnum.ColorConversion.Rgb2Bgr);
                        CvInvoke.Flip(bgr, bgr, Emgu.CV.CvEnum.FlipType.Vertical);

                        // If VTK returns a size other than outW x outH, the frame is shrunk or
                        // stretched with area interpolation, so every frame written matches the
                        // writer size.
                        if (iw != outW || ih != outH)
                        {
                            using (var resized = new Emgu.CV.Mat())
                            {
                                CvInvoke.Resize(bgr, resized, new System.Drawing.Size(outW, outH), 0, 0, Emgu.CV.CvEnum.Inter.Area);
                                writer.Write(resized);
                            }
                        }
                        else
                        {
                            writer.Write(bgr);
                        }
                    }

                    globalFrame++;

                    // Details text is set on the first frame, on the last frame, and on every
                    // fps-th frame. For example, with 60 frames at 25 fps it appears on frames 1,
                    // 25, 50 and 60, and is null otherwise.
                    double overallProgress = (double)globalFrame / totalFrames;
                    string details = null;
                    if (globalFrame == 1 || globalFrame == totalFrames || (globalFrame % Math.Max(1, fps)) == 0)
                    {
                        details = $"Frame {globalFrame}/{totalFrames} ({overallProgress:P0})";
                    }
                    UpdateLoadingOverlay(overallProgress, $"Processing ({stage})", details);

                    // Yield and the 1 ms delay give the UI thread time to redraw the overlay and
                    // handle cancel clicks. The token passed to Delay can also end the loop by
                    // throwing.
                    await System.Threading.Tasks.Task.Yield();
                    await System.Threading.Tasks.Task.Delay(1, token); // throttle/yield
                }

                UpdateLoadingOverlay(1.0, "Finished export", $"Finished export.\r\nSaved to: {effectiveOutputPath}");
            }
            catch (OperationCanceledException)
            {
                // The overlay is reset before the exception is rethrown, so the caller still sees
                // the cancellation.
                UpdateLoadingOverlay(0.0, "Export cancelled", "Export cancelled.");
                throw;
            }
            finally
            {
                // The writer is disposed before the layout is restored, which closes the video
                // file whether the export finished or not.
                writer?.Dispose();
                exporter?.Dispose();

                Dispatcher.Invoke(() =>
                {
                    // The min and max limits are restored together with the size, because the
                    // pinned values would otherwise keep the host at the export size.
                    WFH.MinWidth = origMinW; WFH.MaxWidth = origMaxW;
                    WFH.MinHeight = origMinH; WFH.MaxHeight = origMaxH;
                    WFH.Width = widthWasAuto ? double.NaN : origW;
                    WFH.Height = heightWasAuto ? double.NaN : origH;
                    RenderWindow.RefreshLayout();
                    RenderWindow.UpdateLayout();
                    RenderWindow.SetNeedsRedraw();
                });

                // Null only if the try block failed before capturing, in which case the scene was
                // never changed by a frame.
                if (restoreStamp != null) RestoreStamp(restoreStamp);
            }
        }

        /// <summary>
        /// Same flow as the video export, but each frame is saved as its own PNG, with an optional
        /// chroma-key transparency.
        /// </summary>
        private async System.Threading.Tasks.Task SavePngFramesFromStampsAsync(List<Stamp> stamps, string outputFolder, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (stamps == null || stamps.Count < 2) throw new ArgumentException("At least two stamps are required.", nameof(stamps));

            // copy so caller can mutate/clear UI list safely
            stamps = stamps.ToList();

            int fps = _exportFps > 0 ? _exportFps : 25;
            // CreateDirectory does nothing if the folder already exists, so frames are written
            // into it and files with the same names are overwritten.
            if (string.IsNullOrWhiteSpace(outputFolder)) throw new ArgumentException("Output folder is required.", nameof(outputFolder));
            Directory.CreateDirectory(outputFolder);

            double vtkW = WFH.ActualWidth > 1 ? WFH.ActualWidth : 800;
            double vtkH = WFH.ActualHeight > 1 ? WFH.ActualHeight : 600;

            int targetW = _exportWidth > 0 ? _exportWidth : (int)Math.Round(vtkW);
            int targetH = _exportHeight > 0 ? _exportHeight : (int)Math.Round(vtkH);

            if (targetW <= 0 || targetH <= 0) throw new InvalidOperationException("Invalid export size.");

            double origW = WFH.Width, origH = WFH.Height;
            double origMinW = WFH.MinWidth, origMinH = WFH.MinHeight;
            double origMaxW = WFH.MaxWidth, origMaxH = WFH.MaxHeight;
            bool widthWasAuto = double.IsNaN(origW);
            bool heightWasAuto = double.IsNaN(origH);

            Dispatcher.Invoke(() =>
            {
                WFH.MinWidth = vtkW; WFH.MaxWidth = vtkW; WFH.Width = vtkW;
                WFH.MinHeight = vtkH; WFH.MaxHeight = vtkH; WFH.Height = vtkH;
                RenderWindow.RenderWindow.SetSize(targetW, targetH);
                RenderWindow.RefreshLayout();
                RenderWindow.UpdateLayout();
                RenderWindow.SetNeedsRedraw();
            });

            int[] winSize = RenderWindow.RenderWindow.GetSize();
            int outW = winSize[0], outH = winSize[1];
            if (outW <= 0 || outH <= 0) throw new InvalidOperationException("vtkRenderWindow reported an invalid size.");

            int totalFrames = ComputeStampTotalFrames(stamps, fps);
            if (totalFrames <= 0) throw new InvalidOperationException("No frames to export from the provided stamps.");

            vtkWindowToImageFilter exporter = null;
            Stamp restoreStamp = null;
            // The tolerance is clamped to 0..255, for example 300 becomes 255 and -5 becomes 0.
            bool transparentPng = _exportFramesTransparent;
            int transparencyTol = Math.Max(0, Math.Min(255, _exportFramesTransparencyTol));
            // The key color is pure magenta, painted as the background and later turned
            // transparent.
            Color keyColor = System.Drawing.Color.Magenta;

            vtkRenderer renderer = null;
            double[] oldBg = null;

            try
            {
                exporter = vtkWindowToImageFilter.New();
                exporter.SetInput(RenderWindow.RenderWindow);
                exporter.SetInputBufferTypeToRGB();
                exporter.ReadFrontBufferOff();
                exporter.Update();

                restoreStamp = CaptureCurrentStamp();

                // Set background of first renderer to the key color
                if (transparentPng)
                {
                    // Only the first renderer in the collection has its background changed. Any
                    // other renderers keep their own backgrounds.
                    var rens = RenderWindow.RenderWindow.GetRenderers();
                    if (rens != null)
                    {
                        rens.InitTraversal();
                        renderer = rens.GetNextItem();
                    }
                    if (renderer != null)
                    {
                        // The old background is saved so finally can put it back. If no renderer
                        // was found, it stays null and restoring is skipped.
                        oldBg = renderer.GetBackground();
                        renderer.SetBackground(keyColor.R / 255.0, keyColor.G / 255.0, keyColor.B / 255.0);
                    }
                }

                UpdateLoadingOverlay(0.0, "Starting frame export", $"Exporting {totalFrames} frames... {outW}x{outH} @ {fps} fps\r\nFolder: {outputFolder}");

                int globalFrame = 0;
                for (int i = 0; i < totalFrames; i++)
                {
                    if (_exportCancelRequested || token.IsCancellationRequested || (_exportWindow?.IsCancelled ?? false))
                    {
                        throw new OperationCanceledException(token);
                    }

                    string stage = ApplyStampFrameAtIndex(stamps, fps, globalFrame) ?? "Animation";

                    RenderWindow.RenderWindow.Render();
                    exporter.Modified();
                    exporter.Update();

                    vtkImageData img = exporter.GetOutput();
                    int[] dims = img.GetDimensions();
                    int iw = dims[0], ih = dims[1], comps = img.GetNumberOfScalarComponents();
                    IntPtr ptr = img.GetScalarPointer();

                    if (iw <= 0 || ih <= 0 || comps < 3) throw new InvalidOperationException("Unexpected VTK image size/components during export.");

                    using (var vtkRgb = new Mat(ih, iw, DepthType.Cv8U, comps, ptr, iw * comps))
                    using (var bgr = new Mat())
                    {
                        CvInvoke.CvtColor(vtkRgb, bgr, ColorConversion.Rgb2Bgr);
                        CvInvoke.Flip(bgr, bgr, FlipType.Vertical);

                        using (var final = new Mat())
                        {
                            // finalMat points either at bgr or at the resized final, so each Mat
                            // is still disposed only once by its own using block.
                            Mat finalMat = bgr;

                            if (iw != outW || ih != outH)
                            {
                                CvInvoke.Resize(bgr, final, new System.Drawing.Size(outW, outH), 0, 0, Inter.Area);
                                finalMat = final;
                            }

                            if (transparentPng)
                            {
                                // Turn magenta -> transparent in BGRA PNG
                                using (var png = MakeBgraWithChromaTransparency(finalMat, keyColor, transparencyTol))
                                {
                                    // File names use a six-digit frame number starting at 1, for
                                    // example frame_000001.png, so files sort in frame order.
                                    string path = Path.Combine(outputFolder, $"frame_{globalFrame + 1:000000}.png");
                                    CvInvoke.Imwrite(path, png); // supports alpha for PNG
                                }
                            }
                            else
                            {
                                string path = Path.Combine(outputFolder, $"frame_{globalFrame + 1:000000}.png");
                                // Without transparency, the three-channel BGR image is written
                                // as-is.
                                CvInvoke.Imwrite(path, finalMat);
                            }
                        }
                    }

                    globalFrame++;

                    double overallProgress = (double)globalFrame / totalFrames;
                    string details = null;
                    // Same throttling of detail text as the video export: first frame, last frame,
                    // and every fps-th frame.
                    if (globalFrame == 1 || globalFrame == totalFrames || (globalFrame % Math.Max(1, fps)) == 0)
                        details = $"Frame {globalFrame}/{totalFrames} ({overallProgress:P0})";

                    UpdateLoadingOverlay(overallProgress, $"Processing ({stage})", details);

                    // The yield and delay give the overlay and cancel input a chance to run
                    // between frames.
                    await System.Threading.Tasks.Task.Yield();
                    await System.Threading.Tasks.Task.Delay(1, token);
                }

                UpdateLoadingOverlay(1.0, "Finished frame export", $"Finished export.\r\nSaved frames to: {outputFolder}");
            }
            catch (OperationCanceledException)
            {
                UpdateLoadingOverlay(0.0, "Export cancelled", "Export cancelled.");
                throw;
            }
            finally
            {
                // Restore background/window size first
                if (renderer != null && oldBg != null && oldBg.Length >= 3)
                {
                    try { renderer.SetBackground(oldBg[0], oldBg[1], oldBg[2]); } catch { }
                }

                // The filter is disposed before the host layout is restored.
                exporter?.Dispose();

                Dispatcher.Invoke(() =>
                {
                    WFH.MinWidth = origMinW; WFH.MaxWidth = origMaxW;
                    WFH.MinHeight = origMinH; WFH.MaxHeight = origMaxH;
                    WFH.Width = widthWasAuto ? double.NaN : origW;
                    WFH.Height = heightWasAuto ? double.NaN : origH;
                    RenderWindow.RefreshLayout();
                    RenderWindow.UpdateLayout();
                    RenderWindow.SetNeedsRedraw();
                });

                // The captured stamp is reapplied last, after the background and layout, so the
                // view ends in its state from before the export.
                if (restoreStamp != null) RestoreStamp(restoreStamp);
            }
        }
    }
}
