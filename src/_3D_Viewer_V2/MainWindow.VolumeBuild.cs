/*
 * Turns a folder of 2D image slices into a VTK volume, renders it, and handles the related
 * lighting, quality and export controls. BuildVolumeDataLegacy decodes and stacks the slices and
 * runs optional filters, returning a VolumeBuildResult. ApplyProcessedVolume takes that result and
 * wires a mapper, property and transfer functions into the renderer. It stores them in fields
 * (_volume, _volumeMapper, _volumeProperty, _opacity, _color, _gradOpacity) that the render-mode,
 * noise-reduction, lighting-reset and quality handlers later change in place.
 * CommitOrientationAndReload resamples the rotated volume through CopyCurrentVolumeAsNewData and
 * sends it back through ApplyProcessedVolume.
 */
using BitMiracle.LibTiff.Classic;
using Kitware.VTK;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Syncfusion.Windows.Shared;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Chooses which props are in the scene for the current _renderMode. Projection mode
        /// replaces everything with the XYZ assembly. Surface mode swaps the volume out for the
        /// surface actor, and the other modes do the reverse and set the blend mode; any member
        /// still null is skipped.
        /// </summary>
        private void ApplyRenderMode()
        {
            // Nothing can be shown before a renderer exists, so the call is a no-op until then.
            if (_renderer == null) return;

            // =======================================================
            // 1) XYZ PROJECTIONS MODE (three planes visible)
            // =======================================================
            if (_renderMode == RenderMode.ProjectionXYZ)
            {
                // Build once
                EnsureXYZProjectionActors();

                // Update mappers to current crop box every time we enter
                UpdateXYZProjectionFromCrop();

                // Show only the assembly
                _renderer.RemoveAllViewProps();
                if (_xyzAssembly != null)
                    _renderer.AddViewProp(_xyzAssembly);

                // After RemoveAllViewProps the assembly is the only prop, so resetting the camera
                // frames just the projection planes.
                _renderer.ResetCamera();
                RenderWindow.RenderWindow.Render();
                // Returning here keeps the normal-mode steps below from adding the volume or
                // surface back into the projection view.
                return;
            }

            // =======================================================
            // 2) NORMAL MODES (Surface / Volume / MIP)
            // =======================================================
            // The projection planes leave the scene with projection mode.
            if (_xyzAssembly != null) _renderer.RemoveViewProp(_xyzAssembly);

            // Only SurfaceIso counts as surface; both Volume and MIP take the volume branch below.
            bool isSurface = _renderMode == RenderMode.SurfaceIso;

            // Disable ISO panel ONLY when not in Surface mode
            if (panelIso != null)
            {
                // The ISO panel is dimmed to 0.55 opacity as well as disabled so its state is
                // visible outside surface mode.
                panelIso.IsEnabled = isSurface;
                panelIso.Opacity = isSurface ? 1.0 : 0.55;
            }

            if (isSurface)
            {
                // Volume and surface actor are swapped rather than hidden, so only one
                // representation is ever rendered in surface mode.
                if (_volume != null) _renderer.RemoveVolume(_volume);
                if (_surfaceActor != null) _renderer.AddActor(_surfaceActor);
            }
            else
            {
                if (_surfaceActor != null) _renderer.RemoveActor(_surfaceActor);
                if (_volume != null) _renderer.AddVolume(_volume);

                if (_volumeMapper != null)
                {
                    // VolumeMIP shows the brightest sample along each ray; any other non-surface
                    // mode uses composite blending through the transfer functions.
                    if (_renderMode == RenderMode.VolumeMIP)
                        _volumeMapper.SetBlendModeToMaximumIntensity();
                    else
                        _volumeMapper.SetBlendModeToComposite();
                }
            }

            // Only the near and far planes are recomputed for the props now shown; the user's
            // camera position is kept, unlike projection mode which resets the whole camera.
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }

        /// <summary>
        /// Outside surface mode the event does nothing.
        /// </summary>
        private void IsoNormals_Changed(object sender, RoutedEventArgs e)
        {
            if (_renderMode == RenderMode.SurfaceIso)
                ApplyIsoNormalsFromUI();
        }


        private void ApplyIsoNormalsFromUI()
        {
            if (_surfaceNormals == null) return;

            // Modified() flags the normals filter so the next Render re-executes it and everything
            // downstream instead of reusing its cached output.
            _surfaceNormals.Modified();

            RenderWindow?.RenderWindow?.Render();
        }


        /// <summary>
        /// Builds the volume from every image in the folder of cfg.Path, stepping through the
        /// configured slice range. It returns null when cancelled. Base is the raw stack; Processed
        /// is the result of the optional filters, applied in the fixed order median, Gaussian,
        /// sharpen, invert, normalize.
        /// </summary>
        private VolumeBuildResult BuildVolumeDataLegacy(
                LoadConfig cfg,
                CancellationToken token,
                Action<double, string, string> reportProgress)
        {
            // Only files directly in the folder are used; subfolders are not searched.
            var extensions = new[] { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" };
            string folder = Directory.GetParent(cfg.Path).FullName;

            // Distinct drops a file matched by more than one pattern so it cannot appear twice.
            // Natural ordering puts slice_2 before slice_10.
            var files = extensions
                .SelectMany(ext => Directory.GetFiles(folder, ext, SearchOption.TopDirectoryOnly))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(f => f, new NaturalStringComparer())
                .ToArray();

            int total = files.Length;
            // An empty folder stops the build with an exception rather than a null result.
            if (total == 0)
                throw new Exception("No image files found in directory.");

            // Config slice numbers are 1-based and become 0-based indices into files, e.g.
            // MinSlice 1..MaxSlice 100 gives indices 0..99.
            int minSlice = cfg.MinSlice - 1;
            int maxSlice = cfg.MaxSlice - 1;
            // ResizePercent 50 gives 0.5; zero or negative values are raised to 1% so the decoded
            // size and the spacing division stay valid.
            double scale = Math.Max(0.01, cfg.ResizePercent / 100.0);
            int skip = cfg.SkipInterval;

            vtkImageAppend appendZ = vtkImageAppend.New();
            // Axis 2 is Z, so each 2D image becomes one layer of the stack.
            appendZ.SetAppendAxis(2);

            int loaded = 0;
            // Example: range 0..99 with skip 3 gives k_total 100 and k_est ceil(33.33) = 34,
            // matching the loop's visits at 0, 3, …, 99.
            int k_total = (maxSlice - minSlice + 1);
            int k_est = (int)Math.Ceiling(k_total / (double)skip);
            // W and H stay -1 until the first slice decodes; that slice then fixes the size every
            // later slice must match.
            int W = -1, H = -1;

            // Live progress (console)
            var swLoad = Stopwatch.StartNew();
            Console.WriteLine($"[INFO] Loading {k_total} slices with scale {scale:P0}, skip {skip}…");

            for (int i = minSlice; i <= maxSlice; i += skip)
            {
                // Cancellation is checked once per slice, and the partial stack is discarded by
                // returning null.
                if (token.IsCancellationRequested)
                {
                    reportProgress?.Invoke(0, "Cancelled", "Cancelled by user.");
                    return null;
                }

                string file = files[i];

                byte[] rgba;
                int sw, sh;
                try
                {
                    // The buffer holds one 8-bit gray value per pixel, which the importer below
                    // reads as a single component. A slice that fails to decode is logged and
                    // skipped, so the final Z count can be below k_est.
                    rgba = DecodeAndScaleToGray8(file, scale, out sw, out sh);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"\n⚠️ Decode failed {Path.GetFileName(file)}: {ex.Message}");
                    continue;
                }

                // Appending along Z needs every layer to share width and height, so a slice of a
                // different size is left out instead of aborting the load.
                if (W < 0) { W = sw; H = sh; }
                else if (sw != W || sh != H)
                {
                    Console.WriteLine($"\n⚠️ Skipping {Path.GetFileName(file)}: size {sw}×{sh} != {W}×{H}");
                    continue;
                }

                var imp = vtkImageImport.New();
                // Pinning keeps the garbage collector from moving the array while VTK copies from
                // its address. The handle is freed right after the copy because the importer then
                // owns its own bytes.
                GCHandle pinned = GCHandle.Alloc(rgba, GCHandleType.Pinned);
                try { imp.CopyImportVoidPointer(pinned.AddrOfPinnedObject(), rgba.Length); }
                finally { pinned.Free(); }

                imp.SetDataScalarTypeToUnsignedChar();
                imp.SetNumberOfScalarComponents(1);
                // Each importer describes one slice at Z index 0; vtkImageAppend gives it its
                // place in the stack.
                imp.SetWholeExtent(0, sw - 1, 0, sh - 1, 0, 0);
                imp.SetDataExtentToWholeExtent();
                imp.Update();

                appendZ.AddInputConnection(imp.GetOutputPort());
                loaded++;

                // Update console progress (throttle to reduce UI overhead)
                if ((loaded % 2 == 0) || (loaded == 1))
                {
                    // k is the ordinal of this index among the stepped positions, e.g. i 9,
                    // minSlice 0, skip 3 gives k 4; it is clamped so the display never exceeds
                    // k_est.
                    int k = ((i - minSlice) / skip) + 1;
                    if (k > k_est) k = k_est;

                    double frac = (double)k / Math.Max(1, k_est);
                    double elapsed = swLoad.Elapsed.TotalSeconds;
                    // ETA is extrapolated linearly: 10 s elapsed at frac 0.25 gives 40 s total and
                    // 30 s left. The 1e-6 floor prevents division by zero.
                    double etaTotal = elapsed / Math.Max(frac, 1e-6);
                    double eta = Math.Max(0, etaTotal - elapsed);

                    Console.WriteLine(
                        $"\r[{frac * 100.0,6:F2}%] Slice {k,4}/{k_est}  " +
                        $"Elapsed: {elapsed,5:F1}s  ETA: {eta,5:F1}s  " +
                        $"{Path.GetFileName(file),-40}"
                    );

                    string progressTitle = $"Loading slice {k}/{k_est}";
                    string progressPct =
                        $"[{frac * 100.0,6:F2}%] Slice {k,4}/{k_est}  " +
                        $"Elapsed: {elapsed,5:F1}s  ETA: {eta,5:F1}s  " +
                        $"{Path.GetFileName(file),-40}";

                    reportProgress?.Invoke(frac, progressTitle, progressPct);
                }
            }

            appendZ.Update();

            // Final line after progress (with newline)
            swLoad.Stop();
            Console.WriteLine($"\n✅ Finished loading {loaded} slices in {swLoad.Elapsed.TotalSeconds:F1} s.");
            // A cancel that arrives after the loop's last check is still honoured here, before any
            // filtering runs.
            if (token.IsCancellationRequested)
            {
                reportProgress?.Invoke(0, "Cancelled", "Cancelled by user.");
                return null;
            }
            appendZ.Update();

            var imgBase = appendZ.GetOutput();
            // Downscaling makes each pixel cover more distance, so XY spacing is divided by the
            // scale (VoxelX 2 at 0.5 becomes 4). Skipping slices widens the Z gap (VoxelZ 1 with
            // skip 3 becomes 3).
            double adjVX = cfg.VoxelX / scale;
            double adjVY = cfg.VoxelY / scale;
            double adjVZ = cfg.VoxelZ * skip;

            imgBase.SetSpacing(adjVX, adjVY, adjVZ);

            // processed starts as the same object as imgBase; each enabled filter replaces it with
            // its own output, so Base keeps the unfiltered stack.
            var processed = imgBase;

            if (cfg.DoMedian)
            {
                // The kernel is k×k×1, so the median works within each slice and never mixes
                // neighbouring Z layers; sizes below 1 become 1.
                int k = Math.Max(1, cfg.MedianKernelSize);
                var med = vtkImageMedian3D.New();
                med.SetInput(processed);
                med.SetKernelSize(k, k, 1);
                med.Update();
                processed = med.GetOutput();
            }

            if (cfg.DoGaussian)
            {
                var gauss = vtkImageGaussianSmooth.New();
                gauss.SetInput(processed);
                // The same sigma is used on all three axes, measured in voxels rather than
                // physical units.
                gauss.SetStandardDeviations(cfg.GaussianSigma, cfg.GaussianSigma, cfg.GaussianSigma);
                gauss.Update();
                processed = gauss.GetOutput();
            }

            if (cfg.DoSharpen)
            {
                // Sharpening subtracts the Laplacian from the image, which raises contrast at
                // edges and leaves flat regions unchanged.
                var lap = vtkImageLaplacian.New();
                lap.SetInput(processed);
                lap.Update();

                var math = vtkImageMathematics.New();
                math.SetOperationToSubtract();
                math.SetInput1(processed);
                math.SetInput2(lap.GetOutput());
                math.Update();

                processed = math.GetOutput();
            }

            if (cfg.DoInvert)
            {
                // Output is (v − max) × −1 = max − v, stored as unsigned char: with max 200, a
                // voxel of 50 becomes 150 and the brightest voxel becomes 0.
                double[] range = processed.GetScalarRange();
                double add = range[1];
                var shift = vtkImageShiftScale.New();
                shift.SetInput(processed);
                shift.SetShift(-add);
                shift.SetScale(-1);
                shift.SetOutputScalarTypeToUnsignedChar();
                shift.Update();
                processed = shift.GetOutput();
            }

            if (cfg.DoNormalize)
            {
                // Stretches [min, max] to [0, 255]: min 20 and max 120 give scale 2.55, so 70 maps
                // to about 127. A flat image (max == min) is left as is to avoid dividing by zero.
                double[] range = processed.GetScalarRange();
                double min = range[0], max = range[1];
                if (max > min)
                {
                    var shift = vtkImageShiftScale.New();
                    shift.SetInput(processed);
                    shift.SetShift(-min);
                    shift.SetScale(255.0 / (max - min));
                    shift.SetOutputScalarTypeToUnsignedChar();
                    shift.Update();
                    processed = shift.GetOutput();
                }
            }

            // Spacing is set again on the final image so it carries the adjusted values whichever
            // filters ran.
            processed.SetSpacing(adjVX, adjVY, adjVZ);
            var dims = processed.GetDimensions();
            Console.WriteLine($"[DEBUG] Volume: {dims[0]}×{dims[1]}×{dims[2]} vox | spacing: {adjVX:0.###},{adjVY:0.###},{adjVZ:0.###}");

            return new VolumeBuildResult
            {
                Base = imgBase,
                Processed = processed,
                AdjustedVoxelX = adjVX,
                AdjustedVoxelY = adjVY,
                AdjustedVoxelZ = adjVZ
            };
        }

        /// <summary>
        /// Writes the processed volume as XY TIFF slices to &lt;load
        /// folder&gt;/Processed/Spacing_&lt;x&gt;x&lt;y&gt;x&lt;z&gt;, e.g. Spacing_4x4x3, so
        /// exports with different spacings land in separate folders.
        /// </summary>
        private void SaveProcessedXYSeriesToLoadFolder(
                LoadConfig cfg,
                vtkImageData processed,
                double scaleXY,
                int skipInterval,
                CancellationToken token,
                Action<double, string, string> reportProgress)
        {
            double[] spacing = processed.GetSpacing();

            // Base folder = same folder where loaded images exist
            string loadedFolder = Directory.GetParent(cfg.Path).FullName;

            // Root save folder
            string saveRoot = Path.Combine(loadedFolder, "Processed");

            // Spacing subfolder
            string spacingFolderName = $"Spacing_{spacing[0]:0.###}x{spacing[1]:0.###}x{spacing[2]:0.###}";

            string outDir = Path.Combine(saveRoot, spacingFolderName);

            Directory.CreateDirectory(outDir);

            ExportXYStack_AsTiff_WithCmResolution(
                vol: processed,
                outDir: outDir,
                token: token,
                reportProgress: reportProgress
            );
        }


        /// <summary>
        /// Writes one TIFF per Z layer, numbered from 0 whatever the extent's Z start is.
        /// Intensities are scaled with the whole volume's range so all slices share one mapping.
        /// Cancellation throws OperationCanceledException instead of returning.
        /// </summary>
        private void ExportXYStack_AsTiff_WithCmResolution(
                vtkImageData vol,
                string outDir,
                CancellationToken token,
                Action<double, string, string> reportProgress)
        {
            Directory.CreateDirectory(outDir);

            int[] ext = vol.GetExtent();
            int xMin = ext[0], xMax = ext[1];
            int yMin = ext[2], yMax = ext[3];
            int zMin = ext[4], zMax = ext[5];

            int numZ = zMax - zMin + 1;

            double[] r = vol.GetScalarRange();
            double minV = r[0];
            double maxV = r[1];
            // A flat volume gets a range one unit wide so the scaling in WriteTiff2D_UShortScaled
            // has a non-zero span.
            if (maxV <= minV) maxV = minV + 1;

            double[] sp = vol.GetSpacing(); // μm/vox
            // With spacing in µm and 10000 µm per cm, 4 µm voxels give 2500 px/cm.
            double xRes = 10000.0 / sp[0];  // px/cm
            double yRes = 10000.0 / sp[1];

            for (int z = zMin; z <= zMax; z++)
            {
                token.ThrowIfCancellationRequested();

                var voi = vtkExtractVOI.New();
                voi.SetInput(vol);
                voi.SetVOI(xMin, xMax, yMin, yMax, z, z);
                voi.Update();

                // Six-digit zero padding keeps alphabetical order equal to slice order up to
                // 999999 slices.
                string outPath = Path.Combine(outDir, $"xy_{(z - zMin):D6}.tif");

                WriteTiff2D_UShortScaled(voi.GetOutput(), outPath, minV, maxV);

                // Safe dispose
                voi.Dispose();

                // The resolution tags are written into the file after it has been written, using
                // the cm values computed before the loop.
                PatchTiffResolutionCm(outPath, xRes, yRes);

                // Progress is reported at every fifth slice and at the last: 12 slices report at
                // indices 0, 5, 10 and 11.
                if (reportProgress != null && ((z - zMin) % 5 == 0 || z == zMax))
                {
                    double frac = (double)(z - zMin + 1) / Math.Max(1, numZ);
                    reportProgress(frac, "Saving processed XY…", Path.GetFileName(outPath));
                }
            }
        }


        /// <summary>
        /// Replaces the scene with a new volume built from result.Processed and stores its mapper,
        /// property and transfer functions in shared fields. Pending crop, camera state and camera
        /// preset are applied once and then cleared, and the base and processed images are kept for
        /// later use.
        /// </summary>
        private void ApplyProcessedVolume(VolumeBuildResult result)
        {
            // The renderer is fetched again from the render window on every call.
            _renderer = RenderWindow.RenderWindow.GetRenderers().GetFirstRenderer();
            _lastFolder = Path.GetDirectoryName(currentLoadedPath);
            // The test volume can be built before any stack is opened, with no path to capture.
            _lastLoadConfig = string.IsNullOrWhiteSpace(currentLoadedPath) ? null : CaptureLoadConfig(currentLoadedPath);
            // The number of image files in the folder is recorded alongside the captured load
            // config.
            _lastRenderedFileCount = GetSortedImageFilesSafe(_lastFolder).Length;
            // The old scene is cleared before any new prop is added.
            ClearScene();

            var processedImage = result.Processed;      // we will use THIS for rendering

            double adjVX = result.AdjustedVoxelX;
            double adjVY = result.AdjustedVoxelY;
            double adjVZ = result.AdjustedVoxelZ;

            // Volume mapper
            var volumeMapper = vtkSmartVolumeMapper.New();
            volumeMapper.SetInput(processedImage);
            volumeMapper.SetRequestedRenderModeToRayCast();
            UpdateOpacityUnitDistanceFromSpacing();

            // Transfer functions
            var prop = vtkVolumeProperty.New();
            prop.SetInterpolationTypeToLinear();
            UpdateOpacityUnitDistanceFromSpacing();

            // Start with a linear ramp over 0..255 for opacity and a black-to-white gray map;
            // ChangeOpacity below then applies the UI settings to these same objects.
            var op = vtkPiecewiseFunction.New();
            op.AddPoint(0, 0);
            op.AddPoint(255, 1);
            prop.SetScalarOpacity(op);

            var col = vtkColorTransferFunction.New();
            col.AddRGBPoint(0, 0, 0, 0);
            col.AddRGBPoint(255, 1, 1, 1);
            prop.SetColor(col);

            // Lighting
            prop.DisableGradientOpacityOff();
            // Starting lighting values; ApplyLightingFromUI runs after them further down.
            prop.ShadeOff();
            prop.SetAmbient(0.0);
            prop.SetDiffuse(1.0);
            prop.SetSpecular(0.0);

            // Gradient opacity hides voxels whose gradient magnitude is 5 or less, reaches 0.4 at
            // 20 and full at 60, so flat regions fade and edges stay. It is kept in a field so
            // chkNoiseReduction_Click can rewrite it.
            _gradOpacity = vtkPiecewiseFunction.New();
            _gradOpacity.AddPoint(0, 0.0);
            _gradOpacity.AddPoint(5, 0.0);
            _gradOpacity.AddPoint(20, 0.4);
            _gradOpacity.AddPoint(60, 1.0);
            prop.SetGradientOpacity(_gradOpacity);
            prop.SetGradientOpacity(_gradOpacity);
            prop.DisableGradientOpacityOff();

            // keep references BEFORE applying UI settings
            // Keep references
            _volumeMapper = volumeMapper;
            _volumeProperty = prop;

            // _opacity, _opacityBase and volumeScalarOpacity all refer to the same function
            // object, so changing one changes what the others see.
            _opacity = op;   // used by UI controls
            _color = col;    // used by UI controls

            // Save originals for colormap fallback
            _opacityBase = op;
            volumeScalarOpacity = op;

            // Color Scheme sync lock
            if (chkMapColorToOpacity.IsChecked.Value)
            {
                rsColour.RangeStart = rsOpacity.RangeStart;
                rsColour.RangeEnd = rsOpacity.RangeEnd;
                rsColour.IsEnabled = false;
            }
            else
            {
                rsColour.IsEnabled = true;
            }

            // Scale bar:
            if (chkScaleBar.IsChecked.Value)
                CreateOrUpdateScaleBar();
            else
                RemoveScaleBar();


            // IMPORTANT: apply UI after _opacity/_color are set
            ChangeOpacity();
            // These UI handlers run only after _opacity, _color, _volumeMapper and _volumeProperty
            // point at the new objects, so they change the new volume and not the old one.
            ApplyLightingFromUI();

            // Create Volume actor
            _volume = vtkVolume.New();
            _volume.SetMapper(volumeMapper);
            _volume.SetProperty(prop);
            _renderer.AddVolume(_volume);

            // The measurement plane joins the new scene with the volume it is drawn against.
            CreateMeasurementPlaneActor();

            // Lights
            SetupLightsForCurrentPreset();

            ApplyQualityPresetFromUI();
            ApplyInteractionQualityFromUI();

            InitWindowLevelFromVolume();
            ApplyVolumeOrientationToActors();
            
            // The camera is reset only when no saved state or preset is waiting; otherwise the
            // steps below position it.
            if (_pendingCameraRestore == null && string.IsNullOrWhiteSpace(_pendingCameraPresetAfterReload))
            {
                _renderer.ResetCamera();
                ResetRender();
            }

            // The sliders are set first because ApplyCroppingFromSliders reads them; the flag is
            // cleared so the saved crop is applied only once.
            if (_pendingRestoreCrop)
            {
                // restore UI first
                if (rsCropX != null) { rsCropX.RangeStart = _pendingCrop.X1; rsCropX.RangeEnd = _pendingCrop.X2; }
                if (rsCropY != null) { rsCropY.RangeStart = _pendingCrop.Y1; rsCropY.RangeEnd = _pendingCrop.Y2; }
                if (rsCropZ != null) { rsCropZ.RangeStart = _pendingCrop.Z1; rsCropZ.RangeEnd = _pendingCrop.Z2; }

                _pendingRestoreCrop = false;

                // apply actual plane positions to the model
                ApplyCroppingFromSliders();
            }

            if (_pendingCameraRestore != null)
            {
                var cam = _renderer.GetActiveCamera();
                ApplyCameraState(cam, _pendingCameraRestore);

                // After restoring saved values, the view-up vector is made perpendicular to the
                // view direction and the clipping range is fitted to the new scene.
                cam.OrthogonalizeViewUp();
                _renderer.ResetCameraClippingRange();
                _pendingCameraRestore = null;
            }

            if (!string.IsNullOrWhiteSpace(_pendingCameraPresetAfterReload))
            {
                // The preset is cleared before it is applied so it is used for this reload only.
                string preset = _pendingCameraPresetAfterReload;
                _pendingCameraPresetAfterReload = null;
                ApplyCameraPreset(preset);
            }


            RenderWindow.RenderWindow.Render();

            UpdateVolumeMetadata(result.Processed);

            // Base and processed images are stored after rendering, and CacheInitialVolumeState
            // runs last on the completed state.
            _currentBaseVolumeImage = result.Base;
            _currentVolumeImage = result.Processed;

            CacheInitialVolumeState();

            Console.WriteLine("[INFO] Volume rendered successfully.\n");
        }

        /// <summary>
        /// Resamples the mapper's input through the volume's user transform into a new image that
        /// is axis-aligned in world space and has the input's spacing. The output is sized to the
        /// rotated bounds plus padding. Returns null when no volume or input exists.
        /// </summary>
        private vtkImageData CopyCurrentVolumeAsNewData()
        {
            if (_volumeMapper == null || _volume == null) return null;

            var input = _volumeMapper.GetInput();
            if (input == null) return null;

            // Reslice outputs a *new* image with new axis ordering
            var reslice = vtkImageReslice.New();
            try { reslice.SetInput(input); }
            catch { reslice.SetInput(input); }

            // Apply current volume transform (propagates rotation)
            var t = _volume.GetUserTransform();
            if (t != null)
            {
                // The reslice transform maps output points to input points, so the inverse of
                // the volume transform is passed: the output then holds the data as shown.
                var inverse = vtkTransform.New();
                inverse.DeepCopy(t);
                inverse.Inverse();
                reslice.SetResliceTransform(inverse);
            }
            // if t == null => no user transform => nothing to apply

            reslice.SetInterpolationModeToLinear();
            // Output voxels that fall outside the original data are filled with 0.
            reslice.SetBackgroundLevel(0);

            // Compute AABB of rotated volume (in world coords)
            double[] sp = input.GetSpacing();
            // Spacing is kept above 1e-9 so the voxel counts below never divide by zero.
            double sx = Math.Max(1e-9, sp[0]);
            double sy = Math.Max(1e-9, sp[1]);
            double sz = Math.Max(1e-9, sp[2]);

            // Bounds are in world units (origin plus extent × spacing), so the eight corners below
            // are the box's physical corners.
            double[] b = input.GetBounds(); // [xmin,xmax,ymin,ymax,zmin,zmax]
            double[][] corners = new[]
            {
        new[] { b[0], b[2], b[4] },
        new[] { b[1], b[2], b[4] },
        new[] { b[0], b[3], b[4] },
        new[] { b[1], b[3], b[4] },
        new[] { b[0], b[2], b[5] },
        new[] { b[1], b[2], b[5] },
        new[] { b[0], b[3], b[5] },
        new[] { b[1], b[3], b[5] },
    };

            // No user transform => identity matrix
            vtkMatrix4x4 m;
            if (t != null)
                m = t.GetMatrix();
            else
            {
                m = vtkMatrix4x4.New();
                m.Identity();
            }

            double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;

            // Each corner goes through the transform's matrix to find the axis-aligned box of the
            // rotated data. A 90° turn about Z of x 0..100, y 0..50 gives x −50..0, y 0..100.
            foreach (var c in corners)
            {
                // world = M * (x,y,z,1)
                double wx = m.GetElement(0, 0) * c[0] + m.GetElement(0, 1) * c[1] + m.GetElement(0, 2) * c[2] + m.GetElement(0, 3);
                double wy = m.GetElement(1, 0) * c[0] + m.GetElement(1, 1) * c[1] + m.GetElement(1, 2) * c[2] + m.GetElement(1, 3);
                double wz = m.GetElement(2, 0) * c[0] + m.GetElement(2, 1) * c[1] + m.GetElement(2, 2) * c[2] + m.GetElement(2, 3);

                if (wx < minX) minX = wx; if (wx > maxX) maxX = wx;
                if (wy < minY) minY = wy; if (wy > maxY) maxY = wy;
                if (wz < minZ) minZ = wz; if (wz > maxZ) maxZ = wz;
            }

            // Small pad to avoid clipping due to interpolation
            minX -= 2 * sx; maxX += 2 * sx;
            minY -= 2 * sy; maxY += 2 * sy;
            minZ -= 2 * sz; maxZ += 2 * sz;

            // Example: a padded width of 108 with sx 4 gives ceil(27) + 1 = 28 voxels; at least 1
            // per axis.
            int nx = (int)Math.Ceiling((maxX - minX) / sx) + 1;
            int ny = (int)Math.Ceiling((maxY - minY) / sy) + 1;
            int nz = (int)Math.Ceiling((maxZ - minZ) / sz) + 1;

            nx = Math.Max(1, nx);
            ny = Math.Max(1, ny);
            nz = Math.Max(1, nz);

            // Auto-cropping is turned off so the explicit origin and extent computed above define
            // the output.
            reslice.AutoCropOutputOff();
            reslice.SetOutputSpacing(sx, sy, sz);
            reslice.SetOutputOrigin(minX, minY, minZ);
            reslice.SetOutputExtent(0, nx - 1, 0, ny - 1, 0, nz - 1);
            reslice.Update();

            var orientedCopy = vtkImageData.New();
            // DeepCopy gives an image with its own data, no longer tied to the reslice filter.
            orientedCopy.DeepCopy(reslice.GetOutput());

            // Ensure spacing reported correctly
            orientedCopy.SetSpacing(sx, sy, sz);

            return orientedCopy;
        }



        /// <summary>
        /// Bakes the current rotation into the voxel data and reloads it, so rotation angles return
        /// to zero. The oriented copy becomes both Base and Processed, so the pre-rotation base
        /// image is no longer the stored base.
        /// </summary>
        private void CommitOrientationAndReload()
        {
            var oriented = CopyCurrentVolumeAsNewData();
            if (oriented == null) return;

            // Reset orientation angles because oriented data is now "standard"
            _rotX = _rotY = _rotZ = 0;

            // Take spacing from the oriented data
            double[] sp = oriented.GetSpacing();
            var result = new VolumeBuildResult
            {
                Processed = oriented,
                Base = oriented,
                AdjustedVoxelX = sp[0],
                AdjustedVoxelY = sp[1],
                AdjustedVoxelZ = sp[2],
            };

            // Rebuild only the processed volume (fast)
            ApplyProcessedVolume(result);
        }



        /// <summary>
        /// Returns fallback for a null box, an empty value or any exception while reading it.
        /// </summary>
        private double GetDouble(DoubleTextBox box, double fallback)
        {
            try
            {
                if (box == null) return fallback;
                if (box.Value == null) return fallback;
                return box.Value.Value;
            }
            catch { return fallback; }
        }

        private void btnAutoLighting_Click(object sender, RoutedEventArgs e) { ApplyAutoLightingDefaults(); }

        private void cmbInteractionQuality_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { ApplyInteractionQualityFromUI(); }

        private void cmbQuality_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { ApplyQualityPresetFromUI(); }

        /// <summary>
        /// The IgnoreQuality setting turns this method into a no-op. The desired update rate is the
        /// frame rate VTK aims for while the user interacts; higher values trade image quality for
        /// speed. Unknown tags use 6, the same as Balanced.
        /// </summary>
        private void ApplyInteractionQualityFromUI()
        {
            if (!Properties.Settings.Default.IgnoreQuality)
            {
                if (RenderWindow?.RenderWindow == null) return;

                var iren = RenderWindow.RenderWindow.GetInteractor();
                if (iren == null) return;

                string preset = _currentInteractionQualityPreset;

                if (cmbInteractionQuality?.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
                    item.Tag is string tag)
                {
                    preset = tag;
                }

                _currentInteractionQualityPreset = preset;

                double rate =
                      preset == "VeryFast" ? 12
                    : preset == "HighMove" ? 3
                    : preset == "UltraFastMove" ? 25
                    : preset == "Balanced" ? 6
                    : 6;

                iren.SetDesiredUpdateRate(rate);

                RenderWindow.RenderWindow.Render();
            }
        }


        /// <summary>
        /// The still update rate sets how much time a stationary frame may take; lower values allow
        /// finer rendering. Unknown tags use 0.2, the High value. Low and UltraFast also switch to
        /// nearest-neighbour interpolation.
        /// </summary>
        private void ApplyQualityPresetFromUI()
        {
            if (RenderWindow?.RenderWindow == null) return;

            var iren = RenderWindow.RenderWindow.GetInteractor();
            if (iren == null) return;

            string preset = _currentQualityPreset;

            if (cmbQuality?.SelectedItem is System.Windows.Controls.ComboBoxItem item &&
                item.Tag is string tag)
            {
                preset = tag;
            }

            _currentQualityPreset = preset;

            double rate =
                  preset == "Low" ? 0.8
                : preset == "Medium" ? 0.4
                : preset == "Ultra" ? 0.1
                : preset == "UltraFast" ? 2.0
                : 0.2; // High

            iren.SetStillUpdateRate(rate);
            ApplyVolumeSamplingQuality(preset);

            if (_volumeProperty != null)
            {
                if (preset == "Low" || preset == "UltraFast")
                    _volumeProperty.SetInterpolationTypeToNearest();
                else
                    _volumeProperty.SetInterpolationTypeToLinear();
            }

            RenderWindow.RenderWindow.Render();
        }


        /// <summary>
        /// Resets the lighting controls to fixed values, rebuilds the transfer functions from the
        /// data range, then applies lighting and lights in that order so the reset values are used.
        /// </summary>
        private void btnResetLighting_Click(object sender, RoutedEventArgs e)
        {
            chkEnableShading.IsChecked = true;
            cmbLightingPreset.SelectedIndex = 0; // Neutral
            chkNoiseReduction.IsChecked = true;
            txtAmbient.Value = 0.15;
            txtDiffuse.Value = 0.85;
            txtSpecular.Value = 0.25;
            txtSpecularPower.Value = 15;
            txtLightIntensity.Value = 1.0;

            ResetTransferFunctionsToDefaults();
            ApplyLightingFromUI();
            SetupLightsForCurrentPreset();
        }

        /// <summary>
        /// Rewrites the shared gradient-opacity curve in place. With noise reduction on, gradients
        /// up to 5 stay invisible and 40 reaches 0.9; with it off, opacity starts rising from 0 and
        /// is full only at 80.
        /// </summary>
        private void chkNoiseReduction_Click(object sender, RoutedEventArgs e)
        {
            if (_gradOpacity == null || _volumeProperty == null) return;

            _gradOpacity.RemoveAllPoints();

            if (chkNoiseReduction.IsChecked == true)
            {
                _gradOpacity.AddPoint(0, 0);
                _gradOpacity.AddPoint(5, 0);
                _gradOpacity.AddPoint(15, 0.3);
                _gradOpacity.AddPoint(40, 0.9);
            }
            else
            {
                _gradOpacity.AddPoint(0, 0);
                _gradOpacity.AddPoint(10, 0.2);
                _gradOpacity.AddPoint(30, 0.7);
                _gradOpacity.AddPoint(80, 1);
            }

            _volumeProperty.SetGradientOpacity(_gradOpacity);
            RenderWindow.RenderWindow.Render();
        }
        /// <summary>
        /// Rebuilds opacity and colour from the current volume's scalar range: for range 0..200,
        /// opacity is 0 at 0, 0.3 at 100 and 1 at 200, and colour runs from black to 0.9 gray.
        /// Returns without change if any needed object is missing.
        /// </summary>
        private void ResetTransferFunctionsToDefaults()
        {
            if (_currentVolumeImage == null || _opacity == null || _color == null || _gradOpacity == null)
                return;

            double[] range = _currentVolumeImage.GetScalarRange();
            double min = range[0];
            double max = range[1];
            double mid = min + 0.5 * (max - min);

            // Opacity
            _opacity.RemoveAllPoints();
            _opacity.AddPoint(min, 0.0);
            _opacity.AddPoint(mid, 0.3);
            _opacity.AddPoint(max, 1.0);
            _volumeProperty.SetScalarOpacity(_opacity);

            // Color
            _color.RemoveAllPoints();
            _color.AddRGBPoint(min, 0.0, 0.0, 0.0);
            _color.AddRGBPoint(max, 0.9, 0.9, 0.9);
            _volumeProperty.SetColor(_color);

            // Gradient opacity (Noise reduction ON by default)
            _gradOpacity.RemoveAllPoints();
            _gradOpacity.AddPoint(0, 0);
            _gradOpacity.AddPoint(10, 0.1);
            _gradOpacity.AddPoint(40, 0.6);
            _gradOpacity.AddPoint(80, 1);
            _volumeProperty.SetGradientOpacity(_gradOpacity);
        }

        /// <summary>
        /// A missing slider falls back to the full 0..100 range for its axis.
        /// </summary>
        private CropRanges CaptureCropRangesFromUI()
        {
            return new CropRanges
            {
                X1 = (rsCropX?.RangeStart ?? 0),
                X2 = (rsCropX?.RangeEnd ?? 100),
                Y1 = (rsCropY?.RangeStart ?? 0),
                Y2 = (rsCropY?.RangeEnd ?? 100),
                Z1 = (rsCropZ?.RangeStart ?? 0),
                Z2 = (rsCropZ?.RangeEnd ?? 100),
            };
        }


    }
}
