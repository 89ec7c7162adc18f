/*
 * Turns colour preset names into VTK colour transfer functions and turns crop range sliders into
 * cropping on the volume mappers, alongside the window's colour, opacity, crop and scale-bar event
 * handlers. Each preset places RGB stops at fractions of a scalar range, and an " (inv)" suffix
 * mirrors them. ApplyColourPreset installs the result on the shared _volumeProperty, while
 * BuildColourPreset returns one for ApplyLayerAppearance to set on a single layer.
 * ApplyCroppingFromSliders converts slider percentages into world coordinates from the main
 * mapper's input bounds, stores them in the _crop*World fields, and applies the same percentages
 * to each extra layer against that layer's own bounds. Crop slider moves also record which plane
 * and side was trimmed last and select the matching cmbPlane item.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.AccessControl;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Converters;
using System.Windows.Shapes;
using Kitware.mummy.Runtime;
using Kitware.VTK;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : Syncfusion.Windows.Shared.ChromelessWindow
    {
        /// <summary>
        /// Builds a fresh colour transfer function for presetName over [minScalar, maxScalar],
        /// stores it in _color and sets it as the colour of _volumeProperty. Its preset table
        /// duplicates the one in BuildColourPreset, so an edit to one is not seen by the other.
        /// </summary>
        private void ApplyColourPreset(string presetName, double minScalar, double maxScalar)
        {
            // Checked before the transfer function is created, so nothing is allocated when there
            // is no property to receive it.
            if (_volumeProperty == null)
                return;

            var ctf = vtkColorTransferFunction.New();

            // A zero or negative span would put every stop on one scalar. Widening the range to 1
            // keeps the stops in order: min = max = 50 gives max 51 and span 1, so Greyscale runs
            // from black at 50 to white at 51.
            if (maxScalar <= minScalar)
                maxScalar = minScalar + 1.0;

            double span = maxScalar - minScalar;
            bool invert = false;

            // detect " (inv)" suffix
            if (presetName.EndsWith(" (inv)", StringComparison.OrdinalIgnoreCase))
            {
                // "Glow (inv)" sets invert and leaves presetName as "Glow", so the normal table is
                // reused and only MapPos mirrors the positions. Only the exact " (inv)" with its
                // leading space is stripped, though its letters may be in any case.
                invert = true;
                presetName = presetName.Substring(0, presetName.Length - " (inv)".Length);
            }

            // Non-linear positions
            double p0 = 0.0;
            // The gaps are 0.15 up to 0.60, then 0.18 and 0.22, so the last two colour bands cover
            // a wider share of the range than the first four.
            double p1 = 0.15;
            double p2 = 0.30;
            double p3 = 0.45;
            double p4 = 0.60;
            double p5 = 0.78;
            double p6 = 1.0;

            // Case matters here, unlike in the suffix check, so "greyscale" or any unknown name
            // falls to the default branch.
            switch (presetName)
            {
                case "Greyscale":
                    {
                        ctf.AddRGBPoint(MapPos(0.0), 0, 0, 0);
                        ctf.AddRGBPoint(MapPos(1.0), 1, 1, 1);
                        break;
                    }

                // With a range of 0 to 255 the stops land at black 0, orange 102 (0.4 × 255) and
                // yellow 255.
                case "Hot Metal":
                    {
                        ctf.AddRGBPoint(MapPos(0.0), 0, 0, 0);
                        ctf.AddRGBPoint(MapPos(0.4), 1.0, 0.3, 0.0);
                        ctf.AddRGBPoint(MapPos(1.0), 1.0, 1.0, 0.0);
                        break;
                    }

                // Blue at the low end and red-orange at the high end meet at a near-white stop in
                // the middle of the range.
                case "Cool-warm":
                    {
                        ctf.AddRGBPoint(MapPos(0.0), 0.0, 0.2, 0.8);
                        ctf.AddRGBPoint(MapPos(0.5), 0.9, 0.9, 0.9);
                        ctf.AddRGBPoint(MapPos(1.0), 0.8, 0.2, 0.0);
                        break;
                    }

                case "Bone":
                    {
                        ctf.AddRGBPoint(MapPos(0.0), 0, 0, 0);
                        ctf.AddRGBPoint(MapPos(0.5), 0.7, 0.7, 0.7);
                        ctf.AddRGBPoint(MapPos(1.0), 1.0, 1.0, 1.0);
                        break;
                    }

                // With a range of 0 to 100 the stops sit at 0, 15, 30, 45, 60, 78 and 100.
                // Inverted, they sit at 100, 85, 70, 55, 40, 22 and 0, so white ends up at the low
                // scalar.
                case "Glow":
                    {
                        // p0..p6 (0..1) -> absolute
                        ctf.AddRGBPoint(MapPos(p0), 0.00, 0.02, 0.08); // near black-blue
                        ctf.AddRGBPoint(MapPos(p1), 0.00, 0.30, 0.60); // blue
                        ctf.AddRGBPoint(MapPos(p2), 0.00, 0.60, 0.40); // teal
                        ctf.AddRGBPoint(MapPos(p3), 0.10, 0.85, 0.10); // green
                        ctf.AddRGBPoint(MapPos(p4), 0.80, 0.90, 0.10); // yellow-green
                        ctf.AddRGBPoint(MapPos(p5), 1.00, 0.95, 0.40); // pale yellow
                        ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00); // white
                        break;
                    }

                case "Gold":
                    {
                        ctf.AddRGBPoint(MapPos(p0), 0.05, 0.00, 0.02); // near-black purple
                        ctf.AddRGBPoint(MapPos(p1), 0.35, 0.00, 0.10); // rich purple
                        ctf.AddRGBPoint(MapPos(p2), 0.75, 0.10, 0.10); // deep red
                        ctf.AddRGBPoint(MapPos(p3), 0.95, 0.35, 0.10); // red-orange
                        ctf.AddRGBPoint(MapPos(p4), 1.00, 0.75, 0.20); // gold
                        ctf.AddRGBPoint(MapPos(p5), 1.00, 0.90, 0.60); // pale gold
                        ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00); // white
                        break;
                    }

                case "Fire Ice":
                    {
                        ctf.AddRGBPoint(MapPos(p0), 0.02, 0.05, 0.10); // very dark
                        ctf.AddRGBPoint(MapPos(p1), 0.00, 0.30, 0.60); // ice blue
                        ctf.AddRGBPoint(MapPos(p2), 0.40, 0.00, 0.70); // purple
                        ctf.AddRGBPoint(MapPos(p3), 0.85, 0.00, 0.65); // magenta
                        ctf.AddRGBPoint(MapPos(p4), 0.95, 0.35, 0.10); // orange-red
                        ctf.AddRGBPoint(MapPos(p5), 1.00, 0.75, 0.20); // gold
                        ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00); // white
                        break;
                    }

                case "Infrared":
                    {
                        ctf.AddRGBPoint(MapPos(p0), 0.02, 0.00, 0.00); // near zero: dark red
                        ctf.AddRGBPoint(MapPos(p1), 0.30, 0.00, 0.00); // red
                        ctf.AddRGBPoint(MapPos(p2), 0.70, 0.05, 0.00); // dark orange-red
                        ctf.AddRGBPoint(MapPos(p3), 0.95, 0.25, 0.05); // red-orange
                        ctf.AddRGBPoint(MapPos(p4), 1.00, 0.60, 0.10); // orange
                        ctf.AddRGBPoint(MapPos(p5), 1.00, 0.90, 0.50); // pale yellow-orange
                        ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00); // white (max heat)
                        break;
                    }

                // Pure green at the midpoint separates a black-to-green lower half from a
                // green-to-white upper half.
                case "High Contrast":
                    {
                        ctf.AddRGBPoint(MapPos(0.0), 0, 0, 0);
                        ctf.AddRGBPoint(MapPos(0.5), 0, 1, 0);
                        ctf.AddRGBPoint(MapPos(1.0), 1, 1, 1);
                        break;
                    }

                case "Plasma":
                    {
                        // Non-linear key positions for Plasma
                        ctf.AddRGBPoint(MapPos(p0), 0.00, 0.10, 0.12); // deep teal/navy
                        ctf.AddRGBPoint(MapPos(p1), 0.00, 0.50, 0.60); // cyan/teal
                        ctf.AddRGBPoint(MapPos(p2), 0.15, 0.20, 0.80); // blue
                        ctf.AddRGBPoint(MapPos(p3), 0.60, 0.10, 0.90); // magenta/purple
                        ctf.AddRGBPoint(MapPos(p4), 0.95, 0.30, 0.50); // pink
                        ctf.AddRGBPoint(MapPos(p5), 1.00, 0.70, 0.20); // orange-gold
                        ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00); // white
                        break;
                    }

                // Gives the same two stops as "Greyscale", so an unknown name still yields a
                // usable ramp.
                default:
                    // fallback to Greyscale
                    ctf.AddRGBPoint(MapPos(0), 0, 0, 0);
                    ctf.AddRGBPoint(MapPos(1), 1, 1, 1);
                    break;
            }

            // _color and the volume property both receive the newly built function, replacing
            // whatever colour function they held before.
            _color = ctf;
            _volumeProperty.SetColor(ctf);

            // This local function reads invert, maxScalar and span as they stand at call time, and
            // every call comes after the range adjustment and suffix check above. Example: min 10,
            // max 110, t 0.15 gives 25, or 95 when inverted.
            double MapPos(double t)
            {
                return invert ? maxScalar - t * span : minScalar + t * span;
            }
        }

        private void sldOpacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        /// <summary>
        /// Calls LoadFiles with no argument.
        /// </summary>
        private void tbDirectory_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // load tiff files based on prefix path
            LoadFiles();
        }

        /// <summary>
        /// Needs a stack to be loaded already. It gathers the image files beside that stack, asks
        /// EstimateSafeScaleAndSkip for a scale and a skip count, writes them into the scale and
        /// skip controls, and reports them in a dialog.
        /// </summary>
        private void SuggestOptimalValues_Click(object sender, RoutedEventArgs e)
        {
            // Any exception from directory access or from the estimate is shown in an error dialog
            // instead of leaving the handler.
            try
            {
                // A stack must be loaded first
                if (string.IsNullOrEmpty(currentLoadedPath))
                {
                    MessageBox.Show("Please load a stack first.", "No Path",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Use directory of the loaded stack file
                string folder = Directory.GetParent(currentLoadedPath).FullName;

                // Collect supported image types
                string[] exts = new[] { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" };
                // Files are sorted by full path so the estimate sees the same order on every run.
                // A file matching two patterns (on Windows "*.tif" also matches ".tiff") is listed
                // once.
                string[] files = exts.SelectMany(ext => Directory.GetFiles(folder, ext, SearchOption.TopDirectoryOnly))
                                     .Distinct(StringComparer.OrdinalIgnoreCase)
                                     .OrderBy(f => f)
                                     .ToArray();

                // Nothing is estimated or changed in the UI when the folder holds none of the
                // listed image types.
                if (files.Length == 0)
                {
                    MessageBox.Show("No image files found in the selected folder.", "Error",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // maxMegabytes is 1000 in this call. The returned scale is a fraction, shown and
                // stored as a whole percent by truncating, so 0.456 becomes 45.
                var (suggestedScale, suggestedSkip) = EstimateSafeScaleAndSkip(files, maxMegabytes: 1000);

                // Apply to UI controls
                updn2DScale.Value = (int)(suggestedScale * 100);
                // The skip count is written as returned. The dialog below truncates the scale the
                // same way, so it matches the scale control.
                updnSkipImages.Value = suggestedSkip;

                MessageBox.Show(
                    $"Suggested Scale: {(int)(suggestedScale * 100)}%\n" +
                    $"Suggested Skip: {suggestedSkip}",
                    "Suggested Values",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to suggest values:\n" + ex.Message, "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Records the chosen preset name and re-runs ChangeOpacity. The null checks make the
        /// handler return quietly if it fires before the VTK property or the combo box field has
        /// been assigned.
        /// </summary>
        private void cmbColourPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Must have VTK properties initialised
            if (_volumeProperty == null || cmbColourPreset == null)
                return;

            // A selection that is not a ComboBoxItem, including no selection at all, leaves the
            // current preset as it is.
            if (cmbColourPreset.SelectedItem is not ComboBoxItem item)
                return;

            // Falls back to "Greyscale" when the item has no content. Any " (inv)" suffix in the
            // item text passes through unchanged.
            _currentColourPreset = item.Content?.ToString() ?? "Greyscale";

            // Reapply opacity + transfer functions using the new colour preset
            ChangeOpacity();
        }

        private void BtnRefreshRender_Click(object sender, RoutedEventArgs e)
        {
            // LoadFiles runs with the text box path before LoadAndRenderTiffStack reads
            // currentLoadedPath, so if LoadFiles updates that field, the new path is the one
            // rendered.
            LoadFiles(tbDirectory.Text);
            LoadAndRenderTiffStack(currentLoadedPath);
        }

        private void sldOpacity_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only finalize when the user releases the thumb
                ChangeOpacity();
        }

        /// <summary>
        /// The preview form of the event arrives during tunnelling, before a control can mark the
        /// bubbling button-up event as handled.
        /// </summary>
        private void sldOpacity_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only finalize when the user releases the thumb
                ChangeOpacity();
        }
        /// <summary>
        /// While linked, the colour range copies the opacity range and is locked. Unchecking only
        /// unlocks rsColour and leaves it at the copied values. ChangeOpacity runs in both cases.
        /// </summary>
        private void chkMapColorToOpacity_Click(object sender, RoutedEventArgs e)
        {
            // If chkMapColorToOpacity is checked, rsColour follows rsOpacity and is disabled
            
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
            ChangeOpacity();
        }

        private void rsOpacity_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Keeps the colour range following the opacity range while they are linked, so
            // ChangeOpacity sees matching ranges.
            if (chkMapColorToOpacity.IsChecked.Value)
            {
                rsColour.RangeStart = rsOpacity.RangeStart;
                rsColour.RangeEnd = rsOpacity.RangeEnd;
            }
                ChangeOpacity();
        }

        private void rsColour_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The null-conditional and the "== true" test treat a missing checkbox or an
            // indeterminate state as unlinked. In that case the colour slider drives window/level
            // through ApplyWindowLevel, not ChangeOpacity.
            if (chkMapColorToOpacity?.IsChecked == true)
                ChangeOpacity();
            else ApplyWindowLevel();
        }

        private void chkMapColorToOpacity_Unchecked(object sender, RoutedEventArgs e)
        {
            // Unlike the Click handler, this handler only sets the enabled state and does not copy
            // ranges or re-render.
            rsColour.IsEnabled = true;
        }

        private void chkMapColorToOpacity_Checked(object sender, RoutedEventArgs e)
        {
            rsColour.IsEnabled = false;
        }

        private void chkScaleBar_Checked(object sender, RoutedEventArgs e)
        {
            // The scale bar is created or updated before Render, so it appears in the same frame.
            // The null-conditional calls skip rendering when no render window exists.
            CreateOrUpdateScaleBar();
            RenderWindow?.RenderWindow?.Render();
        }

        private void chkScaleBar_Unchecked(object sender, RoutedEventArgs e)
        {
            // Removes the scale bar, then re-renders so it disappears at once.
            RemoveScaleBar();
            RenderWindow?.RenderWindow?.Render();
        }

        private void rsCrop_RangeChanged(object sender, Syncfusion.Windows.Controls.Input.RangeStartChagedEventArgs e)
        {
            // Handles movement of the start thumb. Cropping is applied first, then the measurement
            // plane is chosen with isStart true, then live settings are marked as changed.
            ApplyCroppingFromSliders();
            UpdateMeasurementPlaneFromCrop(sender, isStart: true);
            MarkLiveSettingsDirty();
        }

        private void rsCrop_RangeChanged(object sender, Syncfusion.Windows.Controls.Input.RangeEndChagedEventArgs e)
        {
            // The end-thumb counterpart of the handler above. It differs only in passing isStart
            // false, which selects the Max side of the plane.
            ApplyCroppingFromSliders();
            UpdateMeasurementPlaneFromCrop(sender, isStart: false);
            MarkLiveSettingsDirty();
        }

        /// <summary>
        /// Whenever a crop slider moves, decide which plane and side (min/max)
        /// and update the Plane ComboBox so that subsequent draws use it.
        /// </summary>
        private void UpdateMeasurementPlaneFromCrop(object sender, bool isStart)
        {
            // Z sliders -> XY plane corresponds to low/high Z
            if (sender == rsCropZ)
            {
                _lastCropPlane = MeasurementPlane.XY;
                _lastCropUseMinSide = isStart; // trim from Z=min => use Min
            }
            // Y sliders -> XZ plane at low/high Y
            else if (sender == rsCropY)
            {
                _lastCropPlane = MeasurementPlane.XZ;
                _lastCropUseMinSide = isStart; // trim from Y=min => use Min
            }
            // X sliders -> YZ plane at low/high X
            else if (sender == rsCropX)
            {
                _lastCropPlane = MeasurementPlane.YZ;
                _lastCropUseMinSide = isStart; // trim from X=min => use Min
            }

            // A sender other than the three crop sliders leaves _lastCropPlane and
            // _lastCropUseMinSide unchanged, and the plane they already hold is selected again.
            SetCurrentPlane(_lastCropPlane);
        }

        /// <summary>
        /// Set cmbPlane selection in a way that matches GetSelectedPlane():
        /// Tag strings are "XY_Min", "XY_Max", "XZ_Min", "XZ_Max", "YZ_Min", "YZ_Max", "Free3D".
        /// </summary>
        private void SetCurrentPlane(MeasurementPlane plane)
        {
            // The side comes from the _lastCropUseMinSide field, not from a parameter, so it must
            // be set before this call. Example: XZ with the field false gives "XZ_Max".
            string tagValue;

            if (plane == MeasurementPlane.Free3D)
            {
                tagValue = "Free3D";
            }
            
            else
            {
                string side = _lastCropUseMinSide ? "Min" : "Max";
                // e.g. XY + Min => "XY_Min"
                tagValue = plane.ToString() + "_" + side;
            }

            // The foreach cast requires every item in cmbPlane to be a ComboBoxItem. The tag match
            // ignores case, and if no tag matches, the current selection stays as it is.
            foreach (ComboBoxItem item in cmbPlane.Items)
            {
                if (item.Tag is string tagStr &&
                    string.Equals(tagStr, tagValue, StringComparison.OrdinalIgnoreCase))
                {
                    cmbPlane.SelectedItem = item;
                    break;
                }
            }
        }
        /// <summary>
        /// Converts the six crop percentages into world planes from the bounds of the main mapper's
        /// input. It then turns cropping off everywhere when all three axes are at 0 to 100, and
        /// otherwise crops the main volume and every extra layer.
        /// </summary>
        private void ApplyCroppingFromSliders()
        {
            if (_volume == null)
                return;

            // Main layer (Layers[0]) ────────────────────────────────────────
            vtkSmartVolumeMapper mainMapper = _volume.GetMapper() as vtkSmartVolumeMapper;
            if (mainMapper == null)
                return;

            vtkImageData img = mainMapper.GetInput();
            if (img == null)
                return;

            // VTK returns bounds in the order xmin, xmax, ymin, ymax, zmin, zmax.
            double[] bounds = img.GetBounds();
            double xmin = bounds[0], xmax = bounds[1];
            double ymin = bounds[2], ymax = bounds[3];
            double zmin = bounds[4], zmax = bounds[5];

            // A missing slider counts as the full 0 to 100 percent on its axis.
            double cropXMinPct = rsCropX?.RangeStart ?? 0.0;
            double cropXMaxPct = rsCropX?.RangeEnd ?? 100.0;
            double cropYMinPct = rsCropY?.RangeStart ?? 0.0;
            double cropYMaxPct = rsCropY?.RangeEnd ?? 100.0;
            double cropZMinPct = rsCropZ?.RangeStart ?? 0.0;
            double cropZMaxPct = rsCropZ?.RangeEnd ?? 100.0;

            // Example: x bounds 0 to 200 with a slider at 25 to 75 give xStart 50 and xEnd 150.
            double xStart = xmin + (cropXMinPct / 100.0) * (xmax - xmin);
            double xEnd = xmin + (cropXMaxPct / 100.0) * (xmax - xmin);
            double yStart = ymin + (cropYMinPct / 100.0) * (ymax - ymin);
            double yEnd = ymin + (cropYMaxPct / 100.0) * (ymax - ymin);
            double zStart = zmin + (cropZMinPct / 100.0) * (zmax - zmin);
            double zEnd = zmin + (cropZMaxPct / 100.0) * (zmax - zmin);

            // Swapping keeps each pair ascending, even if a slider reports a start greater than
            // its end.
            if (xEnd < xStart) { var t = xStart; xStart = xEnd; xEnd = t; }
            if (yEnd < yStart) { var t = yStart; yStart = yEnd; yEnd = t; }
            if (zEnd < zStart) { var t = zStart; zStart = zEnd; zEnd = t; }

            // The world crop is stored even when it covers the full volume, so the fields always
            // reflect the latest slider state.
            _cropXMinWorld = xStart;
            _cropXMaxWorld = xEnd;
            _cropYMinWorld = yStart;
            _cropYMaxWorld = yEnd;
            _cropZMinWorld = zStart;
            _cropZMaxWorld = zEnd;

            // A slider counts as full when both ends are within 0.001 of 0 and 100. For example, a
            // start of 0.0005 still counts as uncropped.
            bool xFull = Math.Abs(cropXMinPct - 0.0) < 0.001 && Math.Abs(cropXMaxPct - 100.0) < 0.001;
            bool yFull = Math.Abs(cropYMinPct - 0.0) < 0.001 && Math.Abs(cropYMaxPct - 100.0) < 0.001;
            bool zFull = Math.Abs(cropZMinPct - 0.0) < 0.001 && Math.Abs(cropZMaxPct - 100.0) < 0.001;

            if (xFull && yFull && zFull)
            {
                mainMapper.CroppingOff();
                // The loop starts at index 1. The main layer's cropping is switched through
                // _volume's mapper above.
                for (int i = 1; i < Layers.Count; i++)
                {
                    Layers[i].Mapper?.CroppingOff();
                    Layers[i].Mapper?.Modified();
                }
            }
            else
            {
                mainMapper.CroppingOn();
                mainMapper.SetCroppingRegionPlanes(_cropXMinWorld, _cropXMaxWorld, _cropYMinWorld, _cropYMaxWorld, _cropZMinWorld, _cropZMaxWorld);

                // Extra layers get the percentages, not the main layer's world planes, so a layer
                // with different bounds is cropped by the same fraction of its own extent.
                ApplySharedCropToExtraLayersFromPercent(
                    cropXMinPct, cropXMaxPct,
                    cropYMinPct, cropYMaxPct,
                    cropZMinPct, cropZMaxPct);

                mainMapper.Modified();

                RenderWindow?.RenderWindow?.Render();
            }

            // Runs for both branches, so turning cropping off is also shown right away.
            RenderWindow?.RenderWindow?.Render();
        }

        /// <summary>
        /// Orders each percentage pair, then for every layer after index 0 converts the percentages
        /// against that layer's bounds and turns its cropping on. This method never switches
        /// cropping off; the full-range case is handled by the caller.
        /// </summary>
        private void ApplySharedCropToExtraLayersFromPercent(
            double xStartPct, double xEndPct,
            double yStartPct, double yEndPct,
            double zStartPct, double zEndPct)
        {
            if (xEndPct < xStartPct) { double t = xEndPct; xEndPct = xStartPct; xStartPct = t; }
            if (yEndPct < yStartPct) { double t = yEndPct; yEndPct = yStartPct; yStartPct = t; }
            if (zEndPct < zStartPct) { double t = zEndPct; zEndPct = zStartPct; zStartPct = t; }

            for (int i = 1; i < Layers.Count; i++)
            {
                var vl = Layers[i];
                // Null layers, layers without a mapper and mappers without input are skipped
                // without stopping the loop.
                if (vl?.Mapper == null) continue;

                vtkImageData img = vl.Mapper.GetInput();
                if (img == null) continue;

                double[] b = img.GetBounds();
                double xmin = b[0], xmax = b[1];
                double ymin = b[2], ymax = b[3];
                double zmin = b[4], zmax = b[5];

                double xStart = xmin + (xStartPct / 100.0) * (xmax - xmin);
                double xEnd = xmin + (xEndPct / 100.0) * (xmax - xmin);
                double yStart = ymin + (yStartPct / 100.0) * (ymax - ymin);
                double yEnd = ymin + (yEndPct / 100.0) * (ymax - ymin);
                double zStart = zmin + (zStartPct / 100.0) * (zmax - zmin);
                double zEnd = zmin + (zEndPct / 100.0) * (zmax - zmin);

                // This second swap only matters if a layer's bounds are reversed, because the
                // percentages were already put in order above.
                if (xEnd < xStart) { var t = xStart; xStart = xEnd; xEnd = t; }
                if (yEnd < yStart) { var t = yStart; yStart = yEnd; yEnd = t; }
                if (zEnd < zStart) { var t = zStart; zStart = zEnd; zEnd = t; }

                vl.Mapper.CroppingOn();
                vl.Mapper.SetCroppingRegionPlanes(xStart, xEnd, yStart, yEnd, zStart, zEnd);
                vl.Mapper.Modified();
            }
        }

        /// <summary>
        /// Builds six axis-aligned planes through the given world bounds, with a normal of −1 at
        /// each minimum and +1 at each maximum. It sets them as the clipping planes of every layer
        /// after index 0.
        /// </summary>
        private void ApplySharedCropToExtraLayersFromWorldBounds(
            double xMinWorld, double xMaxWorld,
            double yMinWorld, double yMaxWorld,
            double zMinWorld, double zMaxWorld)
        {
            var normals = vtkDoubleArray.New();
            normals.SetNumberOfComponents(3);

            var points = vtkPoints.New();

            // Only the coordinate along the normal places an axis-aligned plane, so the other two
            // point coordinates are left at 0.
            normals.InsertNextTuple3(-1, 0, 0); points.InsertNextPoint(xMinWorld, 0, 0);
            normals.InsertNextTuple3(1, 0, 0); points.InsertNextPoint(xMaxWorld, 0, 0);

            normals.InsertNextTuple3(0, -1, 0); points.InsertNextPoint(0, yMinWorld, 0);
            normals.InsertNextTuple3(0, 1, 0); points.InsertNextPoint(0, yMaxWorld, 0);

            normals.InsertNextTuple3(0, 0, -1); points.InsertNextPoint(0, 0, zMinWorld);
            normals.InsertNextTuple3(0, 0, 1); points.InsertNextPoint(0, 0, zMaxWorld);

            // The same _sharedClipPlanes instance is given to every extra layer in the loop below.
            _sharedClipPlanes.SetNormals(normals);
            _sharedClipPlanes.SetPoints(points);

            for (int i = 1; i < Layers.Count; i++)
            {
                var vl = Layers[i];
                vl.Mapper?.SetClippingPlanes(_sharedClipPlanes);
                vl.Mapper?.Modified();
            }
        }

        /// <summary>
        /// Returns null if the host, its render window or the renderer collection is missing.
        /// Otherwise it returns only the first renderer.
        /// </summary>
        private vtkRenderer GetRendererSafe()
        {
            return RenderWindow?.RenderWindow?.GetRenderers()?.GetFirstRenderer();
        }

        /// <summary>
        /// The renderer is looked up and cached in _renderer first, and nothing is built if there
        /// is none. The layer joins Layers even when hidden, but its volume is added to the
        /// renderer only when visible.
        /// </summary>
        private void AddLayer(vtkImageData img, string name)
        {
            _renderer = GetRendererSafe();
            if (_renderer == null) return;

            var layer = BuildLayer(img, name);
            Layers.Add(layer);

            if (layer.IsVisible)
                _renderer.AddVolume(layer.Volume);

            // Runs after Layers.Add, so the crop, sampling quality and lighting reach the new
            // layer along with the existing ones.
            ApplyCroppingFromSliders();
            ApplyVolumeSamplingQuality(_currentQualityPreset);
            ApplyLightingFromUI();

            // Resets the camera clipping range, then renders, so the new volume is not cut by the
            // old near and far planes.
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }

        /// <summary>
        /// Returns without changes unless the layer has a property, an opacity function and a
        /// mapper.
        /// </summary>
        private void ApplyLayerAppearance(VolumeLayer layer)
        {
            if (layer?.Property == null || layer.OpacityTf == null || layer.Mapper == null) return;

            // The overall opacity is clamped to [0, 1]. Example: lo 50, hi 150, overall 0.8 give
            // points (0, 0), (50, 0), (100, 0.2), (150, 0.8) and (255, 0.8), so values up to lo
            // are transparent.
            double overall = Math.Max(0.0, Math.Min(1.0, layer.OverallOpacity));
            double lo = Math.Min(layer.OpacityLow, layer.OpacityHigh);
            double hi = Math.Max(layer.OpacityLow, layer.OpacityHigh);

            // Clearing first keeps points from earlier calls out of the new ramp. The end points
            // stay fixed at scalars 0 and 255 whatever the layer's data range.
            layer.OpacityTf.RemoveAllPoints();
            layer.OpacityTf.AddPoint(0, 0.0);
            layer.OpacityTf.AddPoint(lo, 0.0);
            layer.OpacityTf.AddPoint((lo + hi) * 0.5, 0.25 * overall);
            layer.OpacityTf.AddPoint(hi, 1.00 * overall);
            layer.OpacityTf.AddPoint(255, 1.00 * overall);
            layer.Property.SetScalarOpacity(layer.OpacityTf);

            // Colour tf
            double cLo = Math.Min(layer.ColorLow, layer.ColorHigh);
            // The colour range is put in ascending order, and a null ColorMap falls back to
            // "Greyscale" before BuildColourPreset runs.
            double cHi = Math.Max(layer.ColorLow, layer.ColorHigh);
            var ctf = BuildColourPreset(layer.ColorMap ?? "Greyscale", cLo, cHi);


            // Each call builds a new colour function for the layer instead of editing the previous
            // one.
            layer.Property.SetColor(ctf);

            // Mode
            if (layer.RenderMode == LayerRenderMode.MIP)
                layer.Mapper.SetBlendModeToMaximumIntensity();
            else
                layer.Mapper.SetBlendModeToComposite();

            // Marks the property and mapper as modified but does not render; the caller renders.
            layer.Property.Modified();
            layer.Mapper.Modified();
        }

        /// <summary>
        /// Uses the same stops and range rules as ApplyColourPreset but only returns the function,
        /// with no property guard and nothing stored. Because EndsWith is called on presetName, a
        /// null name throws.
        /// </summary>
        private vtkColorTransferFunction BuildColourPreset(string presetName, double minScalar, double maxScalar)
        {
            var ctf = vtkColorTransferFunction.New();

            if (maxScalar <= minScalar)
                maxScalar = minScalar + 1.0;

            double span = maxScalar - minScalar;
            bool invert = false;

            if (presetName.EndsWith(" (inv)", StringComparison.OrdinalIgnoreCase))
            {
                invert = true;
                presetName = presetName.Substring(0, presetName.Length - " (inv)".Length);
            }

            double p0 = 0.0, p1 = 0.15, p2 = 0.30, p3 = 0.45, p4 = 0.60, p5 = 0.78, p6 = 1.0;

            // Names match exactly and with case. An unknown name gives the greyscale default.
            switch (presetName)
            {
                case "Greyscale":
                    ctf.AddRGBPoint(MapPos(0.0), 0, 0, 0);
                    ctf.AddRGBPoint(MapPos(1.0), 1, 1, 1);
                    break;

                case "Hot Metal":
                    ctf.AddRGBPoint(MapPos(0.0), 0, 0, 0);
                    ctf.AddRGBPoint(MapPos(0.4), 1.0, 0.3, 0.0);
                    ctf.AddRGBPoint(MapPos(1.0), 1.0, 1.0, 0.0);
                    break;

                case "Cool-warm":
                    ctf.AddRGBPoint(MapPos(0.0), 0.0, 0.2, 0.8);
                    ctf.AddRGBPoint(MapPos(0.5), 0.9, 0.9, 0.9);
                    ctf.AddRGBPoint(MapPos(1.0), 0.8, 0.2, 0.0);
                    break;

                case "Bone":
                    ctf.AddRGBPoint(MapPos(0.0), 0, 0, 0);
                    ctf.AddRGBPoint(MapPos(0.5), 0.7, 0.7, 0.7);
                    ctf.AddRGBPoint(MapPos(1.0), 1.0, 1.0, 1.0);
                    break;

                case "Glow":
                    ctf.AddRGBPoint(MapPos(p0), 0.00, 0.02, 0.08);
                    ctf.AddRGBPoint(MapPos(p1), 0.00, 0.30, 0.60);
                    ctf.AddRGBPoint(MapPos(p2), 0.00, 0.60, 0.40);
                    ctf.AddRGBPoint(MapPos(p3), 0.10, 0.85, 0.10);
                    ctf.AddRGBPoint(MapPos(p4), 0.80, 0.90, 0.10);
                    ctf.AddRGBPoint(MapPos(p5), 1.00, 0.95, 0.40);
                    ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00);
                    break;

                case "Gold":
                    ctf.AddRGBPoint(MapPos(p0), 0.05, 0.00, 0.02);
                    ctf.AddRGBPoint(MapPos(p1), 0.35, 0.00, 0.10);
                    ctf.AddRGBPoint(MapPos(p2), 0.75, 0.10, 0.10);
                    ctf.AddRGBPoint(MapPos(p3), 0.95, 0.35, 0.10);
                    ctf.AddRGBPoint(MapPos(p4), 1.00, 0.75, 0.20);
                    ctf.AddRGBPoint(MapPos(p5), 1.00, 0.90, 0.60);
                    ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00);
                    break;

                case "Fire Ice":
                    ctf.AddRGBPoint(MapPos(p0), 0.02, 0.05, 0.10);
                    ctf.AddRGBPoint(MapPos(p1), 0.00, 0.30, 0.60);
                    ctf.AddRGBPoint(MapPos(p2), 0.40, 0.00, 0.70);
                    ctf.AddRGBPoint(MapPos(p3), 0.85, 0.00, 0.65);
                    ctf.AddRGBPoint(MapPos(p4), 0.95, 0.35, 0.10);
                    ctf.AddRGBPoint(MapPos(p5), 1.00, 0.75, 0.20);
                    ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00);
                    break;

                case "Infrared":
                    ctf.AddRGBPoint(MapPos(p0), 0.02, 0.00, 0.00);
                    ctf.AddRGBPoint(MapPos(p1), 0.30, 0.00, 0.00);
                    ctf.AddRGBPoint(MapPos(p2), 0.70, 0.05, 0.00);
                    ctf.AddRGBPoint(MapPos(p3), 0.95, 0.25, 0.05);
                    ctf.AddRGBPoint(MapPos(p4), 1.00, 0.60, 0.10);
                    ctf.AddRGBPoint(MapPos(p5), 1.00, 0.90, 0.50);
                    ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00);
                    break;

                case "High Contrast":
                    ctf.AddRGBPoint(MapPos(0.0), 0, 0, 0);
                    ctf.AddRGBPoint(MapPos(0.5), 0, 1, 0);
                    ctf.AddRGBPoint(MapPos(1.0), 1, 1, 1);
                    break;

                case "Plasma":
                    ctf.AddRGBPoint(MapPos(p0), 0.00, 0.10, 0.12);
                    ctf.AddRGBPoint(MapPos(p1), 0.00, 0.50, 0.60);
                    ctf.AddRGBPoint(MapPos(p2), 0.15, 0.20, 0.80);
                    ctf.AddRGBPoint(MapPos(p3), 0.60, 0.10, 0.90);
                    ctf.AddRGBPoint(MapPos(p4), 0.95, 0.30, 0.50);
                    ctf.AddRGBPoint(MapPos(p5), 1.00, 0.70, 0.20);
                    ctf.AddRGBPoint(MapPos(p6), 1.00, 1.00, 1.00);
                    break;

                default:
                    ctf.AddRGBPoint(MapPos(0), 0, 0, 0);
                    ctf.AddRGBPoint(MapPos(1), 1, 1, 1);
                    break;
            }

            return ctf;

            double MapPos(double t)
            {
                // Same mapping as in ApplyColourPreset. Example: min 0, max 255, inverted, t 0.4
                // gives 153.
                return invert ? maxScalar - t * span : minScalar + t * span;
            }
        }
    }
}
