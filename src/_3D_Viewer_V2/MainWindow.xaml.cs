/*
 * Picks an image stack by file, loads it into a VTK volume off the UI thread, and runs the STL
 * surface workflow on that volume. Choosing a file, by dialog or by path, records the path,
 * derives a dataset title, points the slice preview at the file's folder and sets the slice range
 * controls from the folder's image count. LoadAndRenderTiffStack saves settings and captures every
 * UI input into a LoadConfig on the UI thread. It then runs BuildVolumeData on a worker, whose
 * progress callback marshals into the shared progress window, and applies the result back on the
 * UI thread. Slices decode to tightly packed 8-bit gray through a row-sampling WIC path for
 * downscaled TIFFs or a GDI+ path otherwise. The STL wizard shares that decoder and hands surface
 * actors and preview meshes back to this window's renderer.
 */
using Kitware.VTK;
using System;
using System.ComponentModel;
using System.Data;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Window = System.Windows.Window;
using UpDown = Syncfusion.Windows.Shared.UpDown;
using Path = System.IO.Path;
using Color = System.Windows.Media.Color;

using System.Drawing;
using System.Drawing.Imaging;
using Syncfusion.Windows.Shared;
using System.Text.RegularExpressions;
using ColorConverter = System.Windows.Media.ColorConverter;


namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Renderer that volume and surface props are added to and removed from; PreviewStlMesh
        /// fetches the window's first renderer when this is still null.
        /// </summary>
        private vtkRenderer _renderer;
        /// <summary>
        /// Volume prop on screen; ClearScene removes, disposes and nulls it, and SyncBaseLayerEntry
        /// does nothing while it is null.
        /// </summary>
        private vtkVolume _volume;
        private vtkSmartVolumeMapper _volumeMapper;
        private vtkVolumeProperty _volumeProperty;
        /// <summary>
        /// One token source per load: created when a load starts, disposed and nulled in its
        /// finally block, so it is null whenever no load runs.
        /// </summary>
        private CancellationTokenSource _loadCts = null;
        /// <summary>
        /// Re-entrance guard: a load request while another load runs returns at once; cleared in
        /// the finally block on every outcome.
        /// </summary>
        private bool _isLoading = false;
        /// <summary>
        /// Outer shell reused by PreviewStlMesh; null means the next preview builds it again from
        /// the mapper's input.
        /// </summary>
        private vtkPolyData _cachedOuterSurface = null;
        private vtkPolyDataMapper _surfaceMapper = null;
        /// <summary>
        /// Created lazily by EnsureSurfaceActor, or replaced by an actor handed over from the STL
        /// wizard.
        /// </summary>
        private vtkActor _surfaceActor = null;
        /// <summary>
        /// Volume image handed to the STL wizard as the data to mesh.
        /// </summary>
        private vtkImageData _currentVolumeImage;
        private SlicePreviewController _slicePreview;

        /// <summary>
        /// Canceled by the progress window's cancel request; a load replaces it at start so a
        /// cancel from an earlier run does not carry over.
        /// </summary>
        private CancellationTokenSource _exportCts;
        /// <summary>
        /// Progress window shared by loading and export: created in ShowLoadingOverlay, closed and
        /// nulled in HideLoadingOverlay.
        /// </summary>
        private ExportProgressWindow _exportWindow;
        /// <summary>
        /// Takes the path of one image in the stack rather than a folder, since every check uses
        /// its parent directory. It sets the path box and title, points the slice preview at the
        /// folder and resets both slice controls to span every image found. Any exception while
        /// reading the folder is only written to the console, leaving the slice range as it was.
        /// </summary>
        public void LoadFiles(string directory)
        {
            // Returns before any state changes when the file's folder does not exist.
            if (!Directory.Exists(Path.GetDirectoryName(directory)))
            {
                return;
            }

            // Chained assignment: the field and the text box both receive the same path.
            currentLoadedPath = tbDirectory.Text = directory;
            var name = GuessDatasetName(currentLoadedPath);
            this.Title = "3D Viewer - " + name;
            this.Filename = name;
            try
            {
                string folder = Path.GetDirectoryName(currentLoadedPath);
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return;
                if (!string.IsNullOrWhiteSpace(folder))
                    _slicePreview.SetFolder(folder);

                // Get all supported image files in the folder
                string[] exts = new[] { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" };
                // Matches of several patterns are concatenated and then sorted by ordinal string,
                // not naturally, so "10" sorts before "2". Only the count is used here. On
                // Windows, "*.tif" also matches ".tiff", so repeated matches are dropped.
                string[] files = exts
                    .SelectMany(ext => Directory.GetFiles(folder, ext, SearchOption.TopDirectoryOnly))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(f => f)
                    .ToArray();

                int count = files.Length;
                // With no images, the slice controls keep their previous range.
                if (count <= 0)
                    return;

                // Update UI ranges safely
                if (updnSliceMin != null)
                {
                    // Bounds are set before Value so the new value falls inside them: with 240
                    // images the minimum control reads 1 within 1..240.
                    updnSliceMin.MinValue = 1;
                    updnSliceMin.MaxValue = count;
                    updnSliceMin.Value = 1;
                }

                if (updnSliceMax != null)
                {
                    updnSliceMax.MinValue = 1;
                    updnSliceMax.MaxValue = count;
                    // The maximum control starts at the last image, so by default the whole stack
                    // is selected.
                    updnSliceMax.Value = count;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error configuring slice range: " + ex.Message);
            }
        }


        /// <summary>
        /// Same steps as the path overload, with the path taken from a file dialog; cancelling the
        /// dialog leaves the path, title and slice range untouched.
        /// </summary>
        public void LoadFiles()
        {
            // Get the directory containing the files
            var openFileDialog = new OpenFileDialog
            {
                Title = "Open multi-page TIFF stack",
                Filter = "Image Files (tif,jpg,png) |*.tif;*.tiff;*.png;*.jpg;*.jpeg;",
                Multiselect = false  // Ensure only one file can be selected
            };
             
            if (openFileDialog.ShowDialog() == true)
            {
                // Only one file is chosen, but every supported image in its folder is treated as
                // part of the stack.
                currentLoadedPath = tbDirectory.Text = openFileDialog.FileName;

                var name = GuessDatasetName(currentLoadedPath);
                this.Title = "3D Viewer - " + name;
                this.Filename = name;

                try
                {
                    string folder = Path.GetDirectoryName(currentLoadedPath);
                    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                        return;
                    if (!string.IsNullOrWhiteSpace(folder))
                        _slicePreview.SetFolder(folder);

                    // Collect all supported image types
                    string[] exts = new[] { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" };
                    // Ordinal sort as in the path overload; only the count is read here.
                    string[] files = exts
                        .SelectMany(ext => Directory.GetFiles(folder, ext, SearchOption.TopDirectoryOnly))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(f => f)
                        .ToArray();

                    int count = files.Length;
                    // An empty folder leaves the slice controls as they were.
                    if (count <= 0)
                        return;

                    // Update UI ranges safely
                    if (updnSliceMin != null)
                    {
                        updnSliceMin.MinValue = 1;
                        updnSliceMin.MaxValue = count;
                        updnSliceMin.Value = 1;
                    }

                    if (updnSliceMax != null)
                    {
                        updnSliceMax.MinValue = 1;
                        updnSliceMax.MaxValue = count;
                        updnSliceMax.Value = count;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error configuring slice range: " + ex.Message);
                }

            }
        }

        /// <summary>
        /// Derives a title from a slice file name by dropping the extension, then a trailing number
        /// with an optional "_" or "-" and an optional "slice" tag. For "scan_slice0042.tif" the
        /// name "scan_slice0042" loses "_slice0042" and gives "scan"; "rock-12.png" gives "rock". A
        /// name that is only digits, such as "0001.tif", empties out and falls back to "dataset",
        /// as does a blank path or any exception from the path calls.
        /// </summary>
        public static string GuessDatasetName(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return "dataset";
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                // Remove trailing indices, delimiters, or leftover tags
                fileName = Regex.Replace(
                    fileName,
                    @"(_|-)?(slice)?\d+$",
                    "",
                    RegexOptions.IgnoreCase);
                // Removes delimiters the pattern left behind at either end: "scan_-0001" becomes
                // "scan_" after the replace, then "scan".
                fileName = fileName.Trim('_', '-', ' ');
                if (string.IsNullOrWhiteSpace(fileName))
                    fileName = "dataset"; // fallback
                return fileName;
            }
            catch
            {
                // Fallback safety if something breaks (e.g., directory path)
                return "dataset";
            }
        }


        /// <summary>
        /// Clears the scene in a fixed order: the volume is removed and disposed, the scale bar and
        /// cached surface are dropped, every remaining prop leaves the renderer, and one render
        /// shows the empty view. Requires _renderer to be set. The _surfaceActor field keeps its
        /// reference even though the actor is no longer in the renderer.
        /// </summary>
        private void ClearScene()
        {

            // Remove volumes
            if (_volume != null)
            {
                _renderer.RemoveVolume(_volume);
                _volume.Dispose();
                _volume = null;
            }

            // The scale bar is forgotten with its actors, so the next load creates it again.
            RemoveScaleBar();
            // The cached surface belongs to the volume being replaced: the next build or save
            // makes it from the new one.
            _cachedOuterSurface = null;
            _renderer.RemoveAllViewProps();
            RenderWindow.RenderWindow.Render();
        }

        // Convert any GDI+ Bitmap to a tight-packed 8-bit grayscale byte[]
        private static byte[] ToGrayscale8Tight(System.Drawing.Bitmap src, out int width, out int height)
        {
            // Tight packing means each output row is exactly width bytes, with stride padding
            // dropped: a 1001-pixel 8bpp row has a 1004-byte stride, and its 3 padding bytes are
            // skipped.
            width = src.Width;
            height = src.Height;

            // Index bytes are copied row by row exactly as stored; the palette is not read.
            if (src.PixelFormat == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
            {
                var rect = new System.Drawing.Rectangle(0, 0, width, height);
                var bmpData = src.LockBits(rect,
                                           System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                           System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
                try
                {
                    // The absolute stride is used as the distance between rows starting at Scan0.
                    int srcStride = Math.Abs(bmpData.Stride);
                    var packed = new byte[width * height];
                    IntPtr basePtr = bmpData.Scan0;

                    for (int y = 0; y < height; y++)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(
                            System.IntPtr.Add(basePtr, y * srcStride), packed, y * width, width);
                    }
                    return packed;
                }
                finally
                {
                    src.UnlockBits(bmpData);
                }
            }
            else
            {
                // Any other format is first drawn onto a 24bpp canvas, so the loop below reads a
                // single B,G,R byte layout.
                using (var bmp24 = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                {
                    using (var g = System.Drawing.Graphics.FromImage(bmp24))
                    {
                        g.DrawImage(src, new System.Drawing.Rectangle(0, 0, width, height));
                    }

                    var rect = new System.Drawing.Rectangle(0, 0, width, height);
                    var bmpData = bmp24.LockBits(rect,
                                                 System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                                 System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    try
                    {
                        int srcStride = Math.Abs(bmpData.Stride);
                        var packed = new byte[width * height];
                        var rowBuf = new byte[srcStride];
                        IntPtr basePtr = bmpData.Scan0;

                        for (int y = 0; y < height; y++)
                        {
                            System.Runtime.InteropServices.Marshal.Copy(
                                System.IntPtr.Add(basePtr, y * srcStride), rowBuf, 0, srcStride);
                            for (int x = 0; x < width; x++)
                            {
                                int i = x * 3;
                                // The weights 77+150+29 sum to 256, so ">> 8" divides by 256 and
                                // white (255,255,255) stays 255. Memory order is B,G,R, so i+2 is
                                // red: pure red 255 gives 255*77>>8 = 76.
                                packed[y * width + x] = (byte)((rowBuf[i + 2] * 77 + rowBuf[i + 1] * 150 + rowBuf[i] * 29) >> 8);
                            }
                        }
                        return packed;
                    }
                    finally
                    {
                        bmp24.UnlockBits(bmpData);
                    }
                }
            }
        }

        // Pick a decode + scale strategy
        private static byte[] DecodeAndScaleToGray8(string file, double scaleXY, out int outW, out int outH)
        {
            scaleXY = Math.Max(0.01, Math.Min(1.0, scaleXY));
            string ext = Path.GetExtension(file).ToLowerInvariant();
            byte[] stepData;

            // The extension was lower-cased above, so ".TIF" takes this path too.
            if ((ext == ".tif" || ext == ".tiff") && scaleXY < 1.0)
            {
                try
                {
                    stepData = DecodeAndScaleGray16Tiff_RowSampleToGray8(file, scaleXY, out outW, out outH);
                }
                catch
                {
                    // fall back to GDI path if WIC path rejects this file
                    stepData = DecodeAndScaleToGray8_GdiSlowCompat(file, scaleXY, out outW, out outH);
                }
            }
            else
            {
                stepData = DecodeAndScaleToGray8_GdiSlowCompat(file, scaleXY, out outW, out outH);
            }
            return stepData;
        }

        // Fast per-file path optimized for Gray16 TIFF:
        // Uses WIC to read only the rows we need (vertical skip) and samples columns (horizontal skip),
        // converting to 8-bit by taking the high byte of each 16-bit sample. No full-frame resampling.
        private static byte[] DecodeAndScaleGray16Tiff_RowSampleToGray8(string file, double scaleXY, out int outW, out int outH)
        {
            // FileShare.ReadWrite lets the file be opened while another process has it open for
            // writing.
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var dec = new TiffBitmapDecoder(fs, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                // Only the first frame is read; further pages of a multi-page TIFF are ignored.
                var frame = dec.Frames[0];

                int srcW = frame.PixelWidth;
                int srcH = frame.PixelHeight;
                // Output size is rounded and at least 1: 2048 pixels at 0.25 gives 512, and 3
                // pixels at 0.1 gives 1 rather than 0.
                int dstW = Math.Max(1, (int)Math.Round(srcW * scaleXY));
                int dstH = Math.Max(1, (int)Math.Round(srcH * scaleXY));

                BitmapSource src = frame;
                // Other formats are converted to Gray16, so every row below is 2 bytes per pixel.
                if (src.Format != System.Windows.Media.PixelFormats.Gray16)
                {
                    var converted = new FormatConvertedBitmap(src, System.Windows.Media.PixelFormats.Gray16, null, 0);
                    converted.Freeze();
                    src = converted;
                }

                // Column index map for horizontal decimation
                var xIdx = new int[dstW];
                // Nearest-column map: with srcW 2048 and dstW 512, xIdx[x] is 4x, picking columns
                // 0, 4, 8 and so on. The long cast keeps x*srcW from overflowing int on wide
                // images.
                for (int x = 0; x < dstW; x++)
                    xIdx[x] = (int)((long)x * srcW / dstW);

                // Allocate outputs
                var outData = new byte[dstW * dstH];

                // Per-row buffer (width × 1 row)
                int rowStride = srcW * 2; // bytes per row at 16-bit
                // Holds one full source row; each output row copies just one source row into it.
                var buf = new byte[rowStride];

                for (int y = 0; y < dstH; y++)
                {
                    // Same mapping for rows: with srcH 1000 and dstH 250, output row y reads
                    // source row 4y.
                    int srcY = (int)((long)y * srcH / dstH);
                    var rect = new Int32Rect(0, srcY, srcW, 1);
                    src.CopyPixels(rect, buf, rowStride, 0);

                    int outRow = y * dstW;
                    for (int x = 0; x < dstW; x++)
                    {
                        int sx = xIdx[x];
                        int o = sx * 2;
                        // Samples are little-endian, so the byte at o+1 is the high byte: 0x1234
                        // becomes 0x12.
                        byte msb = buf[o+1];

                        outData[outRow + x] = msb;
                    }
                }

                outW = dstW;
                outH = dstH;
                return outData;
            }
        }

        // Compatibility fallback (GDI+ -> 24bpp) then 8-bit grayscale
        private static byte[] DecodeAndScaleToGray8_GdiSlowCompat(string file, double scaleXY, out int outW, out int outH)
        {
            // Decodes the whole image through GDI+ and shrinks it in a single bilinear draw.
            // Output size truncates and is at least 1: 1001 pixels at 0.5 gives 500.
            using (var orig = new System.Drawing.Bitmap(file))
            {
                int srcW = orig.Width;
                int srcH = orig.Height;
                int tarW = Math.Max(1, (int)(srcW * scaleXY));
                int tarH = Math.Max(1, (int)(srcH * scaleXY));

                System.Drawing.Bitmap work;
                // Indexed images are redrawn at full size into 24bpp. Other formats are cloned, so
                // in both branches "work" is a separate bitmap that its own using can dispose
                // independently of orig.
                if ((orig.PixelFormat & System.Drawing.Imaging.PixelFormat.Indexed) != 0)
                {
                    work = new System.Drawing.Bitmap(srcW, srcH, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    using (var g = System.Drawing.Graphics.FromImage(work))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.DrawImage(orig, 0, 0, srcW, srcH);
                    }
                }
                else work = (System.Drawing.Bitmap)orig.Clone();

                using (work)
                {
                    using (var small24 = new System.Drawing.Bitmap(tarW, tarH, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        using (var g2 = System.Drawing.Graphics.FromImage(small24))
                        {
                            // High-quality bilinear filtering blends neighbouring pixels, whereas
                            // the WIC path picks single samples.
                            g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                            g2.DrawImage(work, 0, 0, tarW, tarH);
                        }

                        var r = new System.Drawing.Rectangle(0, 0, tarW, tarH);
                        var bd = small24.LockBits(r, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                        var gray = new byte[tarW * tarH];

                        try
                        {
                            var rowBuf = new byte[bd.Stride];
                            for (int y = 0; y < tarH; y++)
                            {
                                System.Runtime.InteropServices.Marshal.Copy(System.IntPtr.Add(bd.Scan0, y * bd.Stride), rowBuf, 0, bd.Stride);
                                for (int x = 0; x < tarW; x++)
                                {
                                    int i = x * 3; byte b = rowBuf[i + 0], g = rowBuf[i + 1], rch = rowBuf[i + 2];
                                    // Same 77/150/29 luma weights and B,G,R byte order as
                                    // ToGrayscale8Tight.
                                    gray[y * tarW + x] = (byte)((rch * 77 + g * 150 + b * 29) >> 8);
                                }
                            }
                        }
                        finally { small24.UnlockBits(bd); }

                        outW = tarW; outH = tarH;
                        return gray;
                    }
                }
            }
        }


        /// <summary>
        /// Loads and displays a stack. The method is async void, so callers cannot await it, and
        /// every exception is caught here and shown in a message box. Steps run in order: settings
        /// are saved and all UI inputs captured on the UI thread, BuildVolumeData runs on the
        /// thread pool, and the result is applied back on the UI thread. The base layer is then
        /// synced and settings reloaded.
        /// </summary>
        public async void LoadAndRenderTiffStack(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            if (_isLoading)
                return;
            _isLoading = true;
            _loadCts = new CancellationTokenSource();
            // A fresh export token, so a cancel left from an earlier run does not affect this one.
            _exportCts?.Dispose();
            _exportCts = new CancellationTokenSource();
            ShowLoadingOverlay("Preparing to load…");
            try
            {
                // 1) Save current UI state BEFORE we leave the UI thread
                SaveSettings();

                // 2) Capture ALL UI-dependent inputs into a config object
                var config = CaptureLoadConfig(path);

                // 3) Heavy work on a background thread (for snappy UI / Esc)
                VolumeBuildResult result = await Task.Run(() =>
                BuildVolumeData(config, _loadCts.Token, (p, status, log) =>
                        UpdateLoadingOverlay(p, status, log)));

                // 4) Apply results on UI thread
                if (result == null || _loadCts.IsCancellationRequested)
                {
                    // A null or cancelled result is discarded without touching the scene.
                    HideLoadingOverlay("Cancelled.");
                    return;
                }

                ApplyProcessedVolume(result);
                // Runs after ApplyProcessedVolume because it needs the new _volume and mapper.
                SyncBaseLayerEntry();
                // Restores the UI state that SaveSettings stored before the load.
                LoadSettings();
                HideLoadingOverlay("Done.");
            }
            catch (Exception ex)
            {
                // The progress window is closed and the main window re-enabled before the error
                // box appears.
                HideLoadingOverlay("Error.");
                Console.WriteLine("Error loading volume: " + ex.Message);
                MessageBox.Show("Error loading volume:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success, cancel and error alike, so a later load can start.
                _loadCts?.Dispose();
                _loadCts = null;
                _isLoading = false;
            }
        }

        /// <summary>
        /// The last crop plane, read as the current measurement plane.
        /// </summary>
        private MeasurementPlane CurrentPlane
        {
            get
            {
                return _lastCropPlane;
            }
        }
        /// <summary>
        /// Layers[0] is reserved for the loaded volume: the old entry is replaced rather than
        /// appended, so repeated loads keep a single base entry. With an empty list the new entry
        /// simply becomes the first. Nothing changes while no volume or mapper exists.
        /// </summary>
        private void SyncBaseLayerEntry()
        {
            if (_volume == null || _volumeMapper == null) return;

            // Remove the existing first entry so we can re-insert the base layer with new objects/props
            if (Layers.Count > 0) Layers.RemoveAt(0);

            var baseLayer = new VolumeLayer
            {
                Name = Filename,
                IsVisible = true,
                Original = _currentBaseVolumeImage,
                Volume = _volume,
                Mapper = _volumeMapper,
                Property = _volumeProperty
            };

            // Source path and last load config are attached so the layer records how it was
            // loaded.
            AttachSourceMetadata(baseLayer, currentLoadedPath, _lastLoadConfig);
            Layers.Insert(0, baseLayer);
        }

        /// <summary>
        /// Shows the progress window over a disabled main window. A call from a worker thread
        /// re-runs itself through Dispatcher.Invoke. An existing window is reused with its status
        /// reset, and handlers are attached only when the window is created, so they are never
        /// subscribed twice.
        /// </summary>
        private void ShowLoadingOverlay(string message)
        {
            // Make sure it's on the UI thread
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => ShowLoadingOverlay(message));
                return;
            }

            // 1) Lock UI input
            IsEnabled = false;

            // 2) Close the export/options popup if it's open
            popMovieStamps.IsOpen = false;

            // 3) Create window if needed
            if (_exportWindow == null)
            {
                _exportWindow = new ExportProgressWindow
                {
                    Owner = this
                };

                // Both the window's CancelRequested event and its cancel button are wired, so
                // either one reaches this window.
                _exportWindow.CancelRequested += ExportWindow_CancelRequested;
                _exportWindow.btnCancel.Click += BtnCancel_Click;
            }

            // 4) Reset and show it over MainWindow
            _exportWindow.Reset(message);
            _exportWindow.Show();
            _exportWindow.Activate();
        }





        /// <summary>
        /// One cancel serves both a load and an export: it calls Cancel, sets the export flag and
        /// cancels the export token.
        /// </summary>
        private void ExportWindow_CancelRequested(object sender, EventArgs e)
        {
            // shared cancellation for export / load
            Cancel();
            _exportCancelRequested = true;
            _exportCts?.Cancel();
        }

        /// <summary>
        /// Called from the worker thread. Dispatcher.Invoke waits for the UI thread to apply each
        /// update. Updates arriving after the window has closed are dropped, and an empty status or
        /// log line leaves the previous text.
        /// </summary>
        private void UpdateLoadingOverlay(double progress, string status, string logLine)
        {
            Dispatcher.Invoke(() =>
            {
                if (_exportWindow == null)
                    return;

                // progress 0..1, the scale SetProgress takes
                _exportWindow.SetProgress(progress);

                if (!string.IsNullOrEmpty(status))
                    _exportWindow.UpdateStatus(status);

                if (!string.IsNullOrEmpty(logLine))
                    _exportWindow.AppendLog(logLine);
            });
        }


        /// <summary>
        /// Re-enables the main window and closes the progress window after writing the final
        /// status. Nulling the field makes the next ShowLoadingOverlay create a new window.
        /// </summary>
        private void HideLoadingOverlay(string finalMessage = null)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => HideLoadingOverlay(finalMessage));
                return;
            }

            // 1) Unlock UI
            IsEnabled = true;

            // 2) Close the progress window
            if (_exportWindow != null)
            {
                if (!string.IsNullOrEmpty(finalMessage))
                    _exportWindow.UpdateStatus(finalMessage);

                _exportWindow.Close();
                _exportWindow = null;
            }
        }


        /// <summary>
        /// Reads every UI input the load needs, so it must run on the UI thread; the worker then
        /// reads only the returned config. Files are sorted naturally here because slice numbers
        /// select files in this order: "img2" comes before "img10". With no images it throws, which
        /// LoadAndRenderTiffStack reports.
        /// </summary>
        private LoadConfig CaptureLoadConfig(string path)
        {
            // Discover slice files in the same folder as 'path'
            string[] exts = new[] { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" };

            // directory containing the selected image
            string folder = Directory.GetParent(path).FullName;

            // gather only files in THAT folder
            string[] files = exts
                .SelectMany(ext => Directory.GetFiles(folder, ext, SearchOption.TopDirectoryOnly))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f, new NaturalStringComparer())
                .ToArray();

            int numImages = files.Length;
            if (numImages == 0)
                throw new Exception("No image files found in directory.");

            // Set slice range bounds
            if (updnSliceMin != null)
            {
                // Only the bounds are reset here; the user's chosen values are read next.
                updnSliceMin.MinValue = 1;
                updnSliceMin.MaxValue = numImages;
            }
            if (updnSliceMax != null)
            {
                updnSliceMax.MinValue = 1;
                updnSliceMax.MaxValue = numImages;
            }

            // Slice selection (clamped)
            int sliceMin = 1;
            int sliceMax = numImages;
            // A value is taken only when the control holds a double; otherwise the full range
            // stays.
            if (updnSliceMin?.Value is double svMin) sliceMin = (int)svMin;
            if (updnSliceMax?.Value is double svMax) sliceMax = (int)svMax;
            // Clamping example with 300 images: min 0 and max 500 give 1..300. Min 250 and max 100
            // give max 250, a single slice.
            sliceMin = Math.Max(1, Math.Min(numImages, sliceMin));
            sliceMax = Math.Max(sliceMin, Math.Min(numImages, sliceMax));

            // Build config WITHOUT touching UI afterward
            return new LoadConfig
            {
                Path = path,
                MinSlice = sliceMin,
                MaxSlice = sliceMax,
                ResizePercent = (int)updn2DScale.Value.Value,
                SkipInterval = Math.Max(1, (int)updnSkipImages.Value.Value),
                VoxelX = updn2DXYVoxel.Value.Value,
                VoxelY = updn2DXYVoxel.Value.Value,
                VoxelZ = updn2DZVoxel.Value.Value,
                DoGaussian = (chkGaussian?.IsChecked == true),
                GaussianSigma = updnGaussianSigma?.Value ?? 1.0,
                DoInvert = (chkInvert?.IsChecked == true),
                DoNormalize = (chkNormalize?.IsChecked == true),
                DoMedian = (chkMedian?.IsChecked == true),
                MedianKernelSize = (int)(updnMedianKernel?.Value ?? 3),
                DoSharpen = (chkSharpen?.IsChecked == true),
                SaveOnLoad = chxExportImageswhenLoading.IsChecked.Value
            };
        }

        /// <summary>
        /// Sets the opacity unit distance to the smallest voxel spacing: spacing (0.5, 0.5, 2.0)
        /// gives 0.5. The 1e-6 floor keeps the value positive if a spacing is 0. Does nothing
        /// before a volume and its input exist.
        /// </summary>
        private void UpdateOpacityUnitDistanceFromSpacing()
        {
            if (_volumeProperty == null || _volumeMapper == null)
                return;

            var img = _volumeMapper.GetInput();
            if (img == null)
                return;

            double[] spacing = img.GetSpacing();
            double minSpacing = Math.Max(1e-6, Math.Min(spacing[0], Math.Min(spacing[1], spacing[2])));

            // tune this factor so you like the appearance by default
            double unit = 1.0 * minSpacing;
            _volumeProperty.SetScalarOpacityUnitDistance(unit);
        }

        /// <summary>
        /// Maps the radio buttons to a render mode, with composite as the fallback when neither
        /// surface nor MIP is checked. Before a renderer exists it only stores the mode.
        /// </summary>
        private void RenderMode_Changed(object sender, RoutedEventArgs e)
        {
            if (rbModeSurface?.IsChecked == true)
                _renderMode = RenderMode.SurfaceIso;
            else if (rbModeMIP?.IsChecked == true)
                _renderMode = RenderMode.VolumeMIP;
            else
                _renderMode = RenderMode.VolumeComposite;

            // Only rebuild if renderer already exists
            if (_renderer != null)
                ApplyRenderMode();
        }


        /// <summary>
        /// Creates the surface actor and mapper once with a fixed material; later calls only swap
        /// the mesh. Adding the actor to the renderer is left to the caller. Null mesh or renderer
        /// returns without change.
        /// </summary>
        private void EnsureSurfaceActor(vtkPolyData mesh)
        {
            if (mesh == null || _renderer == null)
                return;

            if (_surfaceActor == null)
            {
                _surfaceMapper = vtkPolyDataMapper.New();
                _surfaceActor = vtkActor.New();

                _surfaceActor.SetMapper(_surfaceMapper);
                var prop = _surfaceActor.GetProperty();
                prop.SetOpacity(1.0);
                prop.SetAmbient(0.2);
                prop.SetDiffuse(0.8);
                prop.SetSpecular(0.3);
                prop.SetSpecularPower(25.0);
                prop.SetColor(0.95, 0.95, 0.95); // light gray stone-like
            }
            // An actor taken over from the STL wizard brings its own mapper, or none when it got
            // no mesh, so the mesh goes to the mapper of the actor on screen.
            _surfaceMapper = (vtkPolyDataMapper)_surfaceActor.GetMapper() ?? vtkPolyDataMapper.New();
            _surfaceActor.SetMapper(_surfaceMapper);

            _surfaceMapper.SetInput(mesh);
            // Runs the mapper pipeline now so the new mesh is ready before the next render.
            _surfaceMapper.Update();
        }

        /// <summary>
        /// Returns a ComboBoxItem's content as text, with "" for null content; plain items return
        /// their own text.
        /// </summary>
        private static string GetComboText(object item)
        {
            if (item is System.Windows.Controls.ComboBoxItem cb)
                return cb.Content?.ToString() ?? "";

            // Direct strings in the ComboBox (not ComboBoxItem)
            return item.ToString() ?? "";
        }

        /// <summary>
        /// Only ComboBoxItem entries are renamed; plain string items are left unchanged.
        /// </summary>
        private static void SetComboItemText(object item, string text)
        {
            if (item is System.Windows.Controls.ComboBoxItem cb)
                cb.Content = text;
        }
        /// <summary>
        /// Opens the wizard modally with thresholding disabled, seeded with the opacity range,
        /// surface detail and voxel spacing. Its decode delegate wraps DecodeAndScaleToGray8 into a
        /// tuple. On OK, the custom settings become active and the outer surface is marked dirty
        /// for regeneration, and the method returns true. Any other result returns false.
        /// </summary>
        private bool OpenStlWizardAndApply()
        {
            // Grab current UI values to seed the wizard
            double alphaMin = rsOpacity?.RangeStart ?? 0.0;
            double alphaMax = rsOpacity?.RangeEnd ?? 255.0;

            // Seed defaults
            var seed = _customStlSettings ?? new StlExportSettings();

            // Create wizard (no settings.json needed)
            var wiz = new StlExportWizardWindow(
                currentLoadedPath,
                _currentVolumeImage,
                alphaMin,
                alphaMax,
                enableThresh: false,
                surfaceDetail01: _surfaceDetail,
                spacingX: updn2DXYVoxel.Value.Value,
                spacingY: updn2DXYVoxel.Value.Value,
                spacingZ: updn2DZVoxel.Value.Value,
                decode: (file, scale) =>
                {
                    var data = DecodeAndScaleToGray8(file, scale, out int w, out int h);
                    return (data, w, h);
                }
            );
            // Removing before adding keeps Wiz_Closing attached exactly once.
            wiz.Closing -= Wiz_Closing;
            wiz.Closing += Wiz_Closing;
            wiz.PreviewCompleted += Wiz_PreviewCompleted;
            wiz.PreviewFailed += Wiz_PreviewFailed;
            wiz.Owner = this;
            var ok = wiz.ShowDialog();
            if (ok == true)
            {
                // Save chosen settings for STL export and future renders

                _activeStlSettings = _customStlSettings;

                // Force the next surface render to regenerate with new settings
                _outerSurfaceDirty = true;
                return true;
            }
            else
            {
                wiz.txtSpacingX.Text = updn2DXYVoxel.Value.ToString();
                wiz.txtSpacingY.Text = updn2DXYVoxel.Value.ToString();
                wiz.txtSpacingZ.Text = updn2DZVoxel.Value.ToString();
                wiz.sldScale.Value = (double)updn2DScale.Value;
             return false;
            }
        }

        /// <summary>
        /// Opens the wizard with thresholding enabled and lets it start building as soon as its
        /// content shows. Completion and failure handlers close it, and ShowDialog blocks until
        /// then.
        /// </summary>
        private void OpenStlWizardAndBuild()
        {
            // Grab current UI values to seed the wizard
            double alphaMin = rsOpacity?.RangeStart ?? 0.0;
            double alphaMax = rsOpacity?.RangeEnd ?? 255.0;

            // Seed defaults
            var seed = _customStlSettings ?? new StlExportSettings();

            // Create wizard (no settings.json needed)
            var wiz = new StlExportWizardWindow(
                currentLoadedPath,
                _currentVolumeImage,
                alphaMin,
                alphaMax,
                enableThresh: true,
                surfaceDetail01: _surfaceDetail,
                spacingX: updn2DXYVoxel.Value.Value,
                spacingY: updn2DXYVoxel.Value.Value,
                spacingZ: updn2DZVoxel.Value.Value,
                decode: (file, scale) =>
                {
                    var data = DecodeAndScaleToGray8(file, scale, out int w, out int h);
                    return (data, w, h);
                }
            );
            wiz.Owner = this;
            wiz.BuildCompleted += Wiz_BuildCompleted;
            wiz.BuildFailed += Wiz_BuildFailed;
            wiz.PreviewCompleted += Wiz_PreviewCompleted;
            wiz.PreviewFailed += Wiz_PreviewFailed;
            // The wizard builds once its content is up, so the guided tab has applied its profile
            // (Loaded reaches the window before its children); a failure has already reached
            // Wiz_BuildFailed when BuildAsync rethrows it.
            wiz.ContentRendered += async (_, __) =>
            {
                try { await wiz.BuildAsync(); }
                catch (Exception) { }
            };
            wiz.ShowDialog();            
        }
        /// <summary>
        /// Adopts the wizard's built actor, first removing the current surface actor from the
        /// renderer; a null actor keeps the current one. Then closes the wizard and switches to
        /// surface mode.
        /// </summary>
        private void Wiz_BuildCompleted(object sender, StlExportWizardWindow.BuildCompletedEventArgs e)
        {
            IsEnabled = true;
            if(e.Actor!=null)
            {
                if (_surfaceActor != null)
                    _renderer.RemoveActor(_surfaceActor);
                _surfaceActor = e.Actor;
            }
            var win = (StlExportWizardWindow)sender;
            win.Close();
            rbModeSurface.IsChecked = true;
            if (_renderer != null)
                ApplyRenderMode();
        }
        /// <summary>
        /// Re-enables the main window, shows the error owned by it and closes the wizard.
        /// </summary>
        private void Wiz_BuildFailed(object sender, Exception ex)
        {
            IsEnabled = true;
            MessageBox.Show(this, ex.Message, "Build failed");
            var win = (StlExportWizardWindow)sender;
            win.Close();
        }
        /// <summary>
        /// Pushes each preview mesh into the main window's surface actor; null meshes are ignored.
        /// </summary>
        private void Wiz_PreviewCompleted(object sender, StlExportWizardWindow.MeshPreviewReadyEventArgs e)
        {
            if (e.Mesh == null)
                return;
            EnsureSurfaceActor(e.Mesh);
        }

        private void Wiz_PreviewFailed(object sender, Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Preview failed");
        }
        /// <summary>
        /// Always removes the current surface actor from the renderer. It adopts the wizard's first
        /// actor only when that actor has a mapper, which happens only after a built mesh.
        /// Otherwise the field keeps the old actor, and ApplyRenderMode decides what shows.
        /// </summary>
        private void Wiz_Closing(object sender, CancelEventArgs e)
        {
            if (_surfaceActor != null)
            {
                _renderer.RemoveActor(_surfaceActor);
            }
            var win = (StlExportWizardWindow)sender;
            if (win != null)
            {
                vtkActor tempActor = win.GetFirstActorOrNull();
                // The actor the wizard creates when it loads gets a mapper only with a built mesh.
                if (tempActor != null && tempActor.GetMapper() != null)
                {
                    _surfaceActor = tempActor;
                    rbModeSurface.IsChecked = true;
                }
            }
            if (_renderer != null)
                ApplyRenderMode();
        }

        /// <summary>
        /// Shows the outer shell of the loaded volume as a surface in place of the volume. The
        /// shell is built once and cached until ClearScene drops it, then capped to
        /// _stlMaxTriangles on every preview. Warns and returns when no volume is loaded or the
        /// shell has no points.
        /// </summary>
        private void PreviewStlMesh()
        {
            if (_volumeMapper == null || _volumeMapper.GetInput() == null)
            {
                MessageBox.Show(
                    "Load and render a volume first.",
                    "STL Preview",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // 1) Build a printable outer shell
            //    Use cached surface if we have one, otherwise regenerate.
            if (_cachedOuterSurface == null)
            {
                // Fast mesh approximation of the outer surface
                vtkImageData vol = _volumeMapper.GetInput();
                _cachedOuterSurface = BuildPrintableOuterSurfaceFast(vol);
                // The cache now matches the current volume, so the dirty flag is cleared.
                _outerSurfaceDirty = false;
            }

            vtkPolyData shell = _cachedOuterSurface;
            if (shell == null || shell.GetNumberOfPoints() == 0)
            {
                MessageBox.Show(
                    "No mesh could be generated for preview.",
                    "STL Preview",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // 2) Decimate so Facets textbox = actual triangle count
            vtkPolyData previewMesh = ApplyTriangleCap(shell, _stlMaxTriangles);

            // 3) Ensure we're in surface mode and build actor
            _renderMode = RenderMode.SurfaceIso;
            if (rbModeSurface != null)
                rbModeSurface.IsChecked = true;

            EnsureSurfaceActor(previewMesh);

            // 4) Swap visible prop: hide volume, show surface
            if (_renderer == null)
                _renderer = RenderWindow.RenderWindow.GetRenderers().GetFirstRenderer();

            if (_volume != null)
                _renderer.RemoveVolume(_volume);

            // HasViewProp returns 0 when the actor is absent; the check keeps it from being added
            // twice.
            if (_surfaceActor != null && _renderer.HasViewProp(_surfaceActor) == 0)
                _renderer.AddActor(_surfaceActor);

            // Only the clipping range is reset, since the surface's bounds can differ from the
            // volume's, and the camera position is kept.
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }

    }


}
