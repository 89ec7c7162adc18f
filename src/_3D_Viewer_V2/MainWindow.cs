/*
 * Stores viewer options in the application settings and runs an advanced transfer-function editor
 * against the loaded volume. LoadSettings copies the stored values into whichever controls exist.
 * Only when a volume is already loaded does it push spacing, colour and background presets, field
 * of view, the orientation cube and the scale bar into the live scene. SaveSettings writes the
 * controls back and persists them. The editor button opens one non-modal editor, seeded from the
 * opacity slider range and the current colour preset. Its change events are debounced by a timer,
 * then turned into fresh VTK opacity and colour functions on the volume property, and the range
 * sliders are aligned to the applied points.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Syncfusion.Windows.Shared;
using Kitware.mummy.Runtime;
using Kitware.VTK;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Drawing;
using Bitmap = System.Drawing.Bitmap;
using Point = System.Windows.Point;
using SDPoint = System.Drawing.Point;
using System.Windows.Forms.Integration;
using System.Diagnostics.Eventing.Reader;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Documents;
using Path = System.IO.Path;
using WF = System.Windows.Forms;
using System.Drawing.Imaging;
using Emgu.CV;
using System.Windows.Input;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using WindowState = System.Windows.WindowState;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Editor currently shown, or null once it has closed; the button reuses it while it is
        /// visible instead of opening a second editor.
        /// </summary>
        private AdvancedTransferFunctionWindow _advancedTransferWindow;
        /// <summary>
        /// Last preset received from or applied by the editor; reopening the editor starts from it,
        /// so edits survive closing the window.
        /// </summary>
        private AdvancedTransferFunctionPreset _advancedTransferPreset;
        /// <summary>
        /// Newest preset waiting for the debounce timer; each change overwrites it, so only the
        /// latest one is applied, and the tick clears it.
        /// </summary>
        private AdvancedTransferFunctionPreset _pendingAdvancedTransferPreset;
        /// <summary>
        /// Created on the first change; restarting it on every change means a burst of edits
        /// produces one apply 55 ms after the last edit.
        /// </summary>
        private DispatcherTimer _advancedTransferTimer;

        /// <summary>
        /// Every control is null-checked, so a control that does not exist simply skips its value;
        /// everything runs inside one try, so an exception stops the remaining settings from being
        /// applied and is only written to debug output.
        /// </summary>
        public void LoadSettings()
        {
            try
            {
                var s = _3D_Viewer_V2.Properties.Settings.Default;

                // A blank stored directory leaves both the textbox and currentLoadedPath as they
                // were.
                if (!string.IsNullOrWhiteSpace(s.Directory))
                {
                    tbDirectory.Text = s.Directory;
                    currentLoadedPath = s.Directory;   // keep path state in sync
                }

                if (updn2DScale != null) updn2DScale.Value = s.Resize;
                if (updn2DXYVoxel != null) updn2DXYVoxel.Value = s.XYVoxel;
                if (updn2DZVoxel != null) updn2DZVoxel.Value = s.ZVoxel;
                if (updnSkipImages != null) updnSkipImages.Value = s.Skips;

                // Store camera settings (the actual camera is created per loaded volume)
                if (updnCameraFov != null) updnCameraFov.Value = s.FOV;
                if (updnCameraPadding != null) updnCameraPadding.Value = s.CameraPadding;
                if (chkAutoFrame != null) chkAutoFrame.IsChecked = s.AutoFrame;

                // Load section processing settings (UI values now, but NOT applied to _volume until Load/Refresh)
                if (chkGaussian != null) chkGaussian.IsChecked = s.Gaussian;
                if (updnGaussianSigma != null) updnGaussianSigma.Value = s.GaussianSigma;
                if (chkInvert != null) chkInvert.IsChecked = s.Invert;
                if (chkNormalize != null) chkNormalize.IsChecked = s.Normalise;
                if (chkMedian != null) chkMedian.IsChecked = s.Median;
                if (updnMedianKernel != null) updnMedianKernel.Value = (long)s.MedianKernel;
                if (chkSharpen != null) chkSharpen.IsChecked = s.SharpenEdges;
                if (chkFastStampPreview != null) chkFastStampPreview.IsChecked = s.MovieMakerFastPreview;
                // Only a positive stored frame rate is applied, so a stored zero keeps the
                // control's current value.
                if (updnExportFps != null && s.MovieMakerFPS > 0) updnExportFps.Value = (int)s.MovieMakerFPS;
                // Stored indexes are checked against the item count, so an out-of-range index
                // leaves the current selection in place instead of being assigned.
                if (cbExportResolution != null && s.MovieMakerResolutionIndex >= 0 && s.MovieMakerResolutionIndex < cbExportResolution.Items.Count)
                {
                    cbExportResolution.SelectedIndex = s.MovieMakerResolutionIndex;
                }

// Advanced settings
if (chkIgnoreQuality != null) chkIgnoreQuality.IsChecked = s.IgnoreQuality;
if (chkMapColorToOpacity != null) chkMapColorToOpacity.IsChecked = s.MapColour;
// Only the slider bounds are restored here; the selected start and end within them are not part of
// the stored settings.
if (rsOpacity != null)
{
    rsOpacity.Minimum = s.OpacityMin;
    rsOpacity.Maximum = s.OpacityMax;
}

if (rsColour != null)
{
    rsColour.Minimum = s.ColourMin;
    rsColour.Maximum = s.ColourMax;
}

if (cmbColourPreset != null && s.ColourPresetIndex >= 0 && s.ColourPresetIndex < cmbColourPreset.Items.Count)
{
    cmbColourPreset.SelectedIndex = s.ColourPresetIndex;
}

if (cmbBackColour != null && s.BackColourIndex >= 0 && s.BackColourIndex < cmbBackColour.Items.Count)
{
    cmbBackColour.SelectedIndex = s.BackColourIndex;
}

if (cmbInteractionQuality != null && s.QualityMoving >= 0 && s.QualityMoving < cmbInteractionQuality.Items.Count)
{
    cmbInteractionQuality.SelectedIndex = s.QualityMoving;
}

if (cmbQuality != null && s.QualityStill >= 0 && s.QualityStill < cmbQuality.Items.Count)
{
    cmbQuality.SelectedIndex = s.QualityStill;
}

if (chkOrientationCube != null) chkOrientationCube.IsChecked = s.ShowOrientationCube;
if (chkScaleBar != null) chkScaleBar.IsChecked = s.ShowScaleBar;
if (chxExportImageswhenLoading != null) chxExportImageswhenLoading.IsChecked = s.SaveImagesOnLoad;

                // Apply UI-driven settings immediately if a volume is already loaded
                if (_volume != null)
                {
                    // Everything from here down touches the live scene and is skipped when no
                    // volume is loaded; the values still sit in the controls for the next Load or
                    // Refresh.
                    ApplySpacingFromControls();

// Match the existing UI behaviour: map colour to opacity locks the colour sliders.
if (chkMapColorToOpacity != null && rsOpacity != null && rsColour != null)
{
    // When colour follows opacity, the colour range is copied from the opacity range and locked,
    // so the two cannot drift apart.
    if (chkMapColorToOpacity.IsChecked == true)
    {
        rsColour.RangeStart = rsOpacity.RangeStart;
        rsColour.RangeEnd = rsOpacity.RangeEnd;
        rsColour.IsEnabled = false;
    }
    else
    {
        rsColour.IsEnabled = true;
    }
}

                    // Preset + background preview
                    try
                    {
                        // With no ComboBoxItem selected nothing happens; otherwise a null item
                        // content falls back to "Greyscale" before ChangeOpacity is called with
                        // the updated preset name.
                        if (cmbColourPreset.SelectedItem is not ComboBoxItem cpItem) { /* nothing selected yet */ }
                        else
                        {
                            _currentColourPreset = cpItem.Content?.ToString() ?? "Greyscale";
                            ChangeOpacity();
                        }
                    }
                    catch { }

                    try
                    {
                        if (cmbBackColour != null && cmbBackColour.SelectedItem is ComboBoxItem bgItem)
                        {
                            // A null item content falls back to "Black", and ChangeBackground
                            // receives that name.
                            _currentBackColourPreset = bgItem.Content?.ToString() ?? "Black";
                            ChangeBackground(_currentBackColourPreset);
                        }
                    }
                    catch { }

                    if (_renderer != null)
                    {
                        try
                        {
                            // FOV (safe)
                            var cam = _renderer.GetActiveCamera();
                            // Uses the stored FOV rather than the control value; only values
                            // strictly between 0 and 180 are applied, so 0 or 180 leaves the
                            // camera angle unchanged. The clipping range is reset afterwards.
                            double fov = s.FOV;
                            if (fov > 0 && fov < 180) cam.SetViewAngle(fov);

                            _renderer.ResetCameraClippingRange();
                        }
                        catch { }
                    }

                    if (_orientationWidget != null && chkOrientationCube != null)
                    {
                        // The cube is switched on or off to match the checkbox.
                        if (chkOrientationCube.IsChecked == true) _orientationWidget.EnabledOn();
                        else _orientationWidget.EnabledOff();
                    }

                    // Scale bar: recreate cleanly after loading new settings
                    if (chkScaleBar != null && chkScaleBar.IsChecked == true)
                    {
                        // The scale bar is only recreated when the box is checked; an unchecked
                        // box changes nothing here.
                        try { CreateOrUpdateScaleBar(); } catch { }
                    }

                    // IMPORTANT: do NOT auto-load or auto-resize the directory here.
                    // Directory changes only take effect on Load or Refresh.
                    try { RenderWindow?.RenderWindow?.Render(); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Failures surface only in debug output; the user sees no message.
                Debug.WriteLine("LoadSettings failed: " + ex);
            }
        }


        /// <summary>
        /// Requires every checkbox to be definitely checked or unchecked and every up-down control
        /// to hold a value, because .Value on an empty nullable throws before Save is reached, and
        /// then nothing is persisted.
        /// </summary>
        public void SaveSettings()
                        {
                                _3D_Viewer_V2.Properties.Settings.Default.IgnoreQuality = chkIgnoreQuality.IsChecked.Value;

                                 _3D_Viewer_V2.Properties.Settings.Default.Directory = tbDirectory.Text;
                                 _3D_Viewer_V2.Properties.Settings.Default.Resize = updn2DScale.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.XYVoxel = updn2DXYVoxel.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.ZVoxel = updn2DZVoxel.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.Skips = updnSkipImages.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.FOV = updnCameraFov.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.CameraPadding = updnCameraPadding.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.AutoFrame = chkAutoFrame.IsChecked.Value;

                                 // Save Section Processing Settings (UI values)
                                 _3D_Viewer_V2.Properties.Settings.Default.Gaussian = chkGaussian.IsChecked.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.GaussianSigma = updnGaussianSigma.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.Invert = chkInvert.IsChecked.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.Normalise = chkNormalize.IsChecked.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.Median = chkMedian.IsChecked.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.MedianKernel = updnMedianKernel.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.SharpenEdges = chkSharpen.IsChecked.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.MovieMakerFastPreview = chkFastStampPreview.IsChecked.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.MovieMakerFPS = updnExportFps.Value.Value;
                                 _3D_Viewer_V2.Properties.Settings.Default.MovieMakerResolutionIndex = cbExportResolution.SelectedIndex;

                                // Save Advanced Settings
                                _3D_Viewer_V2.Properties.Settings.Default.MapColour = chkMapColorToOpacity.IsChecked.Value;
            // Only the slider bounds are saved, mirroring LoadSettings; the selected ranges are
            // not stored.
            _3D_Viewer_V2.Properties.Settings.Default.OpacityMin = rsOpacity.Minimum;
            _3D_Viewer_V2.Properties.Settings.Default.OpacityMax = rsOpacity.Maximum;
            _3D_Viewer_V2.Properties.Settings.Default.ColourMin = rsColour.Minimum;
            _3D_Viewer_V2.Properties.Settings.Default.ColourMax = rsColour.Maximum;
            _3D_Viewer_V2.Properties.Settings.Default.ColourPresetIndex = cmbColourPreset.SelectedIndex;
            _3D_Viewer_V2.Properties.Settings.Default.BackColourIndex = cmbBackColour.SelectedIndex;
            _3D_Viewer_V2.Properties.Settings.Default.QualityMoving = cmbInteractionQuality.SelectedIndex;
            _3D_Viewer_V2.Properties.Settings.Default.QualityStill = cmbQuality.SelectedIndex;
            _3D_Viewer_V2.Properties.Settings.Default.ShowOrientationCube = chkOrientationCube.IsChecked.Value;
            _3D_Viewer_V2.Properties.Settings.Default.ShowScaleBar = chkScaleBar.IsChecked.Value;
            _3D_Viewer_V2.Properties.Settings.Default.SaveImagesOnLoad = chxExportImageswhenLoading.IsChecked.Value;


            // Nothing is persisted until this call; the assignments above only change the
            // in-memory settings object.
            _3D_Viewer_V2.Properties.Settings.Default.Save();
        }

        private void btnAdvancedTransferFunction_Click(object sender, RoutedEventArgs e)
        {
            // The editor needs both the volume property and the mapper, so it refuses to open
            // until a volume has been loaded.
            if (_volumeProperty == null || _volumeMapper == null)
            {
                MessageBox.Show("Load a volume first.", "Advanced transfer function", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // If already open, just bring it forward.
            if (_advancedTransferWindow != null)
            {
                try
                {
                    // A visible editor is just brought to the front. A hidden one falls through
                    // and is replaced by a new window, and an exception while checking also
                    // discards the old reference.
                    if (_advancedTransferWindow.IsVisible)
                    {
                        _advancedTransferWindow.Activate();
                        return;
                    }
                }
                catch
                {
                    _advancedTransferWindow = null;
                }
            }

            // Seeding happens only the first time; later openings start from the last edited
            // preset.
            if (_advancedTransferPreset == null)
            {
                _advancedTransferPreset = CreateInitialAdvancedTransferPreset();
            }

            // Setting Owner keeps the editor above the main window and minimises it along with the
            // main window.
            _advancedTransferWindow = new AdvancedTransferFunctionWindow(_advancedTransferPreset)
            {
                Owner = this
            };

            _advancedTransferWindow.TransferFunctionChanged += AdvancedTransferWindow_TransferFunctionChanged;
            // On close the handler is detached and the field cleared, so the next click builds a
            // fresh window instead of touching a closed one.
            _advancedTransferWindow.Closed += (_, __) =>
            {
                if (_advancedTransferWindow != null)
                {
                    try { _advancedTransferWindow.TransferFunctionChanged -= AdvancedTransferWindow_TransferFunctionChanged; }
                    catch { }
                }
                _advancedTransferWindow = null;
            };

            _advancedTransferWindow.Show();
        }

        /// <summary>
        /// Builds an opacity step from the opacity slider range, assuming scalars 0 to 255. For
        /// example, a range of 50 to 200 gives the points (0,0), (50,0), (200,1) and (255,1). An
        /// empty or reversed range such as 100 to 100 is widened to 100 to 101.
        /// </summary>
        private AdvancedTransferFunctionPreset CreateInitialAdvancedTransferPreset()
        {
            double low = rsOpacity != null ? rsOpacity.RangeStart : 0;
            double high = rsOpacity != null ? rsOpacity.RangeEnd : 255;
            if (high <= low) high = Math.Min(255, low + 1);

            var p = new AdvancedTransferFunctionPreset
            {
                Name = "Custom"
            };

            p.OpacityPoints.Add(new TransferOpacityPoint { Scalar = 0, Opacity = 0 });
            // The low point is skipped when it is 0, and the 255 point is skipped when high
            // already is 255, so no scalar is added twice at the ends.
            if (low > 0) p.OpacityPoints.Add(new TransferOpacityPoint { Scalar = low, Opacity = 0 });
            p.OpacityPoints.Add(new TransferOpacityPoint { Scalar = high, Opacity = 1 });
            if (high < 255) p.OpacityPoints.Add(new TransferOpacityPoint { Scalar = 255, Opacity = 1 });

            AddColourSeedFromCurrentPreset(p);
            p.Normalize();
            return p;
        }

        /// <summary>
        /// Presets are matched by name prefix, ignoring case, in the order shown. The " (inv)"
        /// suffix is only checked in the fallback branch, so "Greyscale (inv)" runs from white at 0
        /// to black at 255, while a name starting with "Hot Metal" ignores the suffix.
        /// </summary>
        private void AddColourSeedFromCurrentPreset(AdvancedTransferFunctionPreset p)
        {
            string preset = _currentColourPreset ?? "Greyscale";

            if (preset.StartsWith("Hot Metal", StringComparison.OrdinalIgnoreCase))
            {
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 0, R = 0, G = 0, B = 0 });
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 102, R = 255, G = 77, B = 0 });
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 255, R = 255, G = 255, B = 0 });
            }
            else if (preset.StartsWith("Cool-warm", StringComparison.OrdinalIgnoreCase))
            {
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 0, R = 0, G = 51, B = 204 });
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 128, R = 230, G = 230, B = 230 });
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 255, R = 204, G = 51, B = 0 });
            }
            else if (preset.StartsWith("Bone", StringComparison.OrdinalIgnoreCase))
            {
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 0, R = 0, G = 0, B = 0 });
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 128, R = 179, G = 179, B = 179 });
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 255, R = 255, G = 255, B = 255 });
            }
            else
            {
                bool inverted = preset.EndsWith(" (inv)", StringComparison.OrdinalIgnoreCase);
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 0, R = (byte)(inverted ? 255 : 0), G = (byte)(inverted ? 255 : 0), B = (byte)(inverted ? 255 : 0) });
                p.ColorPoints.Add(new TransferColorPoint { Scalar = 255, R = (byte)(inverted ? 0 : 255), G = (byte)(inverted ? 0 : 255), B = (byte)(inverted ? 0 : 255) });
            }
        }

        private void AdvancedTransferWindow_TransferFunctionChanged(AdvancedTransferFunctionPreset preset)
        {
            // Both fields hold their own clones, so later changes to the editor's object cannot
            // alter them. A null preset clears both: the tick then applies nothing, and the next
            // opening reseeds from the sliders.
            _advancedTransferPreset = preset?.Clone();
            _pendingAdvancedTransferPreset = preset?.Clone();

            if (_advancedTransferTimer == null)
            {
                // Render priority lets the apply run alongside drawing rather than behind
                // lower-priority dispatcher work.
                _advancedTransferTimer = new DispatcherTimer(DispatcherPriority.Render)
                {
                    Interval = TimeSpan.FromMilliseconds(55)
                };
                _advancedTransferTimer.Tick += (_, __) =>
                {
                    // Stopping first makes each start fire only once; the pending preset is taken
                    // and cleared before it is applied, so a tick with nothing pending does
                    // nothing.
                    _advancedTransferTimer.Stop();
                    var p = _pendingAdvancedTransferPreset;
                    _pendingAdvancedTransferPreset = null;
                    if (p != null) ApplyAdvancedTransferFunction(p);
                };
            }

            // Stop then Start restarts the full 55 ms interval, which is what collapses rapid
            // edits into a single apply.
            _advancedTransferTimer.Stop();
            _advancedTransferTimer.Start();
        }

        /// <summary>
        /// Builds brand-new VTK functions on each call instead of editing the current ones; the
        /// points are sorted by scalar before they are added.
        /// </summary>
        private void ApplyAdvancedTransferFunction(AdvancedTransferFunctionPreset preset)
        {
            if (preset == null || _volumeProperty == null) return;
            preset.Normalize();

            var opacity = vtkPiecewiseFunction.New();
            foreach (var p in preset.OpacityPoints.OrderBy(x => x.Scalar))
            {
                opacity.AddPoint(p.Scalar, p.Opacity);
            }

            var colour = vtkColorTransferFunction.New();
            foreach (var p in preset.ColorPoints.OrderBy(x => x.Scalar))
            {
                // Byte channels become the 0 to 1 range VTK expects; for example, 77 becomes about
                // 0.302.
                colour.AddRGBPoint(p.Scalar, p.R / 255.0, p.G / 255.0, p.B / 255.0);
            }

            // The shared fields are replaced too, so code that later reads _opacity or _color sees
            // the functions now on the property.
            _opacity = opacity;
            _color = colour;

            _volumeProperty.SetScalarOpacity(opacity);
            _volumeProperty.SetColor(colour);

            // Keep the basic TF fields aligned with the applied scalar range so
            // the existing colour/opacity controls do not silently overwrite it.
            if (preset.OpacityPoints.Count > 0)
            {
                // The sliders span the lowest to highest point; for example, points at 0, 50, 200
                // and 255 set the range to 0 to 255.
                rsOpacity.RangeStart = preset.OpacityPoints.Min(p => p.Scalar);
                rsOpacity.RangeEnd = preset.OpacityPoints.Max(p => p.Scalar);
            }
            if (preset.ColorPoints.Count > 0)
            {
                rsColour.RangeStart = preset.ColorPoints.Min(p => p.Scalar);
                rsColour.RangeEnd = preset.ColorPoints.Max(p => p.Scalar);
                // Colour-to-opacity mapping is switched off and the colour slider unlocked,
                // because the colour points now stand apart from the opacity range.
                chkMapColorToOpacity.IsChecked = false;
                rsColour.IsEnabled = true;
            }

            // Modified marks the property as changed so the next Render draws it with the new
            // functions.
            _volumeProperty.Modified();
            // The normalised preset is stored as a clone, so reopening the editor starts from
            // exactly what was applied.
            _advancedTransferPreset = preset.Clone();
            RenderWindow?.RenderWindow?.Render();
        }
    }
}
