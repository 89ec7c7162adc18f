/*
 * Turns one image file of a stack into a filtered grayscale preview, and keeps loaded volumes in
 * step with their source folders. The preview controller reads filter settings and the display
 * size on the UI thread. It then decodes and optionally shrinks the slice on a worker thread and
 * runs it through VTK median, Gaussian, sharpen, invert and normalize stages. It paints the frozen
 * bitmap only if the same slice is still selected. The window handlers either rebuild a secondary
 * layer from its linked source file, or compare the folder and load settings with those last used
 * to choose between a full reload, a plain redraw and appending new slices.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Kitware.VTK;
using Microsoft.Win32;
using Newtonsoft.Json;
using Syncfusion.Windows.Shared;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static _3D_Viewer_V2.MainWindow;

using DrawingColor = System.Drawing.Color;
using BitMiracle.LibTiff.Classic;
using Color = System.Drawing.Color;




namespace _3D_Viewer_V2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ChromelessWindow
    {
        internal sealed partial class SlicePreviewController : IDisposable
        {
            /// <summary>
            /// Decoder contract: returns w*h bytes, one per pixel and row after row, for the file
            /// at the given scale, and reports the resulting width and height. A null or empty
            /// array or a non-positive size makes the render paint nothing new.
            /// </summary>
            public delegate byte[] DecodeDelegate(string file, double scaleXY, out int w, out int h);

            /// <summary>
            /// Renders the entry at logicalIndex, where _logical maps each visible position to an
            /// index into _allFiles. An empty list or an out-of-range index does nothing.
            /// </summary>
            private async Task RenderLogicalIndexAsync(int logicalIndex)
            {
                if (_logical.Count == 0)
                    return;

                if (logicalIndex < 0 || logicalIndex >= _logical.Count)
                    return;

                // The index is recorded before any await, so a render started earlier fails the
                // index test at paint time even if it was never cancelled.
                _currentLogicalIndex = logicalIndex;
                CancelRender();
                // The worker and the post-await check use this local token, so later calls that
                // replace _renderCts do not affect it.
                _renderCts = new CancellationTokenSource();
                var token = _renderCts.Token;

                int fileIndex = _logical[logicalIndex];
                string file = _allFiles[fileIndex];

                SetBusy(true);

                try
                {
                    double scaleXY = 1.0;
                    // A getter that throws leaves 1.0, and any result is raised to at least 0.01,
                    // so a zero or negative scale never reaches the decoder.
                    try { scaleXY = Math.Max(0.01, _getScaleXY()); } catch { }

                    bool doMedian = SafeBool(_doMedian);
                    // A missing or throwing getter gives kernel 3, and values below 1 become 1.
                    int medianK = Math.Max(1, SafeInt(_getMedianK, 3));

                    bool doGaussian = SafeBool(_doGaussian);
                    // Sigma defaults to 1.0 and is kept above zero; for example, 0 becomes 0.0001.
                    double sigma = Math.Max(0.0001, SafeDouble(_getSigma, 1.0));

                    bool doSharpen = SafeBool(_doSharpen);
                    bool doInvert = SafeBool(_doInvert);
                    bool doNormalize = SafeBool(_doNormalize);

                    // Local (UI thread) target size
                    double maxW = _image.ActualWidth;
                    double maxH = _image.ActualHeight;
                    // A size that is NaN, infinite or at most 1 pixel (for example before the
                    // first layout pass) becomes 0, which turns off the downsampling step below.
                    if (double.IsNaN(maxW) || double.IsInfinity(maxW) || maxW <= 1) maxW = 0;
                    if (double.IsNaN(maxH) || double.IsInfinity(maxH) || maxH <= 1) maxH = 0;

                    // Everything from decoding to building the bitmap runs on the thread pool,
                    // using only the values read above and the decoder, not the WPF control.
                    BitmapSource bmp = await Task.Run(() =>
                    {
                        token.ThrowIfCancellationRequested();

                        byte[] raw = _decode(file, scaleXY, out int w, out int h);
                        token.ThrowIfCancellationRequested();

                        // Returning null skips painting, so the previous image stays on screen.
                        if (raw == null || raw.Length == 0 || w <= 0 || h <= 0)
                            return null;

                        // If we know the target UI size, decode-downsample to reduce VTK work
                        if (maxW > 0 && maxH > 0 && (w > maxW || h > maxH))
                        {
                            // The uniform fit keeps the aspect ratio. A 2000x1000 slice in a
                            // 500x400 area gives scale = min(0.25, 0.4) = 0.25, so the target is
                            // 500x250. The floor and the minimum of 1 keep the target inside the
                            // area and non-empty.
                            double scale = Math.Min(maxW / w, maxH / h);
                            int tw = Math.Max(1, (int)Math.Floor(w * scale));
                            int th = Math.Max(1, (int)Math.Floor(h * scale));
                            // Skips the copy when neither side actually shrank after flooring.
                            if (tw < w || th < h)
                            {
                                raw = DownsampleGray8Nearest(raw, w, h, tw, th);
                                w = tw;
                                h = th;
                            }
                        }

                        // Import gray8 byte data into VTK
                        var import = vtkImageImport.New();
                        // The array is pinned only for the copy call, so the GC cannot move it
                        // while VTK reads the pointer. The importer keeps its own copy, which lets
                        // the handle go right away.
                        var handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
                        try { import.CopyImportVoidPointer(handle.AddrOfPinnedObject(), raw.Length); }
                        finally { handle.Free(); }

                        import.SetDataScalarTypeToUnsignedChar();
                        import.SetNumberOfScalarComponents(1);
                        import.SetWholeExtent(0, w - 1, 0, h - 1, 0, 0);
                        import.SetDataExtentToWholeExtent();
                        import.Update();

                        // The result is a single-slice image, w wide and h high, with one unsigned
                        // byte per pixel. Each stage below takes the previous stage's output
                        // through current.
                        vtkImageData current = import.GetOutput();

                        // Median
                        if (doMedian)
                        {
                            var med = vtkImageMedian3D.New();
                            med.SetInput(current);
                            // The kernel spans medianK pixels in x and y but only 1 in z, so the
                            // filter works within this one slice.
                            med.SetKernelSize(medianK, medianK, 1);
                            med.Update();
                            current = med.GetOutput();
                        }

                        // Gaussian
                        if (doGaussian)
                        {
                            var gs = vtkImageGaussianSmooth.New();
                            gs.SetInput(current);
                            // A zero deviation in z keeps the blur in-plane.
                            gs.SetStandardDeviations(sigma, sigma, 0.0);
                            gs.Update();
                            current = gs.GetOutput();
                        }

                        // Sharpen (simple option: subtract Laplacian)
                        if (doSharpen)
                        {
                            // The Laplacian and the subtraction run on floats (vtkImageCast's
                            // default output), since on 8-bit data they would wrap around.
                            var toFloat = vtkImageCast.New();
                            toFloat.SetInput(current);
                            toFloat.Update();
                            current = toFloat.GetOutput();

                            var lap = vtkImageLaplacian.New();
                            lap.SetInput(current);
                            lap.Update();

                            var sub = vtkImageMathematics.New();
                            // Output = image minus its Laplacian, which raises edge contrast. The
                            // result may leave 0..255, so it is clamped back into 8 bits.
                            sub.SetOperationToSubtract();
                            sub.SetInput1(current);
                            sub.SetInput2(lap.GetOutput());
                            sub.Update();

                            // Shift and scale stay at their defaults of 0 and 1, so
                            // ClampOverflowOn only turns negatives into 0 and values above 255
                            // into 255, instead of letting them wrap.
                            var clamp = vtkImageShiftScale.New();
                            clamp.SetInput(sub.GetOutput());
                            clamp.SetOutputScalarTypeToUnsignedChar();
                            clamp.ClampOverflowOn();
                            clamp.Update();
                            current = clamp.GetOutput();
                        }

                        // Invert
                        if (doInvert)
                        {
                            // The range comes from the current data, so inversion is measured
                            // against the slice's own brightest value rather than 255.
                            double[] r = current.GetScalarRange();
                            double max = r[1];

                            var inv = vtkImageShiftScale.New();
                            inv.SetInput(current);
                            // vtkImageShiftScale computes (v + shift) * scale, here (v - max) * -1
                            // = max - v. With max 200, a pixel of 50 becomes 150 and the brightest
                            // pixel becomes 0.
                            inv.SetShift(-max);
                            inv.SetScale(-1.0);
                            inv.SetOutputScalarTypeToUnsignedChar();
                            inv.Update();
                            current = inv.GetOutput();
                        }

                        // Normalize
                        if (doNormalize)
                        {
                            double[] r = current.GetScalarRange();
                            double min = r[0], max = r[1];

                            // A flat slice (max equal to min) is left as it is, which avoids a
                            // division by zero.
                            if (max > min)
                            {
                                var norm = vtkImageShiftScale.New();
                                norm.SetInput(current);
                                norm.SetShift(-min);
                                // Maps min to 0 and max to 255. With min 20 and max 120 the factor
                                // is 2.55, so a pixel of 70 lands near 128.
                                norm.SetScale(255.0 / (max - min));
                                norm.SetOutputScalarTypeToUnsignedChar();
                                norm.Update();
                                current = norm.GetOutput();
                            }
                        }

                        // Force UCHAR for export
                        var cast = vtkImageCast.New();
                        // Whichever stages ran, the export must produce exactly one byte per pixel
                        // to fill outBytes below.
                        cast.SetInput(current);
                        cast.SetOutputScalarTypeToUnsignedChar();
                        cast.Update();
                        current = cast.GetOutput();

                        // Export Gray8
                        var export = vtkImageExport.New();
                        export.SetInput(current);
                        // The rows were imported in the file's top-down order, so ImageLowerLeftOn
                        // writes them as stored, which is WPF row order; turning it off would flip
                        // the bitmap vertically.
                        export.ImageLowerLeftOn();
                        export.Update();

                        // The filters keep the extent, so the output size is the imported,
                        // possibly downsampled, w by h.
                        int outW = w;
                        int outH = h;
                        int n = outW * outH;
                        var outBytes = new byte[n];

                        var outHandle = GCHandle.Alloc(outBytes, GCHandleType.Pinned);
                        try { export.Export(outHandle.AddrOfPinnedObject()); }
                        finally { outHandle.Free(); }

                        // Gray8 uses one byte per pixel, so the stride equals the width; at 96 dpi
                        // one pixel is one device-independent unit.
                        var result = BitmapSource.Create(
                            outW, outH,
                            96, 96,
                            PixelFormats.Gray8, null,
                            outBytes,
                            outW);
                        // Freezing lets a bitmap created on the worker thread be assigned to the
                        // Image on the UI thread.
                        result.Freeze();
                        return result;
                    }, token);

                    // A cancellation that arrives while the worker is finishing still drops the
                    // result here.
                    token.ThrowIfCancellationRequested();
                    if (bmp != null)
                    {
                        // Paint on UI thread only if this is still the visible slice
                        await _image.Dispatcher.InvokeAsync(() =>
                        {
                            // Skips the bitmap when a later call has moved _currentLogicalIndex to
                            // another slice.
                            if (_currentLogicalIndex == logicalIndex)
                                _image.Source = bmp;
                        }, DispatcherPriority.Render);
                    }
                }
                catch (OperationCanceledException)
                {
                    // ignore - user moved to another slice
                }
                finally
                {
                    // Runs after success, cancellation and null results alike. Exceptions other
                    // than cancellation still leave the method after this point.
                    SetBusy(false);
                }
            }

            /// <summary>
            /// Nearest-neighbour shrink of a row-major one-byte image: each target pixel copies the
            /// source pixel at the proportional position, rounded down. With 1000 source rows and
            /// 250 target rows, target row y reads source row 4y.
            /// </summary>
            private static byte[] DownsampleGray8Nearest(byte[] src, int sw, int sh, int dw, int dh)
            {
                var dst = new byte[dw * dh];
                for (int y = 0; y < dh; y++)
                {
                    // The long product keeps y * sh from overflowing an int on large images before
                    // the division.
                    int sy = (int)((long)y * sh / dh);
                    int srcRow = sy * sw;
                    int dstRow = y * dw;
                    for (int x = 0; x < dw; x++)
                    {
                        int sx = (int)((long)x * sw / dw);
                        dst[dstRow + x] = src[srcRow + sx];
                    }
                }
                return dst;
            }

            // ---- safe getters ----
            private static bool SafeBool(Func<bool> f) { try { return f != null && f(); } catch { return false; } }
            /// <summary>
            /// These getters turn a null delegate, or one that throws, into a default: false for
            /// flags, or the supplied d for numbers.
            /// </summary>
            private static int SafeInt(Func<int> f, int d) { try { return f != null ? f() : d; } catch { return d; } }
            private static double SafeDouble(Func<double> f, double d) { try { return f != null ? f() : d; } catch { return d; } }
        }

        /// <summary>
        /// Rebuilds the selected layer's volume from its linked source file on a worker thread and
        /// swaps it into that layer's existing mapper, then reapplies display settings and redraws.
        /// </summary>
        private async void RefreshLayerFromSource_Click(object sender, RoutedEventArgs e)
        {
            var layer = lstLayers?.SelectedItem as VolumeLayer;
            if (layer == null)
            {
                MessageBox.Show("Select a volume layer first.", "Refresh layer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            int layerIndex = Layers.IndexOf(layer);
            // A layer missing from Layers gives -1 and falls through to the source checks below.
            if (layerIndex == 0)
            {
                // The base layer follows the regular folder update
                BtnUpdate_Click(sender, e);
                return;
            }

            if (string.IsNullOrWhiteSpace(layer.SourcePath) || !File.Exists(layer.SourcePath))
            {
                MessageBox.Show("This layer does not have a valid linked source image.", "Refresh layer", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A stored config object is reused when present and is changed in place below (path
            // and slice limit), so those changes persist on the layer's state.
            var cfg = layer.SourceState as LoadConfig;
            if (cfg == null)
                cfg = CaptureLoadConfig(layer.SourcePath);
            cfg.Path = layer.SourcePath;

            try
            {
                // Grow the slice range when the source folder gained new files
                string folder = Path.GetDirectoryName(layer.SourcePath);
                int fileCount = string.IsNullOrWhiteSpace(folder) ? 0 : GetSortedImageFilesSafe(folder).Length;
                // The limit grows only when the old count is known and the old limit covered all
                // of it. With 100 files and MaxSlice 100, a folder of 120 files sets MaxSlice to
                // 120, while MaxSlice 50 stays 50. Listing failures leave the range unchanged.
                if (fileCount > layer.SourceFileCount && layer.SourceFileCount > 0 && cfg.MaxSlice >= layer.SourceFileCount)
                    cfg.MaxSlice = fileCount;
            }
            catch { }

            ShowLoadingOverlay("Refreshing layer from source…");
            try
            {
                // Built on the thread pool with no cancellation, and progress goes to the loading
                // overlay. A null result returns early, and the finally block still hides the
                // overlay.
                VolumeBuildResult result = await Task.Run(() => BuildVolumeData(cfg, CancellationToken.None, UpdateLoadingOverlay));
                if (result == null)
                    return;

                // Modified marks the mapper as changed so the next render uses the new input.
                // Original keeps the unprocessed base data.
                layer.Mapper.SetInput(result.Processed);
                layer.Mapper.Modified();
                layer.Original = result.Base;

                AttachSourceMetadata(layer, layer.SourcePath, cfg);
                layer.SourceStatus = "Updated " + DateTime.Now.ToString("HH:mm:ss");
                layer.NotifySourceChanged();

                // Appearance, sampling quality, cropping and lighting are applied again after the
                // swap, so they act on the new data before the redraw.
                ApplyLayerAppearance(layer);
                ApplyVolumeSamplingQuality(_currentQualityPreset);
                ApplyCroppingFromSliders();
                ApplyLightingFromUI();

                // The clipping range is reset because the new volume's bounds may differ from the
                // old one's.
                _renderer?.ResetCameraClippingRange();
                RenderWindow?.RenderWindow?.Render();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Refresh layer failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                HideLoadingOverlay(null);
            }
        }

        /// <summary>
        /// Brings the loaded volume up to date with its folder. It does a full reload when the
        /// folder or load settings changed, only a redraw when no files were added, and otherwise
        /// an append of the new slices.
        /// </summary>
        private async void UpdateFromFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no volume yet, it goes straight to a full load of currentLoadedPath, ahead
                // of the path checks below.
                if (_currentBaseVolumeImage == null || _currentVolumeImage == null)
                {
                    LoadAndRenderTiffStack(currentLoadedPath);
                    return;
                }

                if (string.IsNullOrWhiteSpace(currentLoadedPath) || !File.Exists(currentLoadedPath))
                {
                    MessageBox.Show("Load a dataset first (Open a slice) so I know which folder to update.");
                    return;
                }

                string folder = Path.GetDirectoryName(currentLoadedPath);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return;

                SaveSettings();

                var cfg = CaptureLoadConfig(currentLoadedPath);
                // _lastLoadConfig holds the settings of the last full load or append, and any
                // difference here forces the full reload below.
                bool configChanged = !IsSameLoadConfigForUpdate(_lastLoadConfig, cfg);
                bool noVolume = _currentBaseVolumeImage == null || _currentVolumeImage == null;

                string[] files = GetSortedImageFilesSafe(folder);
                int fileCount = files.Length;

                // Follow the folder when the slice limit was left at its previous value
                if (_lastLoadConfig != null && cfg.MaxSlice == _lastLoadConfig.MaxSlice && cfg.MaxSlice < fileCount)
                {
                    cfg.MaxSlice = fileCount;
                    if (updnSliceMax != null)
                        updnSliceMax.Value = fileCount;
                }

                // A full reload records the folder and settings and sets the rendered count to 0.
                if (noVolume || configChanged || _lastFolder != folder)
                {
                    _lastFolder = folder;
                    _lastLoadConfig = cfg;
                    _lastRenderedFileCount = 0;
                    LoadAndRenderTiffStack(currentLoadedPath);
                    return;
                }

                // When there are no more files than were last rendered, there is nothing to
                // append, so only the render mode and cropping are applied again and the scene is
                // redrawn.
                if (fileCount <= _lastRenderedFileCount)
                {
                    ApplyRenderMode();
                    ApplyCroppingFromSliders();
                    RenderWindow?.RenderWindow?.Render();
                    return;
                }

                await UpdateVolumeFromNewSlicesAsync(cfg, files);
                // The count and the config the append used (with the followed slice limit) are
                // recorded only after the incremental update succeeds; if it throws, the same
                // files are tried again next time.
                _lastRenderedFileCount = fileCount;
                _lastLoadConfig = cfg;

                ApplyRenderMode();
                ApplyCroppingFromSliders();
                RenderWindow?.RenderWindow?.Render();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Update failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Awaitable form of the folder update. Unlike the click handler, it does no early load
        /// before the path checks and does not follow the folder with the slice limit. After an
        /// append it records only the file count, not _lastLoadConfig. Exceptions from its body are
        /// shown in a message box rather than faulting the returned task.
        /// </summary>
        private async Task UpdateFromFolderAsync(object sender, RoutedEventArgs e)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(currentLoadedPath) || !File.Exists(currentLoadedPath))
                {
                    MessageBox.Show("Load a dataset first (Open a slice) so I know which folder to update.");
                    return;
                }

                string folder = Path.GetDirectoryName(currentLoadedPath);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                    return;

                SaveSettings();

                var cfg = CaptureLoadConfig(currentLoadedPath);
                bool configChanged = !IsSameLoadConfigForUpdate(_lastLoadConfig, cfg);
                bool noVolume = _currentBaseVolumeImage == null || _currentVolumeImage == null;

                string[] files = GetSortedImageFilesSafe(folder);
                int fileCount = files.Length;

                // noVolume can be true here, since this method has no earlier check for a missing
                // volume.
                if (noVolume || configChanged || _lastFolder != folder)
                {
                    _lastFolder = folder;
                    _lastLoadConfig = cfg;
                    _lastRenderedFileCount = 0;
                    LoadAndRenderTiffStack(currentLoadedPath);
                    return;
                }

                if (fileCount <= _lastRenderedFileCount)
                {
                    ApplyRenderMode();
                    ApplyCroppingFromSliders();
                    RenderWindow?.RenderWindow?.Render();
                    return;
                }

                await UpdateVolumeFromNewSlicesAsync(cfg, files);
                _lastRenderedFileCount = fileCount;

                ApplyRenderMode();
                ApplyCroppingFromSliders();
                RenderWindow?.RenderWindow?.Render();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Update failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
