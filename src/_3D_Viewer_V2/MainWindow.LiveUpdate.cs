/*
 * Partial main-window code for the VTK drawing plane and camera alignment, the measurement list,
 * window/level mapping, a live folder-watch mode, a CPU/RAM indicator and growing the loaded
 * volume with new slices. In live mode, FileSystemWatcher events are marshalled to the dispatcher
 * and restart a 500 ms debounce timer. The timer's tick calls TryLiveUpdateAsync, which compares
 * file counts with the skip interval before reloading through LoadFiles and LoadAndRenderTiffStack
 * on the UI thread. The live handlers share _liveRunning, _liveLastRenderedFileCount,
 * _liveSettingsDirty and _liveRenderCts. Window/level values reach the volume only through
 * ApplyWindowLevel, and mouse-up is gated by _wlReady, which InitWindowLevelFromVolume sets once
 * the sliders are configured.
 */
using Microsoft.Win32;
using Kitware.VTK;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : Syncfusion.Windows.Shared.ChromelessWindow
    {
        /// <summary>
        /// Builds the measurement drawing plane as source, mapper and actor, plus a cell picker
        /// that only considers that actor. The actor is added to the renderer hidden. Without a
        /// renderer nothing is created, so _drawPlaneSource, _drawPlaneActor and _picker stay as
        /// they were.
        /// </summary>
        private void InitializeDrawPlane()
        {
            if (_renderer == null)
                return;

            _drawPlaneSource = vtkPlaneSource.New();
            // Resolution 1 by 1 gives a single cell, which is enough for a flat pick target and
            // keeps picking cheap.
            _drawPlaneSource.SetXResolution(1);
            _drawPlaneSource.SetYResolution(1);

            var planeMapper = vtkPolyDataMapper.New();
            planeMapper.SetInputConnection(_drawPlaneSource.GetOutputPort());


            _drawPlaneActor = vtkActor.New();
            _drawPlaneActor.SetMapper(planeMapper);

            var planeProp = _drawPlaneActor.GetProperty();
            // At 0.12 opacity the plane is only a faint tint, so the volume behind it stays
            // readable.
            planeProp.SetOpacity(0.12);

            // Key part:
            // Make it unlit, so it shows as a flat tint/border.
            planeProp.LightingOff();
            // With lighting off, full ambient and no diffuse or specular keep the tint the same
            // from every camera angle.
            planeProp.SetAmbient(1.0);
            planeProp.SetDiffuse(0.0);
            planeProp.SetSpecular(0.0);

            // Clear, obvious edge around the plane
            planeProp.EdgeVisibilityOn();
            planeProp.SetLineWidth(3.0f);

            // PickFromListOn together with a pick list holding only the plane actor makes picks
            // ignore the volume and measurement actors. InitializePickList empties the list before
            // the plane is added.
            _picker = vtkCellPicker.New();
            _picker.SetTolerance(0.001);
            _picker.PickFromListOn();
            _picker.InitializePickList();
            _picker.AddPickList(_drawPlaneActor);

            // The plane stays hidden until ShowDrawingPlane is called elsewhere, for example while
            // a measurement is being created.
            _drawPlaneActor.VisibilityOff();
            _renderer.AddActor(_drawPlaneActor);
        }


        /// <summary>
        /// Places the camera square to the selected axis plane, taking the volume's user transform
        /// into account. Example: for XY with _useNegativePlaneSide false, the view direction
        /// becomes (0,0,-1), so the camera sits at the focal point plus (0,0,dist) and looks back
        /// down Z. Free3D, None and any other value hit the default case and leave the camera
        /// untouched.
        /// </summary>
        private void AlignCameraToCurrentPlane()
        {
            if (_renderer == null)
                return;

            vtkCamera cam = _renderer.GetActiveCamera();
            if (cam == null)
                return;

            vtkTransform volumeUserTransform = BuildCurrentVolumeUserTransform();
            if (volumeUserTransform == null)
                return;

            Vector3D viewDirData;
            Vector3D upDirData;

            // Directions are picked in data space, then mapped to world space through the same
            // transform the volume uses, so the view follows a rotated volume.
            switch (CurrentPlane)
            {
                case MeasurementPlane.XY:
                    viewDirData = new Vector3D(0, 0, 1);
                    upDirData = new Vector3D(0, 1, 0);
                    break;

                case MeasurementPlane.XZ:
                    viewDirData = new Vector3D(0, 1, 0);
                    upDirData = new Vector3D(0, 0, 1);
                    break;

                case MeasurementPlane.YZ:
                    viewDirData = new Vector3D(1, 0, 0);
                    upDirData = new Vector3D(0, 0, 1);
                    break;

                default:
                    return;
            }

            // Selections ending in "_Max" clear this flag, so the view direction is negated and
            // the camera looks from the positive side of the plane.
            if (!_useNegativePlaneSide)
                viewDirData = -viewDirData;

            Vector3D viewDirWorld = TransformDirection(volumeUserTransform, viewDirData);
            Vector3D upDirWorld = TransformDirection(volumeUserTransform, upDirData);

            viewDirWorld.Normalize();
            upDirWorld.Normalize();

            // The focal point is the current data centre mapped through the volume transform, so
            // the plane being viewed stays centred on screen.
            double[] cropCenterWorld = GetCurrentDataCenter();
            double[] focalPointWorld = TransformPoint(volumeUserTransform, cropCenterWorld);

            // The existing zoom distance is kept. If the camera sits on its focal point, the scene
            // diagonal is used instead, so the position is not set equal to the focal point.
            double dist = cam.GetDistance();
            if (dist < 1e-6)
                dist = GetSceneDiagonalLength();

            cam.SetFocalPoint(focalPointWorld[0], focalPointWorld[1], focalPointWorld[2]);
            cam.SetPosition(
                focalPointWorld[0] - viewDirWorld.X * dist,
                focalPointWorld[1] - viewDirWorld.Y * dist,
                focalPointWorld[2] - viewDirWorld.Z * dist);

            cam.SetViewUp(upDirWorld.X, upDirWorld.Y, upDirWorld.Z);
            // Recomputes view-up to be exactly perpendicular to the direction of projection, since
            // the transformed up vector is perpendicular only when the transform preserves angles.
            cam.OrthogonalizeViewUp();

            // The camera moved, so the near and far planes are refitted to the visible props to
            // avoid clipping parts of the scene.
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }

        // ------------------- Measurement helpers -------------------
        private void MeasurementDelete_Click(object sender, RoutedEventArgs e)
        {
            // The measurement is taken from the clicked row's DataContext. It is removed from the
            // list, and its line and label actors are removed from the renderer.
            if (sender is Button btn && btn.DataContext is Measurement m)
            {
                // remove from collection
                MeasurementsVM.Items.Remove(m);

                // remove VTK actors
                if (_lineActors.TryGetValue(m.Id, out var line)) _renderer.RemoveActor(line);
                if (_labelActors.TryGetValue(m.Id, out var lbl)) _renderer.RemoveActor(lbl);

                // Remove on a dictionary does nothing when the key is absent, so measurements
                // without actors are handled as well.
                _lineActors.Remove(m.Id);
                _labelActors.Remove(m.Id);

                RenderWindow.RenderWindow.Render();
            }
        }

        /// <summary>
        /// Lengths arrive in micrometres. Example: 1234.5678 shows as "1.235 mm" in millimetre mode
        /// or "1234.57 um" otherwise, and because of the "#" format 2000 shows as "2 mm".
        /// </summary>
        private string FormatMeasurementLength(double lengthUm)
        {
            if (_measurementsInMillimetres)
            {
                double lengthMm = lengthUm / 1000.0;
                return $"{lengthMm:0.###} mm";
            }
            else
            {
                return $"{lengthUm:0.##} um";
            }
        }

        private void MeasurementColour_Click(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Removes and disposes every actor belonging to a listed measurement, then empties both
        /// actor maps and the list. It also resets the in-progress creation state, so a half-drawn
        /// measurement is not continued after clearing.
        /// </summary>
        private void BtnMeasureClearAll_Click(object sender, RoutedEventArgs e)
        {
            // remove all actors from renderer
            foreach (var m in MeasurementsVM.Items.ToList())
            {
                if (_lineActors.TryGetValue(m.Id, out var line))
                {
                    _renderer.RemoveActor(line);
                    line.Dispose();
                }
                if (_labelActors.TryGetValue(m.Id, out var lbl))
                {
                    _renderer.RemoveActor(lbl);
                    lbl.Dispose();
                }
            }
            _lineActors.Clear();
            _labelActors.Clear();

            MeasurementsVM.Items.Clear();
            _activeMeasurement = null;
            _isCreating = false;
            _currentPlaneLock = null;

            RenderWindow.RenderWindow.Render();
        }

        /// <summary>
        /// A label is shown only when its own measurement is visible and the global label checkbox
        /// is ticked. Label actors whose id matches no listed measurement are skipped and keep
        /// their current visibility.
        /// </summary>
        private void chkShowMeasureLabels_Click(object sender, RoutedEventArgs e)
        {
            _showMeasurementLabels = chkShowMeasureLabels.IsChecked == true;

            foreach (var kvp in _labelActors)
            {
                var measurement = MeasurementsVM.Items.FirstOrDefault(mm => mm.Id == kvp.Key);
                if (measurement == null)
                    continue;

                kvp.Value.SetVisibility(
                    (measurement.IsVisible && _showMeasurementLabels) ? 1 : 0);
            }

            RenderWindow.RenderWindow.Render();
        }

        /// <summary>
        /// Maps the selected item's Tag to a plane and a side. The three axis planes update both
        /// _lastCropUseMinSide and _useNegativePlaneSide. "Free3D" changes only the plane, and an
        /// unrecognised tag keeps the previous plane and side.
        /// </summary>
        private void cmbPlane_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(cmbPlane.SelectedItem is ComboBoxItem item))
                return;

            var key = item.Tag as string;
            if (key == null) return;

            // Default behaviour for the normal 3 options.
            bool useMinSide = _lastCropUseMinSide;
            MeasurementPlane plane = _lastCropPlane;

            switch (key)
            {
                case "Free3D": plane = MeasurementPlane.Free3D; break;

                case "XY_Min": plane = MeasurementPlane.XY; useMinSide = true; _useNegativePlaneSide = true; break;
                case "XY_Max": plane = MeasurementPlane.XY; useMinSide = false; _useNegativePlaneSide = false; break;

                case "XZ_Min": plane = MeasurementPlane.XZ; useMinSide = true; _useNegativePlaneSide = true; break;
                case "XZ_Max": plane = MeasurementPlane.XZ; useMinSide = false; _useNegativePlaneSide = false;  break;

                case "YZ_Min": plane = MeasurementPlane.YZ; useMinSide = true; _useNegativePlaneSide = true; break;
                case "YZ_Max": plane = MeasurementPlane.YZ; useMinSide = false; _useNegativePlaneSide = false; break;
            }

            _lastCropPlane = plane;
            _lastCropUseMinSide = useMinSide;

            // Plane None is reached only when _lastCropPlane was already None and the tag matched
            // no case. In that case the drawing plane is hidden instead of re-aligned.
            if (plane != MeasurementPlane.None)
            {
                // The plane visualisation is refreshed before the camera is aligned. The drawing
                // plane is shown only while a measurement is actively being created.
                UpdateMeasurementPlaneVisualization();
                AlignCameraToCurrentPlane();

                if (_isCreating && _activeMeasurement != null)
                {
                    ShowDrawingPlane();
                }
            }
            else
            {
                HideDrawingPlane();
            }

            RenderWindow?.RenderWindow?.Render();
        }
        
        /// <summary>
        /// Opens a WinForms colour dialog for the swatch of the measurement in the clicked Border's
        /// DataContext. The dialog is seeded from the current SolidColorBrush, and the brush is
        /// replaced only when the user confirms with OK.
        /// </summary>
        private void MeasurementColorBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 'sender' is the Border (the colour swatch)
            if (sender is Border border && border.DataContext is Measurement m)
            {
                var dlg = new WinForms.ColorDialog
                {
                    AllowFullOpen = true,
                    FullOpen = true    // (optional) show custom picker by default
                };

                // Seed the dialog with the current colour from the Brush
                if (m.ColorBrush is SolidColorBrush scb)
                {
                    // ARGB channels are copied one to one between System.Drawing.Color and the WPF
                    // Color.
                    dlg.Color = System.Drawing.Color.FromArgb(
                        scb.Color.A, scb.Color.R, scb.Color.G, scb.Color.B);
                }

                if (dlg.ShowDialog() == WinForms.DialogResult.OK)
                {
                    // Map WinForms Color -> WPF Color and back into Brush
                    var c = dlg.Color;
                    m.ColorBrush = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
                }
            }
        }

        /// <summary>
        /// Updates the unit flag first, then passes every measurement through CreateOrUpdateLine so
        /// existing labels are rebuilt under the new unit setting.
        /// </summary>
        private void chkMeasureInMm_Click(object sender, RoutedEventArgs e)
        {
            _measurementsInMillimetres = chkMeasureInMm.IsChecked == true;

            // Refresh labels for existing measurements
            foreach (var m in MeasurementsVM.Items)
                CreateOrUpdateLine(m);

            RenderWindow.RenderWindow.Render();
        }

        private void BtnPreviewRefresh_Click(object sender, RoutedEventArgs e)
        {
            _slicePreview.RefreshSliceListAndReload();
        }

        /// <summary>
        /// Clearing _cachedOuterSurface makes PreviewStlMesh rebuild the surface rather than reuse
        /// the cached one. In any other render mode the button does nothing.
        /// </summary>
        private void btnReprocessDetail_Click(object sender, RoutedEventArgs e)
        {
            // Regenerate the iso surface using the currently-selected threshold
            if (_renderMode == RenderMode.SurfaceIso)
            {
                _cachedOuterSurface = null;
                PreviewStlMesh();
            }
        }



        private void btnExportSTL_Click(object sender, RoutedEventArgs e)
        {
            SaveSurfaceToFileDialog();
        }

        private void btnResetWindowLevel_Click(object sender, RoutedEventArgs e)
        {
            // Order matters: the slider ranges and values must be rebuilt before ApplyWindowLevel
            // reads them.
            InitWindowLevelFromVolume();   // rebuilds the slider ranges/defaults
            ApplyWindowLevel();            // applies to the current preset
        }

        private void updnLevel_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        private void updnWindow_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        private void btnExportStl_Click_1(object sender, RoutedEventArgs e)
        {
            SaveSurfaceToFileDialog();
        }

        private void WindowLevel_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        }

        /// <summary>
        /// Turns level and window into an intensity interval, clips it to the data's scalar range
        /// and to the colour range slider, then rebuilds the current colour preset over the result.
        /// Example: level 100, window 50 gives 75 to 125, and with a colour range of 80 to 200 the
        /// preset spans 80 to 125. Without a volume property or mapper input, nothing is applied.
        /// </summary>
        private void ApplyWindowLevel()
        {

            if (_volumeProperty == null || _volumeMapper?.GetInput() == null)
                return;

            double level = sldLevel.Value;
            // The window is floored at 1, so a zero-width slider value still gives a usable
            // interval.
            double window = Math.Max(1, sldWindow.Value);
            double lowerPreset = level - window * 0.5;
            double upperPreset = level + window * 0.5;

            // GetScalarRange returns {min, max} of the current mapper input.
            double[] scalar = _volumeMapper.GetInput().GetScalarRange();

            // clip to actual data extremes
            lowerPreset = Math.Max(scalar[0], lowerPreset);
            upperPreset = Math.Min(scalar[1], upperPreset);

            // -------------------------- Combine with Opacity Slider --------------------------
            double lower = Math.Max(lowerPreset, rsColour.RangeStart);
            double upper = Math.Min(upperPreset, rsColour.RangeEnd);

            // When the clipped intervals do not overlap, a one-unit interval is forced. Example: a
            // preset of 0 to 50 and a colour range of 100 to 200 give lower 100 and upper 50, so
            // upper becomes 101.
            if (upper <= lower)   // safeguard
                upper = lower + 1;

            // rebuild current colour preset ramp with new clip window
            ApplyColourPreset(_currentColourPreset, lower, upper);

            // redraw
            RenderWindow?.RenderWindow?.Render();
        }

        private void WindowLevel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Applying on mouse release means one rebuild per drag instead of one per value
            // change.
            if (!_wlReady) return;          // not ready yet
            ApplyWindowLevel();
        }

        /// <summary>
        /// Sets the sliders from the volume's scalar range. Example: a range of 0 to 255 gives
        /// level limits 0 to 255 at 127.5, and window limits 1 to 255 at 255, fully open. Minimum
        /// and Maximum are set before Value so that WPF's range coercion uses the new limits, not
        /// the old ones.
        /// </summary>
        private void InitWindowLevelFromVolume()
        {
            if (_volumeMapper?.GetInput() == null) return;

            double[] dr = _volumeMapper.GetInput().GetScalarRange();
            double vMin = dr[0], vMax = dr[1];
            double mid = vMin + 0.5 * (vMax - vMin);         // start centred

            // Holds WindowLevel_MouseUp off while the sliders are reconfigured.
            _wlReady = false;           // <- freeze updates while configuring

            sldLevel.Minimum = vMin;
            sldLevel.Maximum = vMax;
            sldLevel.Value = mid;

            sldWindow.Minimum = 1;
            // Math.Max(2, ...) keeps Maximum above Minimum (1) for narrow data. Example: with a
            // range of 0 to 0.5, Maximum is 2 and the assigned 0.5 is coerced up to 1.
            sldWindow.Maximum = Math.Max(2, vMax - vMin);
            sldWindow.Value = vMax - vMin;   // start "fully open"

            _wlReady = true;            // <- unfreeze after we’ve set everything
        }

        // "LIVE" Click handlers
        private void BtnLiveStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Prefer the currently open file’s folder; fallback to tbDirectory
                string folder = currentLoadedPath;
                if (string.IsNullOrWhiteSpace(folder))
                    folder = tbDirectory?.Text;

                if (string.IsNullOrWhiteSpace(folder))
                {
                    MessageBox.Show("Choose a file first (Open), so I can infer the live folder.",
                                    "Live", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // If a file path was given, switch to its directory
                string dirOnly = File.Exists(folder) ? Path.GetDirectoryName(folder) : folder;
                if (string.IsNullOrWhiteSpace(dirOnly) || !Directory.Exists(dirOnly))
                {
                    MessageBox.Show($"Live folder does not exist: {dirOnly}",
                                    "Live", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                StartLiveRenderer(dirOnly);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"Failed to start live: {ex.Message}",
                                "Live", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnLiveStop_Click(object sender, RoutedEventArgs e)
        {
            StopLiveRenderer();
        }

        //--------------------------------------------------------------------------------------------------
        // METHOD: Start watching folder and perform first live update
        // --- Watcher config ---
        private void StartLiveRenderer(string folder)
        {
            if (_liveRunning) StopLiveRenderer();

            _liveRunning = true;
            _liveFolder = folder;
            _liveSettingsDirty = true;

            UpdateLiveStatus("Live: ON  (" + folder + ")");

            // Debounce timer: 400–800 ms is usually good
            if (_liveDebounceTimer == null)
            {
                _liveDebounceTimer = new DispatcherTimer();
                _liveDebounceTimer.Interval = TimeSpan.FromMilliseconds(500);
                _liveDebounceTimer.Tick += (_, __) =>
                {
                    _liveDebounceTimer.Stop();
                    // The returned task is discarded, and TryLiveUpdateAsync catches cancellation
                    // and errors itself.
                    _ = TryLiveUpdateAsync();
                };
            }

            // Seed counters from current folder
            var files = GetSortedImageFilesSafe(folder);
            _liveLastSeenFileCount = files.Length;
            _liveLastRenderedFileCount = 0; // force first render

            // The watcher covers the folder itself, not subfolders. Created, Renamed and Changed
            // all go to the same handler, and deletions are not subscribed.
            _liveWatcher = new FileSystemWatcher(folder)
            {
                IncludeSubdirectories = false,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
            };

            _liveWatcher.Created += LiveWatcher_Changed;
            _liveWatcher.Renamed += LiveWatcher_Changed;
            _liveWatcher.Changed += LiveWatcher_Changed;

            _liveWatcher.EnableRaisingEvents = true;

            // Do first render immediately (batching logic decides if it’s enough yet)
            _ = TryLiveUpdateAsync();
        }

        /// <summary>
        /// Clears _liveRunning first, so watcher callbacks already queued return early. Each
        /// teardown step has its own try, so a failure in one step does not skip the others. The
        /// debounce timer is stopped but kept for the next StartLiveRenderer.
        /// </summary>
        private void StopLiveRenderer()
        {
            _liveRunning = false;

            try
            {
                if (_liveWatcher != null)
                {
                    _liveWatcher.EnableRaisingEvents = false;
                    _liveWatcher.Created -= LiveWatcher_Changed;
                    _liveWatcher.Renamed -= LiveWatcher_Changed;
                    _liveWatcher.Changed -= LiveWatcher_Changed;
                    _liveWatcher.Dispose();
                    _liveWatcher = null;
                }
            }
            catch { /* ignore */ }

            try { _liveDebounceTimer?.Stop(); } catch { }

            try
            {
                if (_liveRenderCts != null)
                {
                    // Cancelling signals the in-flight render's token, and TryLiveUpdateAsync then
                    // reports "update cancelled" if the token is checked before loading begins.
                    _liveRenderCts.Cancel();
                    _liveRenderCts.Dispose();
                    _liveRenderCts = null;
                }
            }
            catch { /* ignore */ }

            UpdateLiveStatus("Live: OFF");
        }

        /// <summary>
        /// Watcher events arrive on a worker thread, so the timer is reached through the
        /// dispatcher. Stop followed by Start restarts the 500 ms countdown, which turns a burst of
        /// file writes into one update 500 ms after the last event. _liveRunning is checked again
        /// after marshalling because live mode may have been stopped in between.
        /// </summary>
        private void LiveWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (!_liveRunning) return;

            // Marshal to UI thread and debounce
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_liveRunning) return;
                // No qualification filtering here — evaluate batch only
                if (_liveDebounceTimer == null) return;
                _liveDebounceTimer.Stop();
                _liveDebounceTimer.Start();
            }));
        }

        // Call this when sliders/paths/etc. change
        private void MarkLiveSettingsDirty()
        {
            // Ignored while live mode is off, because StartLiveRenderer marks settings dirty
            // anyway.
            if (_liveRunning) _liveSettingsDirty = true;
        }

        /// <summary>
        /// Decides whether enough new images have arrived and, if so, reloads the folder. Example:
        /// with skip 5, 20 rendered and 23 present, it reports "+2" and waits; at 25 it renders.
        /// Dirty settings bypass the batch check but not the first-render minimum.
        /// </summary>
        private async Task TryLiveUpdateAsync()
        {
            if (!_liveRunning || string.IsNullOrWhiteSpace(_liveFolder)) return;

            // Get skip interval from UI
            int skip = 1;
            try
            {
                // The spinner value is parsed through its string form and floored at 1. Any
                // exception leaves the interval at 1.
                if (updnSkipImages != null && updnSkipImages.Value.HasValue)
                    if (int.TryParse(updnSkipImages.Value.ToString(), out var s)) skip = Math.Max(1, s);
            }
            catch { }

            string[] files = GetSortedImageFilesSafe(_liveFolder);
            int count = files.Length;
            _liveLastSeenFileCount = count;

            int newSinceLast = count - _liveLastRenderedFileCount;

            // Before anything has been rendered, at least skip images are required. Example: skip
            // 5 with 3 files shows "3/5".
            if (_liveLastRenderedFileCount == 0 && count < skip)
            {
                UpdateLiveStatus($"Live: waiting…  {count}/{skip} images");
                return;
            }

            if (!_liveSettingsDirty && newSinceLast < skip)
            {
                UpdateLiveStatus($"Live: ON  ({count} images)  waiting… +{skip - newSinceLast}");
                return;
            }

            // Cancel an in-flight render if new batch arrives
            if (_liveRenderCts != null)
            {
                _liveRenderCts.Cancel();
                _liveRenderCts.Dispose();
                _liveRenderCts = null;
            }
            _liveRenderCts = new CancellationTokenSource();
            var token = _liveRenderCts.Token;

            int renderCountAtStart = count;
            // The rendered count is updated before the render starts, so events during rendering
            // are measured against the new total.
            _liveLastRenderedFileCount = count; // assume we re-render to full count
            _liveSettingsDirty = false;

            UpdateLiveStatus($"Live: rendering…  ({renderCountAtStart} images)");

            try
            {
                // The background task hands the loading itself back to the UI thread with
                // Dispatcher.Invoke. The token is checked only before the loaders start, so once
                // LoadFiles runs, it runs to completion.
                await Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();

                    // IMPORTANT:
                    // Make the path the loader uses reflect the current folder.
                    // If the loader picks the "first image" as the volume source,
                    // set currentLoadedPath to the latest batch's first file:
                    string seedFile = files.Length > 0 ? files[0] : null;
                    if (seedFile != null)
                        currentLoadedPath = seedFile; // updates "base" folder for the loader

                    // Call the existing TIFF/folder loader.
                    // It will apply the UI settings (skip/crop/flip/colour/etc).
                    // As Refresh render does, the slice range is first set for the folder's
                    // files as they are now.
                    Dispatcher.Invoke(() =>
                    {
                        token.ThrowIfCancellationRequested();
                        LoadFiles(seedFile);
                        LoadAndRenderTiffStack(seedFile);
                    });

                }, token);

                UpdateLiveStatus($"Live: ON  ({renderCountAtStart} images)");
            }
            catch (OperationCanceledException)
            {
                // new batch came: next try will re-render once
                UpdateLiveStatus("Live: (update cancelled)");
            }
            catch (System.Exception ex)
            {
                // revert so we try again on next event batch
                _liveLastRenderedFileCount = Math.Max(0, _liveLastRenderedFileCount - Math.Max(1, skip));
                UpdateLiveStatus($"Live: error: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists top-level image files for five extension patterns. Duplicates are removed
        /// case-insensitively, because on Windows a three-letter pattern such as "*.tif" also
        /// matches ".tiff" files. Any failure, such as a missing folder, returns an empty array,
        /// which callers treat as zero images.
        /// </summary>
        private string[] GetSortedImageFilesSafe(string folder)
        {
            try
            {
                var exts = new[] { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" };
                var files = exts.SelectMany(ext => Directory.GetFiles(folder, ext, SearchOption.TopDirectoryOnly))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToArray();
                // NaturalStringComparer fixes the slice order, and files[0] becomes the loader's
                // seed.
                Array.Sort(files, new NaturalStringComparer());
                return files;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Can be called from any thread, because the text is queued to the dispatcher. If the
        /// label is absent it is looked up by name and skipped.
        /// </summary>
        private void UpdateLiveStatus(string text)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var lbl = this.FindName("lblLiveStatus") as System.Windows.Controls.ContentControl;
                    if (lbl != null) lbl.Content = text;
                }
                catch { }
            }));
        }

        /// <summary>
        /// Runs at most once. It seeds the CPU baseline before the first tick, so the first reading
        /// is a real delta, and then refreshes every second.
        /// </summary>
        private void StartResourceMonitor()
        {
            if (_resourceTimer != null) return;

            _lastCpuSampleUtc = DateTime.UtcNow;
            _lastCpuTime = Process.GetCurrentProcess().TotalProcessorTime;

            _resourceTimer = new DispatcherTimer();
            _resourceTimer.Interval = TimeSpan.FromSeconds(1.0);
            _resourceTimer.Tick += (_, __) => UpdateResourceIndicator();
            _resourceTimer.Start();

            UpdateResourceIndicator();
        }

        /// <summary>
        /// Shows the working set in MB and CPU load averaged over all cores since the previous
        /// sample. Example: 2.0 s of CPU time over 1.0 s on 8 cores gives 2 / 8 * 100 = 25%. The
        /// result is clamped to 0 to 100, and any exception leaves the label as it was.
        /// </summary>
        private void UpdateResourceIndicator()
        {
            try
            {
                // A new Process object is taken and disposed on every tick, so the counters are
                // fresh each time.
                using var p = Process.GetCurrentProcess();

                // Memory (bytes -> MB)
                long ws = p.WorkingSet64;
                // Example: a working set of 524288000 bytes is shown as 500 MB.
                double ramMb = ws / (1024.0 * 1024.0);

                // CPU% (needs delta sampling)
                double cpuPct = 0.0;
                var now = DateTime.UtcNow;

                // The baseline set by StartResourceMonitor is required. While _lastCpuSampleUtc is
                // MinValue, CPU shows 0 and the baseline is never advanced.
                if (_lastCpuSampleUtc != DateTime.MinValue)
                {
                    var cpuNow = p.TotalProcessorTime;
                    var dt = (now - _lastCpuSampleUtc).TotalSeconds;

                    if (dt > 0)
                    {
                        var cpuDelta = (cpuNow - _lastCpuTime).TotalSeconds;
                        cpuPct = (cpuDelta / (dt * Environment.ProcessorCount)) * 100.0;
                        if (cpuPct < 0) cpuPct = 0;
                        if (cpuPct > 100) cpuPct = 100;
                    }

                    _lastCpuTime = cpuNow;
                    _lastCpuSampleUtc = now;
                }

                string ram = $"{ramMb:0} MB";
                string displayText = $"CPU {cpuPct:0}%   RAM {ram}";
                // Update UI (lblResource is ContentControl/Label)
                var lbl = this.FindName("lblResource") as System.Windows.Controls.ContentControl;
                if (lbl != null) lbl.Content = displayText;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Appends slices that arrived after the current base volume was built, without reloading
        /// it. The eligible list uses the 1-based MinSlice and MaxSlice clamped to the file list,
        /// stepping by the skip interval. Example: 100 files, slices 1 to 100 and skip 2 give 50
        /// eligible; with 40 existing Z slices, 10 are appended. It returns false when nothing new
        /// is eligible and needs a non-null _currentBaseVolumeImage.
        /// </summary>
        private async Task<bool> UpdateVolumeFromNewSlicesAsync(LoadConfig cfg, string[] allFiles)
        {
            int total = allFiles.Length;
            int startIndex = Math.Max(0, cfg.MinSlice - 1);
            int endIndex = Math.Min(total - 1, cfg.MaxSlice - 1);
            int skip = Math.Max(1, cfg.SkipInterval);

            var eligible = new List<string>();
            for (int idx = startIndex; idx <= endIndex; idx += skip)
                eligible.Add(allFiles[idx]);

            int[] dimsBase = _currentBaseVolumeImage.GetDimensions();
            int existingZ = dimsBase[2];

            if (eligible.Count <= existingZ)
                return false;

            // The existing Z depth is taken to equal the first eligible files, so only the
            // remainder is decoded.
            var newFiles = eligible.Skip(existingZ).ToList();
            if (newFiles.Count == 0)
                return false;

            var append = vtkImageAppend.New();
            append.SetAppendAxis(2);

            // The existing base image is wrapped in a trivial producer so it becomes the first
            // input, and append axis 2 stacks the new slices after it along Z.
            var tp = vtkTrivialProducer.New();
            tp.SetOutput(_currentBaseVolumeImage);
            append.AddInputConnection(tp.GetOutputPort());

            double scaleXY = Math.Max(0.01, cfg.ResizePercent / 100.0);
            int refW = dimsBase[0];
            int refH = dimsBase[1];

            foreach (var file in newFiles)
            {
                byte[] gray = DecodeAndScaleToGray8(file, scaleXY, out int w, out int h);
                // A decoded slice is dropped when its scaled size differs from the base volume's
                // width and height, because the append needs matching X and Y extents.
                if (w != refW || h != refH)
                    continue;

                var importer = vtkImageImport.New();
                // The byte array is pinned only for the copy, since CopyImportVoidPointer copies
                // the buffer into the importer before the handle is freed.
                var handle = GCHandle.Alloc(gray, GCHandleType.Pinned);
                try
                {
                    importer.CopyImportVoidPointer(handle.AddrOfPinnedObject(), gray.Length);
                }
                finally
                {
                    handle.Free();
                }

                importer.SetDataScalarTypeToUnsignedChar();
                importer.SetNumberOfScalarComponents(1);
                importer.SetWholeExtent(0, w - 1, 0, h - 1, 0, 0);
                importer.SetDataExtentToWholeExtent();
                importer.Update();

                append.AddInputConnection(importer.GetOutputPort());
            }

            append.Update();
            vtkImageData newBase = append.GetOutput();

            // Spacing reflects the resize and the skip. Example: 10 um pixels at 50% become 20 um,
            // and 5 um slices with skip 2 become 10 um apart.
            double adjustedVoxelX = cfg.VoxelX / scaleXY;
            double adjustedVoxelY = cfg.VoxelY / scaleXY;
            double adjustedVoxelZ = cfg.VoxelZ * skip;
            newBase.SetSpacing(adjustedVoxelX, adjustedVoxelY, adjustedVoxelZ);

            // Processing runs on a worker thread. The base image, the processed image and the
            // mapper input are replaced only after it finishes.
            vtkImageData processed = await Task.Run(() => Apply3DProcessing(cfg, newBase));

            _currentBaseVolumeImage = newBase;
            _currentVolumeImage = processed;

            if (_volumeMapper != null)
            {
                _volumeMapper.SetInput(processed);
                _volumeMapper.Modified();
            }

            UpdateVolumeMetadata(processed);
            return true;
        }



    }




}
