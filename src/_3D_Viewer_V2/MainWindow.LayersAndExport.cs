/*
 * Holds the window's layer-and-export logic: rebuilding the selected layer's 3D volume when its
 * load settings or pending 2D steps change, orientation buttons, 16-bit TIFF slice export, PNG
 * snapshots of the render window, adding layers, and folding visible layers into one composite
 * volume. A rebuild runs BuildVolumeData on a worker thread, then on the UI thread copies the
 * result into the layer, composites all visible layers and hands the composite to
 * UpdateVolumeFromComposite. That makes it the shared _currentVolumeImage that exports and slice
 * reslices read. The _isExporting flag, _exportCts and _exportCancelRequested gate one export at a
 * time, and _importJobId lets a newer rebuild or import make an older one's progress and result be
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using _3D_Viewer_V2.Properties;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Kitware.VTK;
using Microsoft.Win32;
using Newtonsoft.Json;
using Syncfusion.Windows.Shared;
using BitMiracle.LibTiff.Classic;
using System.Windows.Forms;
using System.Resources;
using Point = System.Windows.Point;
using Size = System.Drawing.Size;
using PixelFormat = System.Windows.Media.PixelFormat;       // for 2D resize

namespace _3D_Viewer_V2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Runs the enabled filters in a fixed order (median, Gaussian, sharpen, invert,
        /// normalize), each reading the previous step's output. With no filter enabled the input
        /// object itself comes back. The input's spacing is written onto the result at the end.
        /// </summary>
        private vtkImageData Apply3DProcessing(LoadConfig cfg, vtkImageData input)
        {
            vtkImageData processed = input;

            // Median 2D (as 3D kernel with z=1)
            if (cfg.DoMedian)
            {
                // A kernel below 1 is raised to 1. With a z depth of 1 each slice is filtered on
                // its own, and a 1x1x1 kernel leaves every voxel as it was.
                int k = Math.Max(1, cfg.MedianKernelSize);  // use >1 to smooth, or leave as-is if you want no median
                var med = vtkImageMedian3D.New();
                med.SetInput(processed);
                med.SetKernelSize(k, k, 1);
                med.Update();
                processed = med.GetOutput();
            }

            // Gaussian 3D
            if (cfg.DoGaussian)
            {
                var gauss = vtkImageGaussianSmooth.New();
                gauss.SetInput(processed);
                // One sigma is used on all three axes, so unlike the median this smoothing also
                // mixes neighbouring slices.
                gauss.SetStandardDeviations(cfg.GaussianSigma, cfg.GaussianSigma, cfg.GaussianSigma);
                gauss.Update();
                processed = gauss.GetOutput();
            }

            // Sharpen 3D (Laplacian)
            if (cfg.DoSharpen)
            {
                var lap = vtkImageLaplacian.New();
                lap.SetInput(processed);
                lap.Update();

                var add = vtkImageMathematics.New();
                // Subtracting the Laplacian raises contrast across edges, while flat regions,
                // where the Laplacian is zero, keep their values.
                add.SetOperationToSubtract(); // original - laplacian
                add.SetInput1(processed);
                add.SetInput2(lap.GetOutput());
                add.Update();

                processed = add.GetOutput();
            }

            // Invert
            if (cfg.DoInvert)
            {
                // vtkImageShiftScale computes (value + shift) * scale, so with shift -max and
                // scale -1 each voxel becomes max - value. For a range of 10..200, 200 maps to 0
                // and 10 maps to 190. The result is stored as 8-bit.
                double[] range = processed.GetScalarRange();
                double maxVal = range[1];

                var inv = vtkImageShiftScale.New();
                inv.SetInput(processed);
                inv.SetShift(-maxVal);
                inv.SetScale(-1.0);
                inv.SetOutputScalarTypeToUnsignedChar();
                inv.Update();

                processed = inv.GetOutput();
            }

            // Normalize 0–255
            if (cfg.DoNormalize)
            {
                // The range is read again here because an earlier step in this chain may have
                // changed it.
                double[] range = processed.GetScalarRange();
                double min = range[0];
                double max = range[1];

                // A constant volume (max equal to min) skips normalizing, which avoids a division
                // by zero, and is left unchanged.
                if (max > min)
                {
                    // Example: a range of 20..220 gives a scale of 255/200 = 1.275, so 20 maps to
                    // 0, 120 maps to 127.5 and 220 maps to 255.
                    double scale = 255.0 / (max - min);
                    var norm = vtkImageShiftScale.New();
                    norm.SetInput(processed);
                    norm.SetShift(-min);
                    norm.SetScale(scale);
                    norm.SetOutputScalarTypeToUnsignedChar();
                    norm.Update();

                    processed = norm.GetOutput();
                }
            }

            // Preserve spacing from the original
            processed.SetSpacing(input.GetSpacing()[0], input.GetSpacing()[1], input.GetSpacing()[2]);
            return processed;
        }

        /// <summary>
        /// Decides whether a layer's stored load settings match freshly captured ones. It returns
        /// true only when both are non-null and every compared field is equal. A null on either
        /// side counts as a change, so a layer without a config always rebuilds. Numbers are
        /// compared exactly. Fields not listed here, such as DisplayIntensity, never make Update
        /// rebuild.
        /// </summary>
        private bool IsSameLoadConfigForUpdate(LoadConfig a, LoadConfig b)
        {
            if (a == null || b == null) return false;
            if (a.MinSlice != b.MinSlice) return false;
            if (a.MaxSlice != b.MaxSlice) return false;
            if (a.ResizePercent != b.ResizePercent) return false;
            if (a.SkipInterval != b.SkipInterval) return false;
            if (a.VoxelX != b.VoxelX || a.VoxelY != b.VoxelY || a.VoxelZ != b.VoxelZ) return false;

            // If you don't want Update to rebuild due to filters, don't include them here.
            // Include them only if you want Update to reload when filters change.
            if (a.DoGaussian != b.DoGaussian) return false;
            // Sigma and kernel size are compared even while their filter is off, so editing a
            // disabled filter's value still counts as a change.
            if (a.GaussianSigma != b.GaussianSigma) return false;
            if (a.DoInvert != b.DoInvert) return false;
            if (a.DoNormalize != b.DoNormalize) return false;
            if (a.DoMedian != b.DoMedian) return false;
            if (a.MedianKernelSize != b.MedianKernelSize) return false;
            if (a.DoSharpen != b.DoSharpen) return false;

            if (a.SaveOnLoad != b.SaveOnLoad) return false;

            return true;
        }

        /// <summary>
        /// Steps for the Update button: check the selection, capture the new config, and rebuild
        /// only if 2D steps are pending or the config differs. It then publishes a background
        /// volume with filters held back, rebuilds on a worker thread, and on the UI thread bakes
        /// the pending 2D steps, recomposites the layers and refreshes the view. Every exit path
        /// passes through the final finally, which hides the overlay.
        /// </summary>
        private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            ReadExportSettingsFromUi();

            // SelectedLayerIndex is -1 when nothing is selected, so this one check covers an empty
            // list, no selection and a stale selection.
            if (Layers.Count == 0 || SelectedLayerIndex < 0 || SelectedLayerIndex >= Layers.Count)
            {
                System.Windows.MessageBox.Show("Select a layer first.");
                return;
            }

            var layer = Layers[SelectedLayerIndex];
            var path = layer.SourcePath;

            // New config from current UI
            var newCfg = CaptureLoadConfig(path);

            // Decide: process list (2D) OR rebuild 3D volume
            bool doLoad = false;

            // If there are pending 2D processings, rebuild (otherwise empty/base)
            if (layer.Pending2DProcessings != null && layer.Pending2DProcessings.Count > 0)
            {
                doLoad = true;
            }

            // If config changed, treat as 3D delta (rebuild)
            if (!IsSameLoadConfigForUpdate(layer.Config, newCfg))
            {
                doLoad = true;
            }

            if (!doLoad)
            {
                System.Windows.MessageBox.Show("No pending changes for 3D Update.");
                return;
            }

            // Show 3D rebuild overlay
            try { IsHitTestVisible = false; } catch { }
            // Input is blocked before the overlay appears, so no second click can start a
            // competing rebuild while the background copy is made.
            ShowLoadingOverlay("Updating 3D data…");

            // Each rebuild or import bumps the shared job counter. If job 5 is running and another
            // starts as job 6, job 5's progress callbacks and its final result no longer match and
            // are dropped.
            int localJobId = Interlocked.Increment(ref _importJobId);
            // The token comes from the shared import source, so cancelling that source also stops
            // this rebuild.
            var token = _importCts.Token;

            VolumeBuildResult build = null;
            try
            {
                // The layer's volume was built from its old config, which tells BuildVolumeData
                // whether that volume holds the slices the new config picks.
                var heldCfg = layer.Config;
                // Apply the new config to the layer (so rebuild uses it)
                layer.Config = newCfg;

                // Build background-only upload copy
                bool bgHook = false;
                // A deep copy of the layer's unfiltered data, passed to BuildVolumeData. The
                // rebuild therefore reads its own copy rather than the layer's Original, which is
                // replaced once the rebuild returns.
                vtkImageData bgOnly = null;
                try
                {
                    // Filters stay suppressed from here until the rebuild has returned and is
                    // about to be applied. Applying the config in between therefore leaves the
                    // layer holding its unfiltered data. The list is created when missing so later
                    // snapshots of it need no null handling.
                    layer.SuppressFilters = true;
                    if (layer.Pending2DProcessings == null)
                        layer.Pending2DProcessings = new List<Processing>();

                    // ApplyConfig receives this as its progress hook: a true flag shows the
                    // message at 8% progress, a false one at 55%.
                    void HookBg(bool on, string msg)
                    {
                        if (on) UpdateLoadingOverlay(0.08, "Background", msg);
                        else UpdateLoadingOverlay(0.55, "Background", msg);
                    }

                    layer.ApplyConfig(HookBg);
                    // Set only once ApplyConfig has returned, so the finally below re-enables
                    // input and hides this overlay only after that step succeeded.
                    bgHook = true;

                    // Before processing, publish the BRIGHTEST layer copy only
                    vtkImageData publishedVolume = layer.Original; // SuppressFilters=true → effectively original
                    // Any failure while choosing is swallowed, which leaves the selected layer's
                    // Original as the volume to publish.
                    try
                    {
                        if (Layers.Count > 0)
                        {
                            // The layer list is copied before sorting. Layers without a config
                            // count as intensity 0, and those without an Original are passed over.
                            // With intensities 0.5, 1.2 and 0.8 the second layer wins. Ties keep
                            // list order, because OrderByDescending is stable.
                            var layersSnap = Layers.ToList();
                            var brightest = layersSnap
                                .OrderByDescending(x => x?.Config?.DisplayIntensity ?? 0.0)
                                .FirstOrDefault(x => x?.Original != null);

                            if (brightest?.Original != null)
                                publishedVolume = brightest.Original;
                        }
                    }
                    catch { }

                    // A null here changes nothing, so a layer with no Original leaves the previous
                    // current volume in place.
                    PublishCurrent3DVolume(publishedVolume);

                    // Bg-only copy
                    try
                    {
                        bgOnly = vtkImageData.New();
                        // Falls back to Processed when Original is null. If the copy fails, bgOnly
                        // is null and the rebuild gets no external background.
                        bgOnly.DeepCopy(layer.Original ?? layer.Processed);
                    }
                    catch { bgOnly = null; }
                }
                finally
                {
                    if (bgHook)
                    {
                        try { IsHitTestVisible = true; } catch { }
                        HideLoadingOverlay(null);
                    }
                }

                // The build runs on the thread pool. Its progress lambda uses Dispatcher.Invoke,
                // so each report waits until the UI thread has updated the overlay.
                build = await Task.Run(() =>
                {
                    // A cancellation that came before the worker started yields null, which the
                    // code after the await treats as nothing to apply.
                    if (token.IsCancellationRequested) return (VolumeBuildResult)null;

                    return BuildVolumeData(
                        newCfg,
                        token,
                        (pct, phase, msg) =>
                        {
                            if (localJobId != _importJobId) return;
                            Dispatcher.Invoke(() => UpdateLoadingOverlay(pct, phase, msg));
                        },
                        externalOriginal: bgOnly,
                        ownOriginalChild: true,
                        externalConfig: heldCfg);
                });

                // Checked after the await: a cancelled or superseded job leaves without touching
                // the view, and the outer finally still hides the overlay.
                if (token.IsCancellationRequested || localJobId != _importJobId) return;
                if (build == null) return;

                // The rebuilt result carries over the layer's existing Source.
                build.Source = layer.Source;

                // The await resumes on the UI thread, so this Invoke and the ones below run
                // inline.
                Dispatcher.Invoke(() => UpdateLoadingOverlay(0.65, "Finalize", "Applying filters + colors on UI thread…"));

                // Clear flag: allow filters to apply when layer is processed
                layer.SuppressFilters = false;

                // Pending 2D requires CPU volume: make it idempotent (do NOT re-apply after CopyFromProcessedOnly).
                var snap2d = layer.Pending2DProcessings?.ToList() ?? new List<Processing>();
                // The pending list is copied before it is cleared, so CopyFromProcessedOnly
                // applies exactly the steps that were queued when the rebuild finished.
                bool has2d = snap2d.Count > 0;

                // Copy freshly rebuilt Processed into layer (bg only + 2D)
                layer.CopyFromProcessedOnly(build.Processed, snap2d);
                // Original is replaced after the processed copy, so the layer's base and processed
                // data come from the same rebuild.
                layer.Original = build.Base;

                // If pending 2D existed, consume it now (processed baked). Clear the list.
                if (has2d)
                    layer.Pending2DProcessings = new List<Processing>();

                // Recompute per-layer 3D intensity (opacity/tint) on the freshly rebuilt Processed.
                layer.ApplyConfig(null);

                // Create final composite volume (3D volume unchanged by colors, but refresh mapper anyway)
                vtkImageData composite = BuildCompositeVolumeFromLayers();
                // Null when no visible layer has processed data. The render is then left as it
                // was, and the finally hides the overlay.
                if (composite == null) return;

                // Refresh Bg-dependent derived outputs (median/unsharp/denoise require CPU)
                try { RecomputeBgDerivedAfter3DUpdate(); } catch { }

                UpdateVolumeFromComposite(composite);

                // If current layer is the one updated, refresh Layer-tab bindings
                int idx = SelectedLayerIndex;
                // The selection is read again because it may have changed during the await. The
                // config controls and the crop on all three axes are resynced, and the control
                // snapshot is retaken so later edits are compared against the rebuilt layer.
                if (idx >= 0 && idx < Layers.Count)
                {
                    var cur = Layers[idx];
                    ShowActiveLayerInConfigUI(cur);
                    try { PrepareLayerUi(this, cur, 1, 2, 3); } catch { }
                    _selectedLayerSnapshot = CaptureLayerControlSnapshot();
                }

                Dispatcher.Invoke(() =>
                {
                    RefreshRenderComboLayerList(this);
                    RenderWindow.RenderWindow.Render();
                    UpdateLoadingOverlay(1.0, "Finalize", "Done");
                });
            }
            finally
            {
                HideLoadingOverlay(null);
            }
        }

        /// <summary>
        /// Angles build up without wrapping, so four clicks reach 360. ApplyOrientation reads the
        /// three accumulated values.
        /// </summary>
        private void RotateX90_Click(object sender, RoutedEventArgs e)
        {
            _rotX += 90;
            ApplyOrientation();
        }

        private void RotateY90_Click(object sender, RoutedEventArgs e)
        {
            _rotY += 90;
            ApplyOrientation();
        }

        private void RotateZ90_Click(object sender, RoutedEventArgs e)
        {
            _rotZ += 90;
            ApplyOrientation();
        }

        /// <summary>
        /// A "flip" here is a 180° turn about the same axis, not a mirror, so two flips bring the
        /// view back to where it started.
        /// </summary>
        private void FlipX_Click(object sender, RoutedEventArgs e)
        {
            _rotX += 180;
            ApplyOrientation();
        }

        private void FlipY_Click(object sender, RoutedEventArgs e)
        {
            _rotY += 180;
            ApplyOrientation();
        }

        private void FlipZ_Click(object sender, RoutedEventArgs e)
        {
            _rotZ += 180;
            ApplyOrientation();
        }

        /// <summary>
        /// Writes one line with the image's dimensions, spacing and extent to the console output.
        /// </summary>
        private void Dump(string name, vtkImageData v)
        {
            int[] d = v.GetDimensions();
            double[] s = v.GetSpacing();
            int[] e = v.GetExtent();

            Console.WriteLine($"[{name}] dims={d[0]}x{d[1]}x{d[2]} spacing={s[0]},{s[1]},{s[2]} extent={e[0]},{e[1]},{e[2]},{e[3]},{e[4]},{e[5]}");
        }

        // Assumes your volume is scalar + oriented as: X=0, Y=1, Z=2 (after normalize/reslice).
        private void ExportXY_TiffTagged(vtkImageData vol, string outDir, CancellationToken token)
        {
            // Writes one 16-bit TIFF per z slice, with inch-based resolution tags and a text
            // description giving the slice count, unit and z spacing. The in-plane spacing is
            // taken to be in micrometres, matching unitXY.
            Directory.CreateDirectory(outDir);

            int[] ext = vol.GetExtent();
            int x0 = ext[0], x1 = ext[1];
            int y0 = ext[2], y1 = ext[3];
            int z0 = ext[4], z1 = ext[5];

            // Extents are inclusive, so an x extent of 0..511 gives a width of 512.
            int w = x1 - x0 + 1;
            int h = y1 - y0 + 1;
            int slices = z1 - z0 + 1;

            double[] sp = vol.GetSpacing();

            string unitXY = "um";

            // Resolution tags from in-plane spacing (µm per px)
            // 25400 µm per inch => pixels/inch = 25400 / (µm per px)
            double xRes = 25400.0 / sp[0];   // pixels/inch
            // Example: a spacing of 2.54 µm per pixel gives 25400 / 2.54 = 10000 pixels per inch.
            double yRes = 25400.0 / sp[1];   // pixels/inch

            // The whole volume's range is read once, so every slice uses the same grey mapping and
            // the files stay comparable to one another.
            double[] range = vol.GetScalarRange();

            for (int z = z0; z <= z1; z++)
            {
                token.ThrowIfCancellationRequested();

                var ex = vtkExtractVOI.New();
                ex.SetInput(vol);
                // A VOI one plane thick picks out the single slice z, keeping the full x and y
                // range.
                ex.SetVOI(x0, x1, y0, y1, z, z);
                ex.Update();

                ushort[] pixels = VtkSliceToUShortPixels(ex.GetOutput(), range[0], range[1], out int wOut, out int hOut);

                ex.Dispose();

                // Names count from 0 with six-digit padding (xy_000000.tif, xy_000001.tif, …), so
                // alphabetical order matches slice order even when the extent does not start at 0.
                string outPath = Path.Combine(outDir, $"xy_{(z - z0):D6}.tif");

                // The z spacing is formatted with the invariant culture, so the decimal separator
                // is '.' on any locale.
                string desc =
                    "ImageJ=1.53\n" +
                    $"images={slices}\n" +
                    $"slices={slices}\n" +
                    "channels=1\n" +
                    $"unit={unitXY}\n" +
                    $"spacing={sp[2].ToString(System.Globalization.CultureInfo.InvariantCulture)}\n";

                WriteTiffGray16_Tagged(outPath, pixels, wOut, hOut, xRes, yRes, desc);
            }
        }

        /// <summary>
        /// Writes a single-page, single-channel 16-bit TIFF through LibTiff. pixels must hold
        /// width*height values, row after row from the top. A file that cannot be opened, or a
        /// scanline that fails, throws.
        /// </summary>
        private void WriteTiffGray16_Tagged(string path, ushort[] pixels, int width, int height, double xResolutionPPI, double yResolutionPPI, string imageDescription)
        {
            using (var tiff = Tiff.Open(path, "w"))
            {
                if (tiff == null) throw new Exception("Could not open TIFF for writing: " + path);

                tiff.SetField(TiffTag.IMAGEWIDTH, width);
                tiff.SetField(TiffTag.IMAGELENGTH, height);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);

                tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);

                tiff.SetField(TiffTag.ORIENTATION, BitMiracle.LibTiff.Classic.Orientation.TOPLEFT);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

                // LZW helps a lot on sparse slices
                tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);

                // Strips are friendlier for streaming than full-frame tiles
                int rowsPerStrip = Math.Min(64, height);
                // Example: a height of 40 gives one strip of 40 rows, while a height of 1000 gives
                // 64-row strips, 16 in total, the last holding 40 rows.
                tiff.SetField(TiffTag.ROWSPERSTRIP, rowsPerStrip);

                // Resolution tags (inch-based) — these are what Explorer reads consistently
                tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
                tiff.SetField(TiffTag.XRESOLUTION, xResolutionPPI);
                tiff.SetField(TiffTag.YRESOLUTION, yResolutionPPI);

                // ImageJ/Fiji hints
                tiff.SetField(TiffTag.IMAGEDESCRIPTION, imageDescription);
                tiff.SetField(TiffTag.SOFTWARE, "Fabrikam Volume Studio");

                // IMPORTANT: NO TileWidth/TileLength — you want strips here

                // Write each scanline
                byte[] lineBytes = new byte[width * 2];
                for (int y = 0; y < height; y++)
                {
                    Buffer.BlockCopy(pixels, y * width * sizeof(ushort), lineBytes, 0, lineBytes.Length);

                    bool ok = tiff.WriteScanline(lineBytes, y);
                    if (!ok) throw new Exception("Failed to write TIFF scanline: " + y);
                }

                // Writes the finished directory before the using block closes the file.
                tiff.WriteDirectory();
            }
        }

        // Converts a VTK 2D image into a tightly packed ushort[] of size w*h, y-major, with min..max
        // (the whole stack's range, so every slice is scaled alike) mapped onto 0..65535.
        private ushort[] VtkSliceToUShortPixels(vtkImageData slice2d, double min, double max, out int width, out int height)
        {
            // Extents are inclusive, so ext[1]-ext[0]+1 is the pixel count along x.
            int[] ext = slice2d.GetExtent();
            width = (ext[1] - ext[0] + 1);
            height = (ext[3] - ext[2] + 1);

            // A constant slice range is widened by 1 so the scale below stays finite. Values equal
            // to min then map to 0.
            if (max <= min) max = min + 1.0;

            // Normalize to 16-bit
            vtkImageShiftScale ss = vtkImageShiftScale.New();
            ss.SetInput(slice2d);
            ss.SetShift(-min);
            // Example: with min 100 and max 1100 the scale is 65.535, so 600 maps to about 32767.
            // ClampOverflow holds any value outside min..max at 0 or 65535 instead of wrapping it.
            ss.SetScale(65535.0 / (max - min));
            ss.SetOutputScalarTypeToUnsignedShort();
            ss.ClampOverflowOn();
            ss.Update();

            //  copy path
            vtkImageExport exp = vtkImageExport.New();
            exp.SetInputConnection(ss.GetOutputPort());
            exp.Update();

            int wh = width * height;
            ushort[] tmpUShort = new ushort[wh];

            // The array is pinned so the garbage collector cannot move it while VTK writes through
            // its address. The finally frees the pin even if Export throws.
            var handle = GCHandle.Alloc(tmpUShort, GCHandleType.Pinned);
            try
            {
                // GetDataMemorySize is in bytes. The export runs only when VTK's buffer fits into
                // the array; otherwise the returned pixels stay all zero.
                if (exp.GetDataMemorySize() <= wh * sizeof(ushort))
                    exp.Export(handle.AddrOfPinnedObject()); // fills pointer
            }
            finally
            {
                handle.Free();
            }

            ss.Dispose();
            exp.Dispose();

            return tmpUShort;
        }

        /// <summary>
        /// Exports the current volume as a stack of XY TIFFs into an "XY" subfolder of the chosen
        /// folder. _isExporting makes a second click during an export do nothing. The heavy work
        /// runs on a worker thread, and cancellation and errors each get their own overlay message.
        /// </summary>
        private async void BtnExportImageSeries_Click(object sender, RoutedEventArgs e)
        {
            if (_isExporting) return;

            if (_volumeMapper?.GetInput() == null || _volume == null)
            {
                System.Windows.MessageBox.Show("Load a volume first.");
                return;
            }

            var dlg = new FolderBrowserDialog
            {
                Description = "Select output folder for XY / XZ / YZ TIFF stacks"
            };

            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            _exportCts = new CancellationTokenSource();
            _exportCancelRequested = false;
            _isExporting = true;

            ShowLoadingOverlay("Baking oriented volume…");

            vtkImageData baked = null;

            try
            {
                // Export directly from the existing physical composite.
                vtkImageData exportCopy = null;
                // The copy is taken on the UI thread, so the worker reads a snapshot that a later
                // rebuild replacing _currentVolumeImage cannot change under it.
                await Dispatcher.InvokeAsync(() =>
                {
                    exportCopy = vtkImageData.New();
                    exportCopy.DeepCopy(_currentVolumeImage);
                });

                // XY (classic stack) using cm pixel size
                await Task.Run(() =>
                {
                    ExportXYStack_AsTiff_WithCmResolution(
                        exportCopy,
                        Path.Combine(dlg.SelectedPath, "XY"),
                        _exportCts.Token);
                });

                exportCopy?.Dispose();
                HideLoadingOverlay("Export complete.");
            }
            catch (OperationCanceledException)
            {
                // Slices written before the cancel stay in the folder.
                HideLoadingOverlay("Export cancelled.");
            }
            catch (Exception ex)
            {
                HideLoadingOverlay("Export error.");
                System.Windows.MessageBox.Show(ex.Message, "Export error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                baked?.Dispose();
                // Clearing the token source and the flag lets the next export start.
                _exportCts?.Dispose();
                _exportCts = null;
                _isExporting = false;
            }
        }

        /// <summary>
        /// Slices are scaled over the whole volume's range, written with VTK's TIFF writer, and
        /// then reopened to set centimetre resolution tags. Before each slice, three cancel sources
        /// are checked: the token, the _exportCancelRequested flag, and the cancelled state of an
        /// open export progress window. Any of them ends the loop with OperationCanceledException.
        /// </summary>
        private void ExportXYStack_AsTiff_WithCmResolution(vtkImageData vol, string root, CancellationToken token)
        {
            Directory.CreateDirectory(root);

            int[] ext = vol.GetExtent();
            int x0 = ext[0], x1 = ext[1];
            int y0 = ext[2], y1 = ext[3];
            int z0 = ext[4], z1 = ext[5];

            double[] r = vol.GetScalarRange();
            double vmin = r[0];
            double vmax = r[1];
            // A constant volume has its range widened by 1, so the 65535/(vmax-vmin) scale in the
            // writer stays finite.
            if (vmax <= vmin) vmax = vmin + 1.0;

            double[] sp = vol.GetSpacing();
            double dx = sp[0]; // per pixel
            double dy = sp[1]; // per pixel


            // TIFF resolution is pixels/cm => px/µm * 10000
            double xPixelsPerCm = 10000.0 / dx;
            // Example: a spacing of 5 µm gives 10000 / 5 = 2000 pixels per centimetre.
            double yPixelsPerCm = 10000.0 / dy;

            for (int z = z0; z <= z1; z++)
            {
                token.ThrowIfCancellationRequested();
                if (_exportCancelRequested || (_exportWindow is ExportProgressWindow pw && pw.IsCancelled)) throw new OperationCanceledException(token);

                var ex = vtkExtractVOI.New();
                ex.SetInput(vol);
                ex.SetVOI(x0, x1, y0, y1, z, z);
                ex.Update();

                string outPath = Path.Combine(root, $"xy_{(z - z0):D6}.tif");

                // Normalize to 16-bit (CPU) + write TIFF
                WriteTiff2D_UShortScaled(ex.GetOutput(), outPath, vmin, vmax);

                ex.Dispose();

                // Patch TIFF resolution tags (cm-based)
                PatchTiffResolutionCm(outPath, xPixelsPerCm, yPixelsPerCm);
            }
        }

        /// <summary>
        /// Reopens an existing TIFF for update and sets the resolution unit and values in
        /// centimetres. A file LibTiff cannot open is skipped without error.
        /// </summary>
        private void PatchTiffResolutionCm(string filePath, double xPixelsPerCm, double yPixelsPerCm)
        {
            using (var tiff = Tiff.Open(filePath, "r+"))
            {
                if (tiff == null) return;

                tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.CENTIMETER);
                tiff.SetField(TiffTag.XRESOLUTION, xPixelsPerCm);
                tiff.SetField(TiffTag.YRESOLUTION, yPixelsPerCm);

                // Update IFD in-place
                tiff.CheckpointDirectory();
            }
        }

        /// <summary>
        /// Resamples a volume onto a grid with the same spacing on every axis, using linear
        /// interpolation. Each output size is the input size times old spacing over target.
        /// Example: 100x100x50 voxels at spacing 1,1,4 with a target of 2 gives 50x50x100. The
        /// caller owns the returned deep copy.
        /// </summary>
        private vtkImageData ResampleToIsotropic(vtkImageData vol, double target)
        {
            double[] sp = vol.GetSpacing();
            int[] ext = vol.GetExtent();

            int w = ext[1] - ext[0] + 1;
            int h = ext[3] - ext[2] + 1;
            int l = ext[5] - ext[4] + 1;

            // Math.Round rounds halves to even, so 2.5 becomes 2. A target much larger than the
            // spacing can round a size to 0, which leaves an empty extent.
            int outL = (int)Math.Round(l * (sp[2] / target));
            int outW = (int)Math.Round(w * (sp[0] / target));
            int outH = (int)Math.Round(h * (sp[1] / target));

            var reslice = vtkImageReslice.New();
            reslice.SetInput(vol);
            reslice.SetInterpolationModeToLinear();
            reslice.SetOutputDimensionality(3);
            reslice.SetOutputSpacing(target, target, target);
            reslice.SetOutputExtent(0, outW - 1, 0, outH - 1, 0, outL - 1);
            reslice.Update();

            // Copy output (donot control the reslice buffer)
            vtkImageData outVol = vtkImageData.New();
            outVol.DeepCopy(reslice.GetOutput());
            reslice.Dispose();
            return outVol;
        }

        /// <summary>
        /// Maps vmin..vmax onto 0..65535, clamps values outside that range, and writes one 2D TIFF.
        /// The caller must pass vmax greater than vmin, as the stack exporter ensures.
        /// </summary>
        private void WriteTiff2D_UShortScaled(
            vtkImageData img,
            string filePath,
            double vmin,
            double vmax)
        {
            // Scale to 16-bit so you don’t lose precision
            var scale = vtkImageShiftScale.New();
            scale.SetInput(img);
            scale.SetShift(-vmin);
            scale.SetScale(65535.0 / (vmax - vmin));
            scale.SetOutputScalarTypeToUnsignedShort();
            scale.ClampOverflowOn();
            scale.Update();

            // Write TIFF
            var w = vtkTIFFWriter.New();
            w.SetFileName(filePath);
            // Dimensionality 2 makes the writer produce a single 2D image rather than a stack.
            w.SetFileDimensionality(2);
            w.SetInputConnection(scale.GetOutputPort());

            // Prefer LZW if available:
            try { w.SetCompressionToLZW(); } catch { /* older builds may not expose this */ }

            w.Write();

            w.Dispose();
            scale.Dispose();
        }


        private void btnQuickCreateSTL_Click(object sender, RoutedEventArgs e)
        {
            OpenStlWizardAndBuild();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Returns the chosen folder, or null when the dialog is closed without OK. The new-folder
        /// button lets the user create the target folder in place.
        /// </summary>
        private static string PromptForFramesFolder(string description)
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                dlg.Description = description;
                dlg.ShowNewFolderButton = true;

                var result = dlg.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK)
                    return null;

                return dlg.SelectedPath;
            }
        }


        /// <summary>
        /// Exports PNG animation frames from the metadata stamps. Motion runs over segments between
        /// consecutive stamps, so at least two are needed. The overlay is shown first and hidden on
        /// every early return.
        /// </summary>
        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (_isExporting) return;

            _isExporting = true;
            _exportCancelRequested = false;
            _exportCts = new CancellationTokenSource();

            try
            {
                ShowLoadingOverlay("Starting frame export…");

                ReadExportSettingsFromUi();

                // The stamp list is copied before the long export, so the frames follow the stamps
                // as they were at the start.
                var stamps = _volumeMetadata.Stamps.ToList();
                if (stamps.Count < 2)
                {
                    System.Windows.MessageBox.Show("Need at least 2 stamps to export frames.");
                    HideLoadingOverlay();
                    return;
                }

                string folder = PromptForFramesFolder("Select a folder to save PNG frames");
                if (string.IsNullOrWhiteSpace(folder))
                {
                    HideLoadingOverlay();
                    return;
                }

                await SavePngFramesFromStampsAsync(stamps, folder, _exportCts.Token);

                // Both the flag and the token are checked, because a cancel can be requested
                // without the save throwing.
                if (_exportCancelRequested || (_exportCts?.IsCancellationRequested ?? false))
                    HideLoadingOverlay("Export cancelled.");
                else
                    HideLoadingOverlay("Export finished.");
            }
            catch (OperationCanceledException)
            {
                HideLoadingOverlay("Export cancelled.");
            }
            catch (Exception ex)
            {
                HideLoadingOverlay("Error during export.");
                System.Windows.MessageBox.Show(ex.Message, "Export error",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
            finally
            {
                _isExporting = false;
                _exportCts?.Dispose();
                _exportCts = null;
            }
        }

        private void ExportPng_Click(object sender, RoutedEventArgs e)
        {
            if (_renderer == null)
            {
                System.Windows.MessageBox.Show("RenderWindow/Renderer not set.");
                return;
            }

            // The size comes from the resolution combo, or from the current window size when no
            // valid "WxH" is chosen.
            var size = GetExportSizeFromCombo(cbExportResolutionImage, RenderWindow.RenderWindow);
            int width = size.Item1, height = size.Item2;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG image (*.png)|*.png",
                DefaultExt = ".png",
                FileName = "_3D Image.png"
            };
            if (dlg.ShowDialog() != true) return;

            // IsChecked is nullable, and only a true value asks for transparency.
            bool transparent = chkTransparent.IsChecked == true;

            try
            {
                ExportRenderWindowToPng(
                    RenderWindow.RenderWindow,
                    _renderer,
                    dlg.FileName,
                    width, height,
                    transparentBackground: transparent
                );
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Export failed:\n" + ex.Message);
            }
        }

        // Reads "WxH" from the selected item's Tag; falls back to the current window size.
        private static Tuple<int, int> GetExportSizeFromCombo(System.Windows.Controls.ComboBox combo, vtkRenderWindow rw)
        {
            int[] sz = rw.GetSize();
            int curW = sz[0], curH = sz[1];

            if (combo == null) return Tuple.Create(curW, curH);

            var item = combo.SelectedItem as ComboBoxItem;
            if (item == null) return Tuple.Create(curW, curH);

            string t = item.Tag as string;
            if (string.IsNullOrWhiteSpace(t)) return Tuple.Create(curW, curH);

            var parts = t.Split('x');
            if (parts.Length != 2) return Tuple.Create(curW, curH);

            int w, h;
            // Parsed with the invariant culture. Examples: "1920x1080" gives (1920, 1080), while
            // "0x600" or "1920X1080" (capital X, which does not split) fall back to the window
            // size.
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out w)) w = 0;
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out h)) h = 0;

            if (w <= 0 || h <= 0) return Tuple.Create(curW, curH);
            return Tuple.Create(w, h);
        }

        /// <summary>
        /// Captures the renderer's view as a PNG at the requested size. It turns multisampling off,
        /// enables alpha bitplanes when transparency is wanted, resizes if needed and renders. It
        /// then reads the back buffer into a PNG, restores the window's size and re-renders, and at
        /// the end turns alpha bitplanes off.
        /// </summary>
        public static void ExportRenderWindowToPng(
            vtkRenderWindow renderWindow,
            vtkRenderer renderer,
            string filePath,
            int targetWidth,
            int targetHeight,
            bool transparentBackground)
        {
            int[] curSz = renderWindow.GetSize();
            int curW = curSz[0], curH = curSz[1];

            // The window is resized only when both target values are positive and at least one
            // differs from the current size.
            bool resize = (targetWidth > 0 && targetHeight > 0 && (targetWidth != curW || targetHeight != curH));

            renderWindow.SetMultiSamples(0);
            renderWindow.SetAlphaBitPlanes(transparentBackground ? 1 : 0);

            bool setPremult = false;
            try { setPremult = true; } catch { }

            // Resize for export (off-screen snapshot size)
            if (resize)
                renderWindow.SetSize(targetWidth, targetHeight);

            renderWindow.Render();

            using (var w2i = vtkWindowToImageFilter.New())
            {
                w2i.SetInput(renderWindow);
                // Reads the back buffer, where the Render call above has just drawn the frame at
                // the export size.
                w2i.ReadFrontBufferOff();

                // RGBA keeps the alpha channel, so pixels rendered without content stay
                // transparent in the PNG; RGB writes an opaque image.
                if (transparentBackground)
                    w2i.SetInputBufferTypeToRGBA();
                else
                    w2i.SetInputBufferTypeToRGB();

                w2i.Update();

                using (var writer = vtkPNGWriter.New())
                {
                    writer.SetFileName(filePath);
                    writer.SetInputConnection(w2i.GetOutputPort());
                    writer.Write();
                }
            }

            // Restore original size
            if (resize)
            {
                renderWindow.SetSize(curW, curH);
                renderWindow.Render();
            }

            // Restore state (best-effort)
            if (setPremult)
            {
                try { } catch { }
            }

            renderWindow.SetAlphaBitPlanes(0);
        }


        /// <summary>
        /// Loads one image file as a new layer, built with the current load settings on a worker
        /// thread. The processed volume becomes the layer, and its source path, config and
        /// unfiltered base are then attached to the last entry, which is the layer AddLayer has
        /// just added.
        /// </summary>
        private async void BtnAddLayer_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Add layer stack",
                Filter = "Image Files (tif,jpg,png) |*.tif;*.tiff;*.png;*.jpg;*.jpeg;",
                Multiselect = false
            };
            if (dlg.ShowDialog() != true) return;

            string path = dlg.FileName;

            ShowLoadingOverlay("Loading layer…");
            try
            {
                var config = CaptureLoadConfig(path);
                var result = await Task.Run(() => BuildVolumeData(
                    config,
                    CancellationToken.None,
                    UpdateLoadingOverlay
                ));

                // A null result adds nothing, and the finally still hides the overlay.
                if (result == null) return;

                AddLayer(result.Processed, GuessDatasetName(path));

                if (Layers.Count > 0)
                {
                    AttachSourceMetadata(Layers[Layers.Count - 1], path, config);
                    Layers[Layers.Count - 1].Original = result.Base;
                }
            }
            finally
            {
                HideLoadingOverlay(null);
            }
        }

        /// <summary>
        /// Opens a settings window for the double-clicked layer. The index is captured once, and
        /// the callback given to the window re-applies the tint only while that index is still the
        /// selected one, then refreshes clipping, the render and the layer list.
        /// </summary>
        private void lstLayers_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var layer = lstLayers.SelectedItem as VolumeLayer;
            if (layer == null) return;

            int idx = Layers.IndexOf(layer);
            // An index of 0 or below returns here, so the first layer, and any layer not found in
            // Layers (-1), opens no window.
            if (idx <= 0) return;

            var win = new LayerSettingsWindow(layer, () =>
            {
                if (idx == SelectedLayerIndex)
                    ApplyVolumeTintForSelectedLayer();

                if (_volume != null && _renderer != null)
                    _renderer.ResetCameraClippingRange();

                RenderWindow.RenderWindow.Render();
                RefreshRenderComboLayerList(this);
            });
            win.Owner = this;
            win.Show();
        }

        /// <summary>The index in Layers of the layer selected in lstLayers, or -1.</summary>
        private int SelectedLayerIndex => lstLayers?.SelectedItem is VolumeLayer l ? Layers.IndexOf(l) : -1;

        /// <summary>
        /// Gives the selected layer's volume the opacity curve, colour map (its tint) and blend
        /// mode its settings now hold.
        /// </summary>
        private void ApplyVolumeTintForSelectedLayer()
        {
            int idx = SelectedLayerIndex;
            if (idx >= 0 && idx < Layers.Count)
                ApplyLayerAppearance(Layers[idx]);
        }

        /// <summary>
        /// Publishes a volume as the window's current 3D volume, the one the exports, the slice
        /// projections and the sample info read, until UpdateVolumeFromComposite replaces it. A
        /// null volume changes nothing.
        /// </summary>
        private void PublishCurrent3DVolume(vtkImageData volume)
        {
            if (volume == null) return;
            _currentVolumeImage = volume;
            UpdateVolumeMetadata(volume);
        }

        /// <summary>
        /// The physical composite of the visible layers: their processed volumes on the grid of
        /// the first, combined voxel by voxel by the maximum. Colours take no part. Null when no
        /// visible layer holds data.
        /// </summary>
        private vtkImageData BuildCompositeVolumeFromLayers()
        {
            // Hidden layers and layers without processed data are left out. The first remaining
            // layer is the reference grid, and the running composite starts as that layer's own
            // object, so with one visible layer it is returned unchanged.
            var volumes = Layers.Where(l => l != null && l.IsVisible && l.Processed != null).Select(l => l.Processed).ToList();
            if (volumes.Count == 0) return null;

            vtkImageData composite = volumes[0];
            double[] sp = composite.GetSpacing();
            int[] ext = composite.GetExtent();
            foreach (var v in volumes.Skip(1))
            {
                // Each further layer is resampled onto the first one's grid, so the voxels meet.
                var reslice = vtkImageReslice.New();
                reslice.SetInput(v);
                reslice.SetInterpolationModeToLinear();
                reslice.SetOutputSpacing(sp[0], sp[1], sp[2]);
                reslice.SetOutputExtent(ext[0], ext[1], ext[2], ext[3], ext[4], ext[5]);
                reslice.Update();

                // Example: voxels of 30 and 80 at the same spot give 80, so the brightest layer
                // shows wherever layers overlap.
                var max = vtkImageMathematics.New();
                max.SetOperationToMax();
                max.SetInput1(composite);
                max.SetInput2(reslice.GetOutput());
                max.Update();
                composite = max.GetOutput();
            }
            return composite;
        }

        /// <summary>
        /// After a 3D update the base layer's unfiltered stack is the window's background volume
        /// again, and the 2D slice preview, which runs the median, sharpen and denoise filters on
        /// the CPU, is rendered again with the current settings.
        /// </summary>
        private void RecomputeBgDerivedAfter3DUpdate()
        {
            if (Layers.Count > 0 && Layers[0].Original != null)
                _currentBaseVolumeImage = Layers[0].Original;
            _slicePreview?.RefreshSliceListAndReload();
        }

        /// <summary>
        /// Makes the layers' composite the window's current volume, which the exports, the slice
        /// projections and the sample info read, and refreshes the main mapper.
        /// </summary>
        private void UpdateVolumeFromComposite(vtkImageData composite)
        {
            if (composite == null) return;
            _currentVolumeImage = composite;
            // The three orthogonal reslices that exist are pointed at the new composite, so the
            // slice views show it too.
            _resliceXY?.SetInput(composite);
            _resliceXZ?.SetInput(composite);
            _resliceYZ?.SetInput(composite);
            UpdateVolumeMetadata(composite);
            // Marking the mapper modified makes it re-read its input on the next render.
            _volumeMapper?.Modified();
            _renderer?.ResetCameraClippingRange();
        }

        /// <summary>
        /// Shows a layer's load settings (slice range, scale, skip, voxel sizes, filters) in the
        /// load-setting controls. A layer without settings leaves them as they are.
        /// </summary>
        private void ShowActiveLayerInConfigUI(VolumeLayer layer)
        {
            var cfg = layer?.Config;
            if (cfg == null) return;
            updnSliceMin.Value = cfg.MinSlice;
            updnSliceMax.Value = cfg.MaxSlice;
            updn2DScale.Value = cfg.ResizePercent;
            updnSkipImages.Value = cfg.SkipInterval;
            updn2DXYVoxel.Value = cfg.VoxelX;
            updn2DZVoxel.Value = cfg.VoxelZ;
            chkGaussian.IsChecked = cfg.DoGaussian;
            updnGaussianSigma.Value = cfg.GaussianSigma;
            chkInvert.IsChecked = cfg.DoInvert;
            chkNormalize.IsChecked = cfg.DoNormalize;
            chkMedian.IsChecked = cfg.DoMedian;
            updnMedianKernel.Value = cfg.MedianKernelSize;
            chkSharpen.IsChecked = cfg.DoSharpen;
            chxExportImageswhenLoading.IsChecked = cfg.SaveOnLoad;
        }

        /// <summary>
        /// Gives a rebuilt layer the window's current look: its own appearance, the view's
        /// sampling quality and lighting, and the crop of the sliders of the axes named (1 = X,
        /// 2 = Y, 3 = Z; an axis not named stays whole), as percents of the layer's own bounds.
        /// </summary>
        private static void PrepareLayerUi(MainWindow w, VolumeLayer layer, params int[] cropAxes)
        {
            if (layer?.Mapper == null) return;
            w.ApplyLayerAppearance(layer);
            w.ApplyVolumeSamplingQuality(w._currentQualityPreset);
            w.ApplyLightingFromUI();

            vtkImageData img = layer.Mapper.GetInput();
            if (img == null) return;
            double[] b = img.GetBounds();
            double[] planes = (double[])b.Clone();
            var sliders = new[] { w.rsCropX, w.rsCropY, w.rsCropZ };
            foreach (int axis in cropAxes)
            {
                var rs = sliders[axis - 1];
                if (rs == null) continue;
                // Example: axis 2 gives i = 2. With y bounds of 0..200 and a slider at 25..75, the
                // planes become 50..150. Min and Max keep the planes ordered even if the slider
                // ends are reversed. Axes must be 1 to 3 to index the slider array.
                int i = 2 * (axis - 1);
                double span = b[i + 1] - b[i];
                planes[i] = b[i] + Math.Min(rs.RangeStart, rs.RangeEnd) / 100.0 * span;
                planes[i + 1] = b[i] + Math.Max(rs.RangeStart, rs.RangeEnd) / 100.0 * span;
            }
            // Cropping is switched on even when no axis was named, in which case the planes equal
            // the full bounds.
            layer.Mapper.CroppingOn();
            layer.Mapper.SetCroppingRegionPlanes(planes[0], planes[1], planes[2], planes[3], planes[4], planes[5]);
            layer.Mapper.Modified();
        }

        /// <summary>
        /// The load settings the controls show for the selected layer, kept so later edits can be
        /// told from them; null when no selected layer is linked to a source.
        /// </summary>
        private LoadConfig CaptureLayerControlSnapshot()
        {
            int idx = SelectedLayerIndex;
            string path = idx >= 0 && idx < Layers.Count ? Layers[idx].SourcePath : null;
            return string.IsNullOrWhiteSpace(path) ? null : CaptureLoadConfig(path);
        }

        /// <summary>
        /// Redraws the list of the layers the render combines, so a change that raises no
        /// notification (a layer's name) shows too.
        /// </summary>
        private static void RefreshRenderComboLayerList(MainWindow w)
        {
            w.lstLayers?.Items.Refresh();
        }

        private void chkIgnoreQuality_Click(object sender, RoutedEventArgs e)
        {
            // The choice is saved to the user settings at once.
            Settings.Default.IgnoreQuality = chkIgnoreQuality.IsChecked.Value;

            Settings.Default.Save();
        }

        private void btnSTLWizard_Click(object sender, RoutedEventArgs e)
        {
            OpenStlWizardAndApply();
        }

        // User clicked the checkbox: its state locks or releases the plane
        private void chkLockMeasurePlane_Click(object sender, RoutedEventArgs e)
        {
            // Turning the lock on during an active measurement pins it right away to the current
            // plane at its current depth. Turning it off drops any pin. Turning it on with no
            // measurement in progress only sets the flag.
            _lockCurrentMeasurementToPlane = chkLockMeasurePlane.IsChecked == true;

            if (_lockCurrentMeasurementToPlane && _isCreating && _activeMeasurement != null
            && CurrentPlane != MeasurementPlane.None)
            {
                // lock immediately to the current slice for this measurement
                _currentPlaneLock = new PlaneLock
                {
                    Plane = CurrentPlane,
                    Coord = GetCurrentDepthForPlane(CurrentPlane)
                };
            }

            else if (!_lockCurrentMeasurementToPlane)
            {
                _currentPlaneLock = null;
            }
        }

        // Apply the rotation for the animation
        private void ApplyRotationForSegment(Stamp a, Stamp b, double t, vtkCamera cam)
        {
            // Rotates the camera for one point along the segment that starts at stamp a. An axis
            // of None, or an angle under 0.001°, leaves the camera alone. Negative axes flip the
            // sign. Example: 90° on NegY at t = 0.5 calls Azimuth(-45). Elevation, Azimuth and
            // Roll turn the camera from its current pose.
            if (a.RotationAxis == StampRotationAxis.None ||
                Math.Abs(a.RotationDegrees) < 0.001)
                return;

            // Compute effective cumulative angle between this stamp and the next
            double sign =
                (a.RotationAxis == StampRotationAxis.NegX ||
                 a.RotationAxis == StampRotationAxis.NegY ||
                 a.RotationAxis == StampRotationAxis.NegZ)

                ? -1.0 : 1.0;

            // Cumulative rotation from this stamp to the next
            double theta = a.RotationDegrees * sign;

            // Incremental step along this segment
            double deltaTheta = theta * t;

            // Apply incremental rotation about the chosen axis
            switch (a.RotationAxis)
            {
                case StampRotationAxis.X:
                case StampRotationAxis.NegX:
                    cam.Elevation(deltaTheta);
                    break;

                case StampRotationAxis.Y:
                case StampRotationAxis.NegY:
                    cam.Azimuth(deltaTheta);
                    break;

                case StampRotationAxis.Z:
                case StampRotationAxis.NegZ:
                    cam.Roll(deltaTheta);
                    break;
            }
        }

        /// <summary>
        /// Turns cropping on in the main volume mapper and sets the six planes in world
        /// coordinates, lower bound before upper on each axis. _volumeMapper must be set before
        /// this is called.
        /// </summary>
        private void ApplyCrop(double x1, double x2, double y1, double y2, double z1, double z2)
        {
            _volumeMapper.CroppingOn();
            _volumeMapper.SetCroppingRegionPlanes(x1, x2, y1, y2, z1, z2);
        }
    }
}
