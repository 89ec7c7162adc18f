/*
 * Builds an 8-bit volume in memory from a folder of images, tunes volume-rendering quality and
 * layer lighting, and records where a layer's data came from. BuildVolumeData picks files by the
 * config's 1-based slice range and skip, decodes each one to grey bytes at the load scale, and
 * packs them into one buffer. It then imports that buffer into VTK with spacing scaled to match,
 * and runs 3D processing and optional saving. A matching volume built earlier can be passed in so
 * decoding is skipped. The quality presets reach mapper settings through TryInvokeVtk, which calls
 * methods by name and returns false for any method the mapper lacks or rejects.
 * ApplyAutoLightingDefaults first writes control values and then pushes them to VTK through the
 * lighting, light-setup and quality helpers.
 */
using Kitware.VTK;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace _3D_Viewer_V2
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns null if cancelled while decoding. It throws if the folder is missing, there are
        /// no images, the first image cannot be decoded, or the stack is too large. reportProgress
        /// receives a fraction from 0 to 1, a short status and a detail line.
        /// </summary>
        private MainWindow.VolumeBuildResult BuildVolumeData(
            LoadConfig cfg,
            System.Threading.CancellationToken token,
            Action<double, string, string>? reportProgress,
            vtkImageData? externalOriginal = null,
            bool ownOriginalChild = false,
            LoadConfig externalConfig = null)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));

            string? dir = Path.GetDirectoryName(cfg.Path);
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                throw new DirectoryNotFoundException("The source image folder could not be found.");

            string[] files = GetSortedImageFilesSafe(dir);
            if (files == null || files.Length == 0)
                throw new InvalidOperationException("No supported image files were found in the source folder.");

            int totalFiles = files.Length;
            // Slice numbers are 1-based and are converted to 0-based indices clamped to the file
            // list. A MaxSlice of 0 or less means "through the last file", and a reversed range is
            // swapped. For example, with 100 files, MinSlice 0 becomes index 0 and MaxSlice 150
            // becomes index 99.
            int minIdx = Math.Max(0, Math.Min(totalFiles - 1, cfg.MinSlice - 1));
            int maxIdx = cfg.MaxSlice <= 0 ? totalFiles - 1 : cfg.MaxSlice - 1;
            maxIdx = Math.Max(0, Math.Min(totalFiles - 1, maxIdx));
            if (minIdx > maxIdx) (minIdx, maxIdx) = (maxIdx, minIdx);

            // Indices run from min in steps of skip, which is at least 1. For example, min 0, max
            // 9 and skip 3 give 0, 3, 6 and 9. The output Z index is the position in this list.
            int skip = Math.Max(1, cfg.SkipInterval);
            var includedSourceIndices = new System.Collections.Generic.List<int>();
            for (int z = minIdx; z <= maxIdx; z += skip)
                includedSourceIndices.Add(z);

            if (includedSourceIndices.Count == 0)
                throw new InvalidOperationException("The selected slice range does not contain any images.");

            // The load scale is a fraction with a floor of 0.01. For example, 50% gives 0.5, which
            // halves each side of the image and doubles the X and Y voxel size.
            double loadScale = Math.Max(0.01, cfg.ResizePercent / 100.0);

            // A caller that holds this stack's unfiltered volume hands it in as externalOriginal,
            // with the config it was built from as externalConfig. When that config picks the same
            // slices (range, skip and scale) and the volume has the slice count and spacing this
            // config gives, the files are not read again and only the 3D processing runs; with
            // ownOriginalChild the result keeps that very object as its Base, otherwise a copy.
            double[]? extSpacing = externalOriginal?.GetSpacing();
            // Spacing is compared with exact == against the same expressions used to set it below.
            // So a volume built by this method with the same voxel sizes, range, skip and scale is
            // accepted.
            if (extSpacing != null && externalConfig != null && externalConfig.MinSlice == cfg.MinSlice && externalConfig.MaxSlice == cfg.MaxSlice
                && externalConfig.SkipInterval == cfg.SkipInterval && externalConfig.ResizePercent == cfg.ResizePercent
                && externalOriginal!.GetDimensions()[2] == includedSourceIndices.Count
                && extSpacing[0] == cfg.VoxelX / loadScale && extSpacing[1] == cfg.VoxelY / loadScale && extSpacing[2] == cfg.VoxelZ * skip)
            {
                vtkImageData original = externalOriginal;
                // Without ownership, processing runs on a deep copy, and the caller's image is not
                // handed back as Base.
                if (!ownOriginalChild)
                {
                    original = vtkImageData.New();
                    original.DeepCopy(externalOriginal);
                }
                reportProgress?.Invoke(0.94, "Applying volume processing…", "Applying 3D preprocessing filters.");
                vtkImageData filtered = Apply3DProcessing(cfg, original);
                if (cfg.SaveOnLoad)
                    SaveProcessedXYSeriesToLoadFolder(cfg, filtered, loadScale, skip, token, reportProgress);
                reportProgress?.Invoke(1.0, "Volume ready", "Volume ready.");
                return new MainWindow.VolumeBuildResult
                {
                    Base = original,
                    Processed = filtered,
                    AdjustedVoxelX = extSpacing[0],
                    AdjustedVoxelY = extSpacing[1],
                    AdjustedVoxelZ = extSpacing[2]
                };
            }

            int width, height;
            // The first decoded image fixes the width and height for the whole stack. Every later
            // slice must match them.
            byte[]? first = DecodeAndScaleToGray8(files[includedSourceIndices[0]], loadScale, out width, out height);
            if (first == null || first.Length == 0 || width <= 0 || height <= 0)
                throw new InvalidOperationException("The first selected image could not be decoded.");

            // checked makes any overflow in the size arithmetic throw instead of wrapping.
            checked
            {
                long sliceVoxels = (long)width * height;
                long total = sliceVoxels * includedSourceIndices.Count;
                // The first cap is the int array-length limit. The second, 1600 MiB =
                // 1,677,721,600 bytes, is lower, so it is the one that applies. For example,
                // 2000×2000 pixels × 500 slices is 2e9 bytes, which is rejected with about 1.86
                // GiB in the message.
                const long max2GiB = int.MaxValue;
                const long maxPractical8Bit = 1600L * (1 << 20);
                if (total > max2GiB || total > maxPractical8Bit)
                {
                    double gib = total / (1024.0 * 1024.0 * 1024.0);
                    throw new InvalidOperationException(
                        string.Format("This stack would require about {0:0.00} GiB for the 8-bit volume before filtering. Reduce Load scale or increase image skip, then try again. The viewer now checks this before allocating memory.", gib));
                }

                int sliceBytes = (int)sliceVoxels;
                // One byte per voxel, with slices packed back to back: slice z starts at z ×
                // sliceBytes.
                var raw = new byte[(int)total];
                Buffer.BlockCopy(first, 0, raw, 0, Math.Min(first.Length, sliceBytes));

                var swLoad = Stopwatch.StartNew();
                int decodeFailures = 0;

                // The loop starts at 1 because slice 0 was already copied from the first decode.
                for (int outputZ = 1; outputZ < includedSourceIndices.Count; outputZ++)
                {
                    if (token.IsCancellationRequested)
                    {
                        reportProgress?.Invoke(0, "Cancelled", "Cancelled by user.");
                        // Cancellation returns null rather than throwing, so callers must check
                        // the result.
                        return null!;
                    }

                    int idx = includedSourceIndices[outputZ];
                    int w = 0, h = 0;
                    byte[]? bytes = null;

                    try
                    {
                        bytes = DecodeAndScaleToGray8(files[idx], loadScale, out w, out h);
                    }
                    catch (Exception decodeEx)
                    {
                        // The failure is counted once, in the fallback branch below, because
                        // bytes stays null.
                        reportProgress?.Invoke((double)outputZ / Math.Max(1, includedSourceIndices.Count), "Loading volume…", "Decode warning: " + Path.GetFileName(files[idx]) + " - " + decodeEx.Message);
                    }

                    int dst = outputZ * sliceBytes;
                    // A slice is used only if it decoded at the first image's size. Otherwise the
                    // previous output slice is duplicated, which keeps the slice count and Z
                    // spacing consistent. Slice 0 is always filled, so there is always a previous
                    // slice to copy.
                    if (bytes != null && w == width && h == height && bytes.Length >= sliceBytes)
                    {
                        Buffer.BlockCopy(bytes, 0, raw, dst, sliceBytes);
                    }
                    else
                    {
                        Buffer.BlockCopy(raw, Math.Max(0, outputZ - 1) * sliceBytes, raw, dst, sliceBytes);
                        decodeFailures++;
                    }

                    // Progress is reported every 4th slice and on the last one. The ETA is
                    // elapsed/fraction − elapsed; for example, 10 s at 25% gives 30 s remaining.
                    if ((outputZ & 3) == 0 || outputZ == includedSourceIndices.Count - 1)
                    {
                        double fraction = (double)(outputZ + 1) / includedSourceIndices.Count;
                        double elapsed = swLoad.Elapsed.TotalSeconds;
                        double eta = fraction > 0.0001 ? Math.Max(0, elapsed / fraction - elapsed) : 0;

                        reportProgress?.Invoke(
                            fraction,
                            "Loading slice " + (outputZ + 1) + "/" + includedSourceIndices.Count,
                            string.Format(
                                "[{0,6:0.00}%] {1}/{2}  elapsed {3:0.0}s  ETA {4:0.0}s  RAM buffer {5:0} MB",
                                fraction * 100.0, outputZ + 1, includedSourceIndices.Count,
                                elapsed, eta, total / (1024.0 * 1024.0)));
                    }
                }

                if (token.IsCancellationRequested) return null!;

                // The buffer is pinned so the GC cannot move it while VTK reads from its address.
                // CopyImportVoidPointer copies the bytes, and DeepCopy gives baseImage its own
                // data, so the pin and the importer can be released afterwards.
                vtkImageImport import = vtkImageImport.New();
                System.Runtime.InteropServices.GCHandle pin =
                    System.Runtime.InteropServices.GCHandle.Alloc(raw, System.Runtime.InteropServices.GCHandleType.Pinned);
                vtkImageData baseImage = vtkImageData.New();
                try
                {
                    import.CopyImportVoidPointer(pin.AddrOfPinnedObject(), raw.Length);
                    import.SetDataScalarTypeToUnsignedChar();
                    import.SetNumberOfScalarComponents(1);
                    import.SetWholeExtent(0, width - 1, 0, height - 1, 0, includedSourceIndices.Count - 1);
                    import.SetDataExtentToWholeExtent();
                    import.Update();
                    baseImage.DeepCopy(import.GetOutput());
                }
                finally
                {
                    // The pin and the importer are released even if the import throws.
                    if (pin.IsAllocated) pin.Free();
                    import.Dispose();
                }

                // Spacing reflects the resampling. For example, VoxelX 0.01 at scale 0.5 gives
                // 0.02, and VoxelZ 0.01 with skip 3 gives 0.03.
                double voxelXResized = cfg.VoxelX / loadScale;
                double voxelYResized = cfg.VoxelY / loadScale;
                double voxelZSkipped = cfg.VoxelZ * skip;
                baseImage.SetSpacing(voxelXResized, voxelYResized, voxelZSkipped);

                reportProgress?.Invoke(0.94, "Applying volume processing…", "Applying 3D preprocessing filters.");
                vtkImageData processed = Apply3DProcessing(cfg, baseImage);
                // When processing returns a new image, it is deep-copied and given the base
                // spacing explicitly. When it returns the base image itself, Base and Processed
                // are the same object.
                if (!ReferenceEquals(processed, baseImage))
                {
                    var processedCopy = vtkImageData.New();
                    processedCopy.DeepCopy(processed);
                    processedCopy.SetSpacing(voxelXResized, voxelYResized, voxelZSkipped);
                    processed = processedCopy;
                }

                if (cfg.SaveOnLoad)
                    SaveProcessedXYSeriesToLoadFolder(cfg, processed, loadScale, skip, token, reportProgress);

                // The warning count is the number of slices that were filled from a neighbour.
                string finalStatus = decodeFailures == 0
                    ? "Volume ready."
                    : string.Format("Volume ready with {0} source-frame warning(s).", decodeFailures);
                reportProgress?.Invoke(1.0, "Volume ready", finalStatus);
                return new MainWindow.VolumeBuildResult
                {
                    Base = baseImage,
                    Processed = processed,
                    AdjustedVoxelX = voxelXResized,
                    AdjustedVoxelY = voxelYResized,
                    AdjustedVoxelZ = voxelZSkipped
                };
            }
        }

        /// <summary>
        /// This tries every public overload with the given name and argument count. Any argument
        /// that is not already of the parameter's type is converted with Convert.ChangeType, and
        /// the first call that succeeds returns true. Every exception is swallowed; the result is
        /// false when the target is null or no overload worked.
        /// </summary>
        private static bool TryInvokeVtk(object? target, string methodName, params object[] args)
        {
            if (target == null) return false;
            try
            {
                var methods = target.GetType().GetMethods()
                    .Where(m => string.Equals(m.Name, methodName, StringComparison.Ordinal) && m.GetParameters().Length == (args?.Length ?? 0))
                    .ToArray();
                foreach (var m in methods)
                {
                    try
                    {
                        var ps = m.GetParameters();
                        var converted = new object[ps.Length];
                        for (int i = 0; i < ps.Length; i++)
                        {
                            var value = args[i];
                            converted[i] = value == null || ps[i].ParameterType.IsInstanceOfType(value)
                                ? value!
                                : Convert.ChangeType(value, ps[i].ParameterType);
                        }
                        m.Invoke(target, converted);
                        return true;
                    }
                    catch { }
                }
            }
            catch
            {
            }
            return false;
        }

        private void ApplyVolumeSamplingQuality(string preset)
        {
            // This collects the main mapper plus each layer mapper, de-duplicated by reference. A
            // shared mapper is tuned once, with the first property paired with it.
            var targets = new List<Tuple<vtkSmartVolumeMapper, vtkVolumeProperty?>>();
            if (_volumeMapper != null) targets.Add(Tuple.Create(_volumeMapper, _volumeProperty));
            foreach (var layer in Layers)
            {
                if (layer?.Mapper == null) continue;
                if (targets.Any(t => ReferenceEquals(t.Item1, layer.Mapper))) continue;
                targets.Add(Tuple.Create(layer.Mapper, layer.Property));
            }

            foreach (var t in targets)
                ApplyQualityToMapper(t.Item1, t.Item2, preset);
        }

        private void ApplyQualityToMapper(vtkSmartVolumeMapper mapper, vtkVolumeProperty? property, string preset)
        {
            if (mapper == null) return;

            double sampleMul;
            double imageSample;
            bool adjust;
            // A smaller sample multiplier means denser ray samples: finer detail but slower
            // renders. Any unlisted name, including "High", gets the default 0.75/0.90 with a
            // fixed distance.
            switch (preset)
            {
                case "UltraFast":
                    sampleMul = 2.50;
                    imageSample = 2.50;
                    adjust = false;
                    break;
                case "Low":
                    sampleMul = 1.75;
                    imageSample = 1.75;
                    adjust = false;
                    break;
                case "Medium":
                    sampleMul = 1.15;
                    imageSample = 1.25;
                    adjust = true;
                    break;
                case "Ultra":
                    sampleMul = 0.45;
                    imageSample = 0.70;
                    adjust = true;
                    break;
                default:
                    sampleMul = 0.75;
                    imageSample = 0.90;
                    adjust = true;
                    break;
            }

            if (property != null)
            {
                // Only the two fastest presets switch to nearest-neighbour interpolation.
                if (preset == "Low" || preset == "UltraFast")
                    property.SetInterpolationTypeToNearest();
                else
                    property.SetInterpolationTypeToLinear();
            }

            var input = mapper.GetInput();
            double baseSample = 1.0;
            if (input != null)
            {
                var sp = input.GetSpacing();
                // The base step is the smallest voxel spacing, with a floor of 1e-6, or 1.0 when
                // there is no input. For example, spacing (0.02, 0.02, 0.03) with Ultra gives 0.02
                // × 0.45 = 0.009.
                baseSample = Math.Max(1e-6, Math.Min(sp[0], Math.Min(sp[1], sp[2])));
            }

            // The finer presets fix the sample distance. UltraFast and Low leave the mapper to
            // adjust it itself.
            if (adjust)
            {
                TryInvokeVtk(mapper, "AutoAdjustSampleDistancesOff");
                TryInvokeVtk(mapper, "SetSampleDistance", Math.Max(1e-6, baseSample * sampleMul));
            }
            else
            {
                TryInvokeVtk(mapper, "AutoAdjustSampleDistancesOn");
            }
            TryInvokeVtk(mapper, "SetImageSampleDistance", imageSample);
            // The image sample range is max(0.25, 0.75×) to 1.5× the image sample. For example,
            // 1.25 gives 0.9375 to 1.875.
            TryInvokeVtk(mapper, "SetMinimumImageSampleDistance", Math.Max(0.25, imageSample * 0.75));
            TryInvokeVtk(mapper, "SetMaximumImageSampleDistance", Math.Max(imageSample, imageSample * 1.5));
            // Marking both objects modified makes the next render pick up the new settings.
            mapper.Modified();
            property?.Modified();
        }

        /// <summary>
        /// The settings apply to each layer property except the main _volumeProperty, which is
        /// skipped. Gradient opacity is turned on only when shading is enabled.
        /// </summary>
        private void ApplyLightingToAllLayers(bool enabled, double ambient, double diffuse, double specular, double power)
        {
            foreach (var l in Layers)
            {
                var prop = l?.Property;
                if (prop == null || ReferenceEquals(prop, _volumeProperty)) continue;
                prop.SetShade(enabled ? 1 : 0);
                prop.SetAmbient(ambient);
                prop.SetDiffuse(diffuse);
                prop.SetSpecular(specular);
                prop.SetSpecularPower(power);
                if (enabled) prop.DisableGradientOpacityOff();
                else prop.DisableGradientOpacityOn();
                prop.Modified();
            }
        }

        private void ApplyAutoLightingDefaults()
        {
            if (_volumeProperty == null) return;
            chkEnableShading.IsChecked = true;
            chkNoiseReduction.IsChecked = true;
            if (cmbLightingPreset != null) cmbLightingPreset.SelectedIndex = 1;
            if (txtAmbient != null) txtAmbient.Value = 0.18;
            if (txtDiffuse != null) txtDiffuse.Value = 0.82;
            if (txtSpecular != null) txtSpecular.Value = 0.22;
            if (txtSpecularPower != null) txtSpecularPower.Value = 24;
            if (txtLightIntensity != null) txtLightIntensity.Value = 1.0;
            if (_gradOpacity != null)
            {
                // The gradient-opacity curve is zero below a gradient of 4 and rises to 0.35 at
                // 14, 0.95 at 45 and 1 at 90. Uniform regions fade while strong edges stay opaque.
                _gradOpacity.RemoveAllPoints();
                _gradOpacity.AddPoint(0.0, 0.0);
                _gradOpacity.AddPoint(4.0, 0.0);
                _gradOpacity.AddPoint(14.0, 0.35);
                _gradOpacity.AddPoint(45.0, 0.95);
                _gradOpacity.AddPoint(90.0, 1.0);
                _volumeProperty.SetGradientOpacity(_gradOpacity);
            }
            // The controls are filled first, and then their values are pushed into VTK.
            ApplyLightingFromUI();
            SetupLightsForCurrentPreset();
            ApplyVolumeSamplingQuality(_currentQualityPreset);
        }

        /// <summary>
        /// The file count stays 0 when the folder is missing or listing it fails. In that case the
        /// status reads "Source linked" instead of showing a count.
        /// </summary>
        private void AttachSourceMetadata(VolumeLayer layer, string sourcePath, LoadConfig config)
        {
            if (layer == null) return;
            layer.SourcePath = sourcePath;
            layer.SourceState = config;
            layer.SourceFileCount = 0;
            try
            {
                var dir = System.IO.Path.GetDirectoryName(sourcePath);
                if (!string.IsNullOrWhiteSpace(dir) && System.IO.Directory.Exists(dir)) layer.SourceFileCount = GetSortedImageFilesSafe(dir).Length;
            }
            catch
            {
            }
            layer.SourceStatus = layer.SourceFileCount > 0 ? string.Format("{0} source images", layer.SourceFileCount) : "Source linked";
            layer.NotifySourceChanged();
        }

        private void BtnRefreshSelectedLayer_Click(object sender, RoutedEventArgs e)
        {
            RefreshLayerFromSource_Click(sender, e);
        }
    }
}
