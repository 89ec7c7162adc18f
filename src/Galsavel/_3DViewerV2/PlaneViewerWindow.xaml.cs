/*
 * Loads a folder of 2D image files as a stack, decodes each chosen file to an 8-bit gray slice on
 * a BackgroundWorker, and builds a VTK volume shown through three orthogonal image-plane widgets,
 * an outline, cube axes and a distance ruler. Slices travel from Loader_DoWork through
 * ReportProgress to the UI thread. There each one is wrapped in a vtkImageImport and added to a
 * Z-stacking vtkImageAppend. The completion handler shallow-copies the result into _baseVolume,
 * applies spacing and binds the planes and sliders. Update reuses the same append filter to add
 * only newly arrived files when the load settings are unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Kitware.VTK;
using Color = System.Drawing.Color;
using Control = System.Windows.Forms.Control;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using Math = System.Math;
using Size = System.Drawing.Size;
using Timer = System.Windows.Forms.Timer;
using ChromelessWindow = Syncfusion.Windows.Shared.ChromelessWindow;
using PixelFormat = System.Drawing.Imaging.PixelFormat;

namespace Galsavel._3DViewerV2
{
    public partial class PlaneViewerWindow : ChromelessWindow
    {
        /// <summary>
        /// Hosted WinForms VTK control, created in the Loaded handler, so it is null until the
        /// window has loaded; every render call below depends on that order.
        /// </summary>
        private RenderWindowControl _rwControl;
        private vtkRenderer _renderer;
        private vtkImagePlaneWidget _planeX;
        private vtkImagePlaneWidget _planeY;
        private vtkImagePlaneWidget _planeZ;
        /// <summary>
        /// Stacks one single-slice image per decoded file along Z. ResetPipelineForNewLoad replaces
        /// it on a full load, while an append keeps it and adds to it.
        /// </summary>
        private vtkImageAppend _append;
        private vtkImageData _baseVolume; // what planes use
        private string _folder;
        private BackgroundWorker _loader;
        private LoadSettings _settings;
        /// <summary>
        /// Volume from the previous load, held until the next load finishes so that it is released
        /// only after the planes have been rebound to the new _baseVolume.
        /// </summary>
        private vtkImageData _oldVolumePendingDispose;
        private vtkActor _outlineActor;
        private vtkAxesActor _axesActor;
        private vtkOrientationMarkerWidget _marker;
        /// <summary>
        /// Extent of the bound volume as minX, maxX, minY, maxY, minZ, maxZ in voxel indices; the
        /// slider ranges are taken from it.
        /// </summary>
        private int[] _extent = new int[6];
        /// <summary>
        /// Set while slider ranges and values are assigned in code, so the ValueChanged handlers
        /// ignore those changes.
        /// </summary>
        private bool _isProgrammaticSliderUpdate = false;
        /// <summary>
        /// False after ResetPipelineForNewLoad. The first bind of a load centres the sliders and
        /// resets the camera, and later binds keep the chosen slices.
        /// </summary>
        private bool _planesBoundOnce = false;
        /// <summary>
        /// Naturally sorted image paths from the last scan; the worker indexes into this array with
        /// logicalIndex * skip.
        /// </summary>
        private string[] _allFiles = Array.Empty<string>();
        /// <summary>
        /// Number of eligible slices in the volume from the last successful load or append. Update
        /// compares a rescan against it and appends from this logical index.
        /// </summary>
        private int _eligibleCountLastBuilt = 0;
        private vtkCubeAxesActor _cubeAxes;
        private vtkDistanceWidget _distanceWidget;
        private vtkDistanceRepresentation2D _distanceRep;
        /// <summary>
        /// Restores persisted load settings into the inputs. _folder is restored even if the
        /// directory is gone, but the text box is filled only when it still exists. Sliders start
        /// disabled until a load completes.
        /// </summary>
        public PlaneViewerWindow()
        {
            InitializeComponent();
            Loaded += PlaneViewerWindow_Loaded;
            Closing += PlaneViewerWindow_Closing;
            ScalePercentTextBox.Value = _3D_Viewer_V2.Properties.Settings.Default.ScalePercent;
            SkipTextBox.Value = _3D_Viewer_V2.Properties.Settings.Default.Skip;
            SpacingXTextBox.Value = _3D_Viewer_V2.Properties.Settings.Default.SpacingX;
            SpacingYTextBox.Value = _3D_Viewer_V2.Properties.Settings.Default.SpacingY;
            SpacingZTextBox.Value = _3D_Viewer_V2.Properties.Settings.Default.SpacingZ;
            ChkApplyOnMouseUp.IsChecked = _3D_Viewer_V2.Properties.Settings.Default.ApplyOnMouseUp;
            _folder = _3D_Viewer_V2.Properties.Settings.Default.LastFolder;
            if (!string.IsNullOrWhiteSpace(_folder) && Directory.Exists(_folder))
                TxtFolder.Text = _folder;
            HookSliderDragEvents();
            UpdateUiReady(false);
        }
        /// <summary>
        /// Swaps Load and Update for Cancel while a worker runs, so only one of the two sets of
        /// buttons is visible and enabled at a time.
        /// </summary>
        void SetBusy(bool busy)
        {
            BtnLoad.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            BtnUpdate.Visibility = busy ? Visibility.Collapsed : Visibility.Visible;
            BtnCancel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            BtnLoad.IsEnabled = !busy;
            BtnUpdate.IsEnabled = !busy;
            BtnCancel.IsEnabled = busy;
        }
        #region Dragging Slider
        /// <summary>
        /// True between thumb drag start and completion on any of the three sliders. With
        /// apply-on-mouse-up checked, the ValueChanged handlers skip rendering while it is set.
        /// </summary>
        private bool _isDraggingSlider = false;
        /// <summary>
        /// Thumb drag events are routed events, so they are attached to the sliders with
        /// AddHandler; the same two handlers serve all three sliders.
        /// </summary>
        private void HookSliderDragEvents()
        {
            XSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                new System.Windows.Controls.Primitives.DragStartedEventHandler(Slider_DragStarted));
            XSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                new System.Windows.Controls.Primitives.DragCompletedEventHandler(Slider_DragCompleted));

            YSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                new System.Windows.Controls.Primitives.DragStartedEventHandler(Slider_DragStarted));
            YSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                new System.Windows.Controls.Primitives.DragCompletedEventHandler(Slider_DragCompleted));

            ZSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                new System.Windows.Controls.Primitives.DragStartedEventHandler(Slider_DragStarted));
            ZSlider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                new System.Windows.Controls.Primitives.DragCompletedEventHandler(Slider_DragCompleted));
        }
        private void Slider_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            _isDraggingSlider = true;
        }
        /// <summary>
        /// Ends the drag and, in apply-on-mouse-up mode, applies all three slider values at once,
        /// since the ValueChanged calls during the drag were ignored.
        /// </summary>
        private void Slider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            _isDraggingSlider = false;
            if (ChkApplyOnMouseUp.IsChecked == true)
            {
                ApplySlicesFromSliders();
            }
        }
        #endregion
        #region Ruler
        /// <summary>
        /// Turning the ruler on creates it if needed and switches plane interaction off, so mouse
        /// clicks place ruler points instead of moving planes.
        /// </summary>
        private void ChkRuler_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            EnsureRuler();
            if (_distanceWidget != null)
            {
                _distanceWidget.SetEnabled(1);
                _rulerCompleted = false; // allow start a new measurement
            }
            SetPlaneInteractionEnabled(false);
        }
        private void ChkRuler_Unchecked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_distanceWidget != null) _distanceWidget.SetEnabled(0);
            SetPlaneInteractionEnabled(true);
        }
        #endregion
        /// <summary>
        /// Sets each existing plane to the truncated slider value, so 255.7 selects slice 255, then
        /// renders once for all three.
        /// </summary>
        private void ApplySlicesFromSliders()
        {
            if (_planeX != null) _planeX.SetSliceIndex((int) XSlider.Value);
            if (_planeY != null) _planeY.SetSliceIndex((int) YSlider.Value);
            if (_planeZ != null) _planeZ.SetSliceIndex((int) ZSlider.Value);
            _rwControl.RenderWindow.Render();
        }
        /// <summary>
        /// Builds the VTK host and renderer once the WPF window exists. The ruler is created here
        /// because it needs the render window's interactor.
        /// </summary>
        private void PlaneViewerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _rwControl = new RenderWindowControl();
            _rwControl.Dock = System.Windows.Forms.DockStyle.Fill;
            VtkHost.Child = _rwControl;
            _renderer = vtkRenderer.New();
            _renderer.SetBackground(0.08, 0.08, 0.10);
            _rwControl.RenderWindow.AddRenderer(_renderer);
            _rwControl.RenderWindow.Render();
            SetBusy(false);
            _rwControl.RenderWindow.Render(); // makes VTK draw immediately
            EnsureRuler();
        }
        /// <summary>
        /// Cancels any worker, then turns off and disposes the plane widgets before the append
        /// filter, volume and renderer they use. Every exception during shutdown is swallowed.
        /// </summary>
        private void PlaneViewerWindow_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                StopWorker();
                // Turn off widgets
                if (_planeX != null)
                {
                    _planeX.Off();
                    _planeX.Dispose();
                    _planeX = null;
                }
                if (_planeY != null)
                {
                    _planeY.Off();
                    _planeY.Dispose();
                    _planeY = null;
                }
                if (_planeZ != null)
                {
                    _planeZ.Off();
                    _planeZ.Dispose();
                    _planeZ = null;
                }
                if (_append != null)
                {
                    _append.Dispose();
                    _append = null;
                }
                if (_baseVolume != null)
                {
                    _baseVolume.Dispose();
                    _baseVolume = null;
                }
                if (_renderer != null)
                {
                    _renderer.Dispose();
                    _renderer = null;
                }
            }
            catch
            {
                // swallow shutdown exceptions
            }
        }
        /// <summary>
        /// A cancelled folder dialog returns null, which ends the click with no change.
        /// </summary>
        private void LoadFolder_Click(object sender, RoutedEventArgs e)
        {
            var folder = PickFolder();
            if (string.IsNullOrWhiteSpace(folder))
                return;
            if (!TryReadSettings(out var s))
                return;
            // Load = full load (flatten), picks folder + settings
            StartFullLoad(folder, s);
        }
        /// <summary>
        /// Update either rebuilds or appends. A change in scale, skip or spacing forces a full
        /// load, as does a _settings that a cancel or error has cleared. Otherwise only logical
        /// slices from _eligibleCountLastBuilt onward are decoded.
        /// </summary>
        private void UpdateFolder_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_folder) || !Directory.Exists(_folder))
            {
                MessageBox.Show("Load a folder first.");
                return;
            }

            if (!TryReadSettings(out var s))
                return;

            // If any “structural” settings changed, do a full rebuild
            if (_settings == null || !_settings.Equals(s))
            {
                StartFullLoad(_folder, s);
                return;
            }

            // Update (incremental): rescan, only append new eligible slices
            _allFiles = GetSortedImageFilesSafe(_folder);

            // Example: 20 files built with skip 2 gave 10 eligible slices. If 25 files are now
            // present, 1 + 24/2 = 13, so logical slices 10 to 12 (files 20, 22 and 24) are
            // appended.
            int eligibleNow = CountEligible(_allFiles.Length, s.Skip);

            if (_baseVolume == null || eligibleNow <= _eligibleCountLastBuilt)
            {
                SetStatus("No new slices to append.", 0, "");
                return;
            }

            StartAppendNewSlices(_folder, s, _eligibleCountLastBuilt);
        }
        /// <summary>
        /// Only requests cancellation. The worker checks the flag before each file, and
        /// RunWorkerCompleted reports the outcome.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_loader != null && _loader.IsBusy)
            {
                _loader.CancelAsync();
                SetStatus("Cancelling…", 0, "");
            }
        }
        #region StartFullLoad and StartAppendNewSlices
        /// <summary>
        /// Full load: records the folder and settings, rescans, recreates the append filter and
        /// starts a worker from logical index 0. _settings is set before the worker runs because
        /// the progress and completion handlers read scale and spacing from it. An empty scan,
        /// including one where the scan threw, stops here and restores the buttons.
        /// </summary>
        void StartFullLoad(string folder, LoadSettings settings)
        {
            SetBusy(true);
            StopWorker();
            _folder = folder;
            _settings = settings;
            TxtFolder.Text = folder;

            _allFiles = GetSortedImageFilesSafe(folder);
            if (_allFiles.Length == 0)
            {
                MessageBox.Show("No supported image files found in that folder.");
                SetBusy(false);
                return;
            }

            // Full load should rebuild pipeline
            ResetPipelineForNewLoad();
            SetStatus("Scanning + decoding…", 0, "");
            UpdateUiReady(false);

            _loader = CreateWorker(isAppend: false, appendStartLogicalIndex: 0);
            _loader.RunWorkerAsync(new WorkerArgs
            {
                Folder = folder,
                Files = _allFiles,
                Settings = settings,
                AppendStartLogicalIndex = 0,
                AppendMode = false
            });
        }

        /// <summary>
        /// Keeps the existing _append, so slices decoded from appendStartLogicalIndex onward are
        /// stacked after those already in it. _allFiles must already hold the fresh scan done by
        /// UpdateFolder_Click.
        /// </summary>
        void StartAppendNewSlices(string folder, LoadSettings settings, int appendStartLogicalIndex)
        {
            StopWorker();
            SetBusy(true);
            SetStatus("Decoding new slices…", 0, "");
            UpdateUiReady(false);

            _loader = CreateWorker(isAppend: true, appendStartLogicalIndex: appendStartLogicalIndex);
            _loader.RunWorkerAsync(new WorkerArgs
            {
                Folder = folder,
                Files = _allFiles,
                Settings = settings,
                AppendStartLogicalIndex = appendStartLogicalIndex,
                AppendMode = true
            });
        }

        /// <summary>
        /// Requests cancellation of a running worker and drops the reference either way, without
        /// waiting for the worker to finish.
        /// </summary>
        private void StopWorker()
        {
            try
            {
                if (_loader != null)
                {
                    if (_loader.IsBusy)
                        _loader.CancelAsync();
                }
            }
            catch
            {
                // ignore
            }
            finally
            {
                _loader = null;
            }
        }

        /// <summary>
        /// Wires a new worker to the shared load handlers. The mode and start index reach
        /// Loader_DoWork through the WorkerArgs passed to RunWorkerAsync.
        /// </summary>
        private BackgroundWorker CreateWorker(bool isAppend, int appendStartLogicalIndex)
        {
            var bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += Loader_DoWork;
            bw.ProgressChanged += Loader_ProgressChanged;
            bw.RunWorkerCompleted += Loader_RunWorkerCompleted;
            return bw;
        }
        /// <summary>
        /// Turning widget interaction off leaves the planes visible but stops them from reacting to
        /// the mouse. This is called with false while the ruler is on.
        /// </summary>
        private void SetPlaneInteractionEnabled(bool enabled)
        {
            if (_planeX != null) { if (enabled) _planeX.InteractionOn(); else _planeX.InteractionOff(); }
            if (_planeY != null) { if (enabled) _planeY.InteractionOn(); else _planeY.InteractionOff(); }
            if (_planeZ != null) { if (enabled) _planeZ.InteractionOn(); else _planeZ.InteractionOff(); }
        }

        /// <summary>
        /// Runs on the worker thread and touches no VTK or WPF object. Each selected file is
        /// decoded and handed to the UI thread through ReportProgress, where it is added to the
        /// volume.
        /// </summary>
        private void Loader_DoWork(object sender, DoWorkEventArgs e)
        {
            var bw = (BackgroundWorker) sender;
            var args = (WorkerArgs) e.Argument;

            int fileCount = args.Files.Length;

            int skip = Math.Max(1, args.Settings.Skip);
            double scaleXY = Math.Max(0.01, args.Settings.ScaleXY);

            int eligibleTotal = CountEligible(fileCount, skip);

            // In append mode the loop starts after the slices already built; a full load starts at
            // 0.
            int appendStart = Math.Max(0, args.AppendStartLogicalIndex);

            // The first decoded slice of this run fixes the expected size. Later slices of another
            // size are skipped and add no layer, so all slices of one run share one size.
            int expectedW = -1, expectedH = -1;

            for (int logicalIndex = appendStart; logicalIndex < eligibleTotal; logicalIndex++)
            {
                if (bw.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                // Example with skip 3 and 10 files: eligibleTotal is 4, and logical indices 0 to 3
                // read files 0, 3, 6 and 9.
                int fileIndex = logicalIndex * skip;
                if (fileIndex < 0 || fileIndex >= fileCount)
                    break;

                var file = args.Files[fileIndex];

                int outW, outH;
                byte[] gray = DecodeAndScaleToGray8(file, scaleXY, out outW, out outH);

                if (expectedW < 0)
                {
                    expectedW = outW;
                    expectedH = outH;
                }
                else if (outW != expectedW || outH != expectedH)
                {
                    continue;
                }

                var payload = new SliceData
                {
                    File = file,
                    Gray = gray,
                    Width = outW,
                    Height = outH,
                    LogicalIndex = logicalIndex,
                    EligibleTotal = eligibleTotal,
                    AppendMode = args.AppendMode
                };

                // Percent of eligible slices processed, clamped to 0..100; logical index 4 of 10
                // reports 50.
                int pct = (int) Math.Max(0, Math.Min(100, (100.0 * (logicalIndex + 1)) / Math.Max(1, eligibleTotal)));
                bw.ReportProgress(pct, payload);
            }

            // This result is reached only when no cancel happened. The completion handler uses
            // EligibleTotal as the new built count.
            e.Result = new WorkerResult
            {
                EligibleTotal = eligibleTotal,
                AppendMode = args.AppendMode,
                AppendStartLogicalIndex = appendStart
            };
        }
        /// <summary>
        /// Runs on the UI thread for each decoded slice. Progress that arrives while _append is
        /// null is dropped.
        /// </summary>
        void Loader_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (!(e.UserState is SliceData data))
                return;
            if (_append == null) return;
            if (data.AppendMode)
                SetStatus($"Appending slice {data.LogicalIndex + 1}/{data.EligibleTotal}…",
                    e.ProgressPercentage, Path.GetFileName(data.File));
            else
                SetStatus($"Loading slice {data.LogicalIndex + 1}/{data.EligibleTotal}…",
                    e.ProgressPercentage, Path.GetFileName(data.File));

            // Create VTK image (small, one slice)
            var img = vtkImageImport.New();
            // The pixel array is pinned only for the copy. CopyImportVoidPointer copies the bytes
            // into the importer, so the handle can be freed at once.
            var handle = GCHandle.Alloc(data.Gray, GCHandleType.Pinned);
            try
            {
                img.CopyImportVoidPointer(handle.AddrOfPinnedObject(), data.Gray.Length);
            }
            finally
            {
                handle.Free();
            }

            img.SetDataScalarTypeToUnsignedChar();
            img.SetNumberOfScalarComponents(1);
            // One slice is width × height × 1 voxels of unsigned bytes, matching the row-major
            // layout that DecodeAndScaleToGray8 produces.
            img.SetWholeExtent(0, data.Width - 1, 0, data.Height - 1, 0, 0);
            img.SetDataExtentToWholeExtent();
            img.Update();
            // Each importer becomes one more input of the append filter, which stacks its inputs
            // along Z in the order they were added.
            _append.AddInputConnection(img.GetOutputPort());
            // Refresh occasionally (not for every slice)
            if (data.LogicalIndex % 25 == 0)
            {
                // Logical indices 0, 25, 50 and so on trigger an interim update. Planes that
                // already exist from an earlier load then show progress without a refresh on every
                // slice.
                _append.Update();
                RefreshVolumeAndPlanesFast();
            }
        }
        /// <summary>
        /// Runs on the UI thread after the worker ends. A cancel or error returns before the volume
        /// is finalized or settings are saved. Success copies the append output into _baseVolume,
        /// sets spacing, binds planes and records the built count.
        /// </summary>
        private void Loader_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UpdateUiReady(true);
            SetBusy(false);

            if (e.Cancelled)
            {
                // _append keeps the slices decoded before the cancel, so the next Update must
                // rebuild rather than append them again.
                _settings = null;
                SetStatus("Cancelled.", 0, "");
                return;
            }

            if (e.Error != null)
            {
                // As after a cancel, _append keeps the slices decoded before the error.
                _settings = null;
                SetStatus("Error: " + e.Error.Message, 0, "");
                return;
            }

            // A missing result object is only reported as done, and nothing is bound.
            var result = e.Result as WorkerResult;
            if (result == null)
            {
                SetStatus("Done.", 0, "");
                return;
            }

            try
            {
                // Ensure final update
                _append.Update();
                // Now make a full-size copy for planes.
                if (_baseVolume == null)
                    _baseVolume = vtkImageData.New();
                // ShallowCopy gives the planes their own vtkImageData object that shares the
                // append output's data arrays.
                _baseVolume.ShallowCopy(_append.GetOutput());
                // Apply spacing for planes
                double scaleXY = _settings.ScaleXY;
                // Spacing converts voxel indices to physical units. At 50% scale with SpacingX
                // 1.0, each scaled pixel spans 1.0 / 0.5 = 2.0; with skip 3 and SpacingZ 1.0,
                // neighbouring slices are 3.0 apart.
                double spX = _settings.SpacingX / scaleXY;
                double spY = _settings.SpacingY / scaleXY;
                double spZ = _settings.SpacingZ * _settings.Skip;
                _baseVolume.SetSpacing(spX, spY, spZ);
                // Bind planes/sliders/bounds to _baseVolume
                BindPlanesToVolume(_baseVolume);
                // Optional Actors
                EnsureSizeActors(_baseVolume);

                // Only a finished load or append moves the built count that Update appends from.
                _eligibleCountLastBuilt = result.EligibleTotal;
                double[] bounds = _baseVolume.GetBounds();
                System.Diagnostics.Debug.WriteLine($"Bounds: X={bounds[1] - bounds[0]}  Y={bounds[3] - bounds[2]}  Z={bounds[5] - bounds[4]}");

                System.Diagnostics.Debug.WriteLine("Spacing: " +
                  _baseVolume.GetSpacing()[0] + ", " +
                  _baseVolume.GetSpacing()[1] + ", " +
                  _baseVolume.GetSpacing()[2]);
                SetStatus(result.AppendMode ? "Append complete." : "Load complete.", 0, "");
            }
            catch (Exception ex)
            {
                SetStatus("Finalize error: " + ex.Message, 0, "");
            }

            // Save settings
            _3D_Viewer_V2.Properties.Settings.Default.LastFolder = _folder;
            // The persisted values are re-parsed from the inputs with the same limits as
            // TryReadSettings, so they match what the next load would read. This also runs after a
            // finalize error.
            _3D_Viewer_V2.Properties.Settings.Default.ScalePercent = ParseInt(ScalePercentTextBox.Value.ToString(), 100, 1, 400);
            _3D_Viewer_V2.Properties.Settings.Default.Skip = ParseInt(SkipTextBox.Value.ToString(), 1, 1, 100000);
            _3D_Viewer_V2.Properties.Settings.Default.SpacingX = ParseDouble(SpacingXTextBox.Value.ToString(), 1.0, 1e-9, 1e9);
            _3D_Viewer_V2.Properties.Settings.Default.SpacingY = ParseDouble(SpacingYTextBox.Value.ToString(), 1.0, 1e-9, 1e9);
            _3D_Viewer_V2.Properties.Settings.Default.SpacingZ = ParseDouble(SpacingZTextBox.Value.ToString(), 1.0, 1e-9, 1e9);
            _3D_Viewer_V2.Properties.Settings.Default.ApplyOnMouseUp = (ChkApplyOnMouseUp.IsChecked == true);
            _3D_Viewer_V2.Properties.Settings.Default.Save();
            // make sure last frame shows
            if (_oldVolumePendingDispose != null)
            {
                try
                {
                    _oldVolumePendingDispose.Dispose();
                }
                catch
                {
                    // ignore
                }

                _oldVolumePendingDispose = null;
            }

            _rwControl.RenderWindow.Render();
        }
        #endregion
        #region  Debugger / OneSpot / XAML Window Entry
        /// <summary>
        /// Creates and shows the window from hosting code. WPF windows require an STA thread, so
        /// calls from other threads get an exception before any UI is built. With autoLoad, an
        /// existing folder starts a full load with the current settings.
        /// </summary>
        public static PlaneViewerWindow ShowViewer(string folder, bool autoLoad)
        {
            if (System.Threading.Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
                throw new InvalidOperationException("PlaneViewerWindow must be created on an STA thread.");
            var w = new PlaneViewerWindow();
            w.Show();
            if (autoLoad && !string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                w.LoadFolderProgrammatically(folder);
            }

            return w;
        }
        public void LoadFolderProgrammatically(string folder)
        {
            if (!TryReadSettings(out var s)) return;
            StartFullLoad(folder, s);
        }
        #endregion
        #region Background Worker Classes
        /// <summary>
        /// Input for one worker run. Files is the shared _allFiles array, which Loader_DoWork only
        /// reads.
        /// </summary>
        sealed class WorkerArgs
        {
            public string Folder;
            public string[] Files;
            public LoadSettings Settings;

            public int AppendStartLogicalIndex; // incremental: pass how many eligible slices already built
            public bool AppendMode; // false=full load, true=append
        }

        /// <summary>
        /// Outcome of a finished, uncancelled run, read by Loader_RunWorkerCompleted.
        /// </summary>
        sealed class WorkerResult
        {
            public int EligibleTotal;
            public bool AppendMode;
            public int AppendStartLogicalIndex;
        }
        /// <summary>
        /// One decoded slice passed through ReportProgress. Gray holds Width × Height bytes row by
        /// row, and LogicalIndex is the slice's position among the eligible slices.
        /// </summary>
        sealed class SliceData
        {
            public string File;
            public byte[] Gray;
            public int Width, Height;
            public int LogicalIndex;
            public int EligibleTotal;
            public bool AppendMode;
        }
        #endregion
        #region Size Actors
        /// <summary>
        /// Adds the outline box and the corner orientation marker on the first call. Later calls
        /// only point the outline filter at the new volume, which is found through the mapper's
        /// input producer.
        /// </summary>
        void EnsureSizeActors(vtkImageData volume)
        {
            // Outline actor (box)
            if (_outlineActor == null)
            {
                // Create mapper/actor to the current volume
                var outline = vtkOutlineFilter.New();
                outline.SetInput(volume);

                var mapper = vtkPolyDataMapper.New();
                mapper.SetInputConnection(outline.GetOutputPort());

                _outlineActor = vtkActor.New();
                _outlineActor.SetMapper(mapper);
                _renderer.AddActor(_outlineActor);
            }
            else
            {
                // Update the input to the new volume
                var outline =
                    vtkOutlineFilter.SafeDownCast(_outlineActor.GetMapper().GetInputConnection(0, 0).GetProducer());
                if (outline != null)
                {
                    outline.SetInput(volume);
                }
            }

            // Orientation marker (small axes in corner)
            if (_marker == null)
            {
                // The marker sits in the lower-left 20% of the viewport and is not interactive, so
                // it cannot be dragged or resized.
                _axesActor = vtkAxesActor.New();
                _marker = vtkOrientationMarkerWidget.New();
                _marker.SetOrientationMarker(_axesActor);
                _marker.SetInteractor(_rwControl.RenderWindow.GetInteractor());
                _marker.SetViewport(0.0, 0.0, 0.2, 0.2); // bottom-left corner
                _marker.SetEnabled(1);
                _marker.InteractiveOff();
            }
        }
        /// <summary>
        /// Prepares a full load: a fresh append filter stacking on axis 2 (Z), zero built slices,
        /// and a flag that makes the next bind reset the sliders and camera.
        /// </summary>
        private void ResetPipelineForNewLoad()
        {
            // Recreate append each Load click
            if (_append != null)
            {
                _append.Dispose();
                _append = null;
            }

            _append = vtkImageAppend.New();
            _append.SetAppendAxis(2);
            // Mark old _baseVolume for disposal when new one is ready; a volume still pending from
            // a load that was cancelled or failed is released first.
            _oldVolumePendingDispose?.Dispose();
            _oldVolumePendingDispose = _baseVolume;
            _baseVolume = null;

            _eligibleCountLastBuilt = 0;

            _planesBoundOnce = false;
        }
        /// <summary>
        /// Creates all three plane widgets together on first use, so a non-null _planeX stands for
        /// all three. They are kept across loads and only get a new input in BindPlanesToVolume.
        /// </summary>
        private void EnsurePlaneWidgets()
        {
            if (_planeX != null) return;
            var interactor = _rwControl.RenderWindow.GetInteractor();
            _planeX = vtkImagePlaneWidget.New();
            _planeX.SetInteractor(interactor);
            _planeX.SetPlaneOrientationToXAxes();
            _planeX.DisplayTextOff();
            _planeX.TextureInterpolateOn();
            _planeX.On();
            _planeY = vtkImagePlaneWidget.New();
            _planeY.SetInteractor(interactor);
            _planeY.SetPlaneOrientationToYAxes();
            _planeY.DisplayTextOff();
            _planeY.TextureInterpolateOn();
            _planeY.On();
            _planeZ = vtkImagePlaneWidget.New();
            _planeZ.SetInteractor(interactor);
            _planeZ.SetPlaneOrientationToZAxes();
            _planeZ.DisplayTextOff();
            _planeZ.TextureInterpolateOn();
            _planeZ.On();
        }
        #endregion
        #region Ruler
        /// <summary>
        /// Set once the ruler has a measured distance; the next mouse down then starts a new
        /// measurement.
        /// </summary>
        private bool _rulerCompleted = false;
        private bool _rulerObserverInstalled = false;
        /// <summary>
        /// Creates the ruler once and leaves it disabled until the checkbox turns it on. It does
        /// nothing before the render window control or its interactor exists.
        /// </summary>
        private void EnsureRuler()
        {
            if (_rwControl == null) return;
            if (_distanceWidget != null) return;

            var interactor = _rwControl.RenderWindow.GetInteractor();
            if (interactor == null) return;
            _distanceRep = vtkDistanceRepresentation2D.New();
            _distanceRep.SetLabelFormat("%.1f µm");
            _distanceWidget = vtkDistanceWidget.New();
            _distanceWidget.SetInteractor(interactor);
            _distanceWidget.SetRepresentation(_distanceRep);
            _distanceWidget.SetEnabled(0);
            // Duplicate subscription avoidance (reload can call EnsureRuler twice)
            _rwControl.MouseDown -= RwControl_MouseDown;
            _rwControl.MouseUp -= RwControl_MouseUp;
            _rwControl.MouseDown += RwControl_MouseDown;
            _rwControl.MouseUp += RwControl_MouseUp;
        }
        /// <summary>
        /// Replaces the widget and representation with new, enabled ones so the previous two points
        /// disappear. Any exception along the way is ignored.
        /// </summary>
        private void ResetRulerWidget()
        {
            try
            {
                var interactor = _rwControl.RenderWindow.GetInteractor();
                if (interactor == null) return;
                if (_distanceWidget != null)
                    _distanceWidget.SetEnabled(0);
                try
                {
                    _distanceWidget?.Dispose();
                }
                catch
                {
                }

                try
                {
                    _distanceRep?.Dispose();
                }
                catch
                {
                }

                _distanceRep = vtkDistanceRepresentation2D.New();
                _distanceRep.SetLabelFormat("%.1f µm");

                _distanceWidget = vtkDistanceWidget.New();
                _distanceWidget.SetInteractor(interactor);
                _distanceWidget.SetRepresentation(_distanceRep);

                _distanceWidget.SetEnabled(1);
            }
            catch
            {
            }
        }
        /// <summary>
        /// With the ruler active, the mouse down that follows a completed measurement replaces the
        /// widget, so that click begins a fresh measurement.
        /// </summary>
        private void RwControl_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (_distanceWidget == null) return;
            if (_distanceWidget.GetEnabled() == 0) return; // ruler not active
            if (_rulerCompleted)
            {
                // Second mouse down after completion => start new measurement fresh
                ResetRulerWidget();
                _rulerCompleted = false;
            }
        }
        /// <summary>
        /// Checks the measured distance after each mouse release. A zero distance leaves the ruler
        /// waiting for more clicks, and any exception from the representation is ignored.
        /// </summary>
        private void RwControl_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (_distanceWidget == null) return;
            if (_distanceWidget.GetEnabled() == 0) return; // ruler not active
            if (_distanceRep == null) return;
            // If user finished placing both points, representation distance will be > 0
            try
            {
                double d = _distanceRep.GetDistance();
                if (d > 0.0)
                    _rulerCompleted = true;
            }
            catch
            {
                // ignore
            }
        }
        /// <summary>
        /// On the first call, creates cube axes that follow the active camera, with bounds in
        /// physical units and labels without decimals. Later calls only refresh the camera and
        /// bounds.
        /// </summary>
        private void EnsureMeasurementAxes(vtkImageData volume)
        {
            if (volume == null) return;
            double[] b = volume.GetBounds(); // after spacing is applied
            if (_cubeAxes == null)
            {
                _cubeAxes = vtkCubeAxesActor.New();
                _cubeAxes.SetCamera(_renderer.GetActiveCamera());
                _cubeAxes.SetBounds(b[0], b[1], b[2], b[3], b[4], b[5]);
                _cubeAxes.SetXTitle("X (um)");
                _cubeAxes.SetYTitle("Y (um)");
                _cubeAxes.SetZTitle("Z (um)");
                _cubeAxes.SetFlyModeToOuterEdges();
                _cubeAxes.SetXLabelFormat("%.0f");
                _cubeAxes.SetYLabelFormat("%.0f");
                _cubeAxes.SetZLabelFormat("%.0f");
                _renderer.AddActor(_cubeAxes);
            }
            else
            {
                // update bounds when volume changes
                _cubeAxes.SetCamera(_renderer.GetActiveCamera());
                _cubeAxes.SetBounds(b[0], b[1], b[2], b[3], b[4], b[5]);
            }
        }
        #endregion
        #region Update Slices
        /// <summary>
        /// Connects the three planes to the volume and places them within its bounds. The first
        /// bind of a load sets slider ranges from the extent and centres each slider: extent 0..511
        /// gives 255.5, which selects slice 255. Later binds keep the chosen values.
        /// </summary>
        void BindPlanesToVolume(vtkImageData volume)
        {
            if (volume == null) return;
            EnsurePlaneWidgets();
            _planeX.SetInput(volume);
            _planeY.SetInput(volume);
            _planeZ.SetInput(volume);
            // Extent
            _extent = volume.GetExtent();

            // Place widgets around the data
            _planeX.PlaceWidget();
            _planeY.PlaceWidget();
            _planeZ.PlaceWidget();
            _planeX.On();
            _planeY.On();
            _planeZ.On();
            EnsureMeasurementAxes(_baseVolume);
            // Enable plane interaction only if ruler is OFF
            SetPlaneInteractionEnabled(ChkRuler.IsChecked != true);
            _cubeAxes?.SetCamera(_renderer.GetActiveCamera());
            // Sliders + initial slices (only once per load)
            if (!_planesBoundOnce)
            {
                // The flag makes the ValueChanged handlers ignore these assignments; the slices
                // are set explicitly right after.
                _isProgrammaticSliderUpdate = true;
                try
                {
                    XSlider.Minimum = _extent[0];
                    XSlider.Maximum = _extent[1];
                    XSlider.Value = (_extent[0] + _extent[1]) / 2.0;
                    YSlider.Minimum = _extent[2];
                    YSlider.Maximum = _extent[3];
                    YSlider.Value = (_extent[2] + _extent[3]) / 2.0;
                    ZSlider.Minimum = _extent[4];
                    ZSlider.Maximum = _extent[5];
                    ZSlider.Value = (_extent[4] + _extent[5]) / 2.0;
                }
                finally
                {
                    _isProgrammaticSliderUpdate = false;
                }

                _planeX.SetSliceIndex((int) XSlider.Value);
                _planeY.SetSliceIndex((int) YSlider.Value);
                _planeZ.SetSliceIndex((int) ZSlider.Value);
                _renderer.ResetCamera();
                _planesBoundOnce = true;
            }
            else
            {
                // keep the same selected slices across updates; the ranges grow to the appended extent
                XSlider.Maximum = _extent[1];
                YSlider.Maximum = _extent[3];
                ZSlider.Maximum = _extent[5];
                _planeX.SetSliceIndex((int) XSlider.Value);
                _planeY.SetSliceIndex((int) YSlider.Value);
                _planeZ.SetSliceIndex((int) ZSlider.Value);
            }

            // The ruler is ensured again in case no interactor was available when the window
            // loaded.
            EnsureRuler();
            if (_distanceWidget != null)
            {
                try
                {
                    _distanceRep.SetRulerDistance(0);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Interim refresh while slices stream in. It copies the partial append output into
        /// _baseVolume with the same spacing rule as the final step and re-feeds any existing
        /// planes at the current slider positions. Planes are not created here, so the first load
        /// in a window shows nothing until it completes. Exceptions are ignored.
        /// </summary>
        void RefreshVolumeAndPlanesFast()
        {
            try
            {
                var d = _append.GetOutput();
                if (d == null) return;

                if (_baseVolume == null) _baseVolume = vtkImageData.New();
                _baseVolume.ShallowCopy(d);

                double scaleXY = _settings.ScaleXY;
                _baseVolume.SetSpacing(_settings.SpacingX / scaleXY, _settings.SpacingY / scaleXY,
                    _settings.SpacingZ * _settings.Skip);

                if (_planeX != null)
                {
                    _planeX.SetInput(_baseVolume);
                    _planeX.SetSliceIndex((int) XSlider.Value);
                }

                if (_planeY != null)
                {
                    _planeY.SetInput(_baseVolume);
                    _planeY.SetSliceIndex((int) YSlider.Value);
                }

                if (_planeZ != null)
                {
                    _planeZ.SetInput(_baseVolume);
                    _planeZ.SetSliceIndex((int) ZSlider.Value);
                }

                double[] bounds = _baseVolume.GetBounds();
                System.Diagnostics.Debug.WriteLine($"Bounds: X={bounds[1] - bounds[0]}  Y={bounds[3] - bounds[2]}  Z={bounds[5] - bounds[4]}");
                System.Diagnostics.Debug.WriteLine("Spacing: " + _baseVolume.GetSpacing()[0] + ", " + _baseVolume.GetSpacing()[1] + ", " + _baseVolume.GetSpacing()[2]);
                _rwControl.RenderWindow.Render();
            }
            catch
            {
                // ignore transient update issues while streaming
            }
        }
        #endregion
        #region Slider Updates
        /// <summary>
        /// Renders at once on each change, except when apply-on-mouse-up defers the change to
        /// DragCompleted, when the change comes from code, or when no plane exists yet.
        /// </summary>
        private void XSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ChkApplyOnMouseUp.IsChecked == true && _isDraggingSlider)
                return;
            if (_isProgrammaticSliderUpdate) return;
            if (_planeX == null)
                return;
            _planeX.SetSliceIndex((int) e.NewValue);
            _rwControl.RenderWindow.Render();
        }

        /// <summary>
        /// Same rules as XSlider_ValueChanged, applied to the Y plane.
        /// </summary>
        private void YSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ChkApplyOnMouseUp.IsChecked == true && _isDraggingSlider)
                return;
            if (_isProgrammaticSliderUpdate) return;
            if (_planeY == null)
                return;
            _planeY.SetSliceIndex((int) e.NewValue);
            _rwControl.RenderWindow.Render();
        }

        /// <summary>
        /// Same rules as XSlider_ValueChanged, applied to the Z plane.
        /// </summary>
        private void ZSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (ChkApplyOnMouseUp.IsChecked == true && _isDraggingSlider)
                return;
            if (_isProgrammaticSliderUpdate) return;
            if (_planeZ == null)
                return;
            _planeZ.SetSliceIndex((int) e.NewValue);
            _rwControl.RenderWindow.Render();
        }
        #endregion
        #region UI Helper
        /// <summary>
        /// Shows a status line, a progress percent and optional detail text; a null or empty detail
        /// clears the detail line.
        /// </summary>
        void SetStatus(string status, int pct, string detail)
        {
            TxtStatus.Text = status;
            Pb.Value = pct;
            TxtProgress.Text = string.IsNullOrEmpty(detail) ? "" : detail;
        }

        /// <summary>
        /// Sliders are disabled from the start of a load until its worker finishes, whatever the
        /// outcome.
        /// </summary>
        private void UpdateUiReady(bool ready)
        {
            XSlider.IsEnabled = ready;
            YSlider.IsEnabled = ready;
            ZSlider.IsEnabled = ready;
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog closes without OK.
        /// </summary>
        private string PickFolder()
        {
            using (var d = new FolderBrowserDialog())
            {
                d.Description = "Select a folder containing 2D slices (tif/png/jpg).";
                d.ShowNewFolderButton = false;
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return null;
                return d.SelectedPath;
            }
        }

        /// <summary>
        /// Reads the inputs with clamping rather than rejecting them: scale 1..400 percent, skip
        /// 1..100000 and spacing 1e-9..1e9, with the fallbacks used when text does not parse. As
        /// written it always returns true.
        /// </summary>
        private bool TryReadSettings(out LoadSettings settings)
        {
            int scale = ParseInt(ScalePercentTextBox.Value.ToString(), fallback: 100, min: 1, max: 400);
            int skip = ParseInt(SkipTextBox.Value.ToString(), fallback: 1, min: 1, max: 100000);
            double sx = ParseDouble(SpacingXTextBox.Value.ToString(), fallback: 1.0, min: 1e-9, max: 1e9);
            double sy = ParseDouble(SpacingYTextBox.Value.ToString(), fallback: 1.0, min: 1e-9, max: 1e9);
            double sz = ParseDouble(SpacingZTextBox.Value.ToString(), fallback: 1.0, min: 1e-9, max: 1e9);

            settings = new LoadSettings(scale, skip, sx, sy, sz);
            return true;
        }
        /// <summary>
        /// Counts the files picked by taking every skip-th file from index 0. For example, 10 files
        /// with skip 3 give 1 + 9/3 = 4 (files 0, 3, 6, 9), and 11 files still give 4. Zero files
        /// give 0, and a skip below 1 counts as 1.
        /// </summary>
        private static int CountEligible(int fileCount, int skip)
        {
            if (fileCount <= 0) return 0;
            if (skip < 1) skip = 1;
            return 1 + (fileCount - 1) / skip; // matches fileIndex = logicalIndex*skip for "step" selection
        }
        /// <summary>
        /// Lists top-level files for each extension pattern, removes duplicate paths
        /// case-insensitively and sorts them naturally. Any exception yields an empty array, which
        /// the callers treat as no files.
        /// </summary>
        private string[] GetSortedImageFilesSafe(string folder)
        {
            try
            {
                var exts = new[] {"*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg", "*.bmp"};

                var files = exts
                    .SelectMany(ext => Directory.GetFiles(folder, ext, SearchOption.TopDirectoryOnly))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // Natural sort so 2 < 10
                Array.Sort(files, new NaturalStringComparer());

                return files;
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Parses, falls back on failure, then clamps: "abc" with fallback 100 gives 100, and "900"
        /// with max 400 gives 400.
        /// </summary>
        private static int ParseInt(string s, int fallback, int min, int max)
        {
            if (!int.TryParse(s, out int val))
                val = fallback;
            if (val < min) val = min;
            if (val > max) val = max;
            return val;
        }

        /// <summary>
        /// Works like ParseInt for doubles; parsing follows the current culture's number format.
        /// </summary>
        private static double ParseDouble(string s, double fallback, double min, double max)
        {
            if (!double.TryParse(s, out double val))
                val = fallback;
            if (val < min) val = min;
            if (val > max) val = max;
            return val;
        }

        /// <summary>
        /// Load parameters whose change forces a full rebuild on Update; Skip is at least 1.
        /// </summary>
        sealed class LoadSettings
        {
            public int ScalePercent;
            public int Skip;
            public double SpacingX;
            public double SpacingY;
            public double SpacingZ;

            /// <summary>
            /// Scale factor from the percent, never below 0.01; 50 gives 0.5.
            /// </summary>
            public double ScaleXY => Math.Max(0.01, ScalePercent / 100.0);

            public LoadSettings(int scalePercent, int skip, double spacingX, double spacingY, double spacingZ)
            {
                ScalePercent = scalePercent;
                Skip = Math.Max(1, skip);
                SpacingX = spacingX;
                SpacingY = spacingY;
                SpacingZ = spacingZ;
            }

            /// <summary>
            /// Compares field by field, with the doubles compared exactly; UpdateFolder_Click calls
            /// it directly.
            /// </summary>
            public bool Equals(LoadSettings other)
            {
                if (other == null) return false;
                if (ScalePercent != other.ScalePercent) return false;
                if (Skip != other.Skip) return false;
                if (SpacingX != other.SpacingX) return false;
                if (SpacingY != other.SpacingY) return false;
                if (SpacingZ != other.SpacingZ) return false;
                return true;
            }
        }

        /// <summary>
        /// Orders names so that runs of digits compare by numeric value and other characters
        /// compare case-insensitively.
        /// </summary>
        sealed class NaturalStringComparer : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                if (ReferenceEquals(a, b)) return 0;
                if (a == null) return -1;
                if (b == null) return 1;

                int ia = 0, ib = 0;
                int na = a.Length;
                int nb = b.Length;

                while (ia < na && ib < nb)
                {
                    char ca = a[ia];
                    char cb = b[ib];

                    bool da = char.IsDigit(ca);
                    bool db = char.IsDigit(cb);

                    if (da && db)
                    {
                        // compare full numeric chunks as numbers
                        long va = 0, vb = 0;
                        // Example: for "img2" and "img10", both reach digits after "img", and 2 <
                        // 10, so img2 sorts first; plain ordinal order would put img10 first.
                        while (ia < na && char.IsDigit(a[ia]))
                        {
                            va = va * 10 + (a[ia] - '0');
                            ia++;
                        }

                        while (ib < nb && char.IsDigit(b[ib]))
                        {
                            vb = vb * 10 + (b[ib] - '0');
                            ib++;
                        }

                        int c = va.CompareTo(vb);
                        if (c != 0) return c;
                    }
                    else
                    {
                        // Non-digit characters, and a digit facing a non-digit, compare by their
                        // upper-cased code values.
                        int c = char.ToUpperInvariant(ca).CompareTo(char.ToUpperInvariant(cb));
                        if (c != 0) return c;
                        ia++;
                        ib++;
                    }
                }

                // When one name runs out, the name with more characters left is larger. "a01" and
                // "a1" compare equal numerically and end together, giving 0; "a1" against "a1b"
                // gives -1.
                return (na - ia) - (nb - ib);
            }
        }
        #endregion
        #region Decode and Scale to Gray8
        /// <summary>
        /// Decodes one image file to 8-bit gray at the given scale. Indexed images are first
        /// redrawn into a 24-bit RGB bitmap, then the image is resampled to the target size and
        /// each pixel becomes one luminance byte. The result is w × h bytes in row-major order.
        /// </summary>
        static byte[] DecodeAndScaleToGray8(string file, double scaleXY, out int outW, out int outH)
        {
            using (var source = new Bitmap(file))
            {
                // Target size is truncated and never below 1; a 1000 × 800 image at 0.5 gives 500
                // × 400.
                int w = Math.Max(1, (int) (source.Width * scaleXY));
                int h = Math.Max(1, (int) (source.Height * scaleXY));

                using (Bitmap unindexed = (source.PixelFormat & PixelFormat.Indexed) != 0
                           ? new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb)
                           : (Bitmap) source.Clone())
                {
                    if ((source.PixelFormat & PixelFormat.Indexed) != 0)
                    {
                        using (var g = Graphics.FromImage(unindexed))
                        {
                            g.InterpolationMode = InterpolationMode.Bilinear;
                            g.DrawImage(source, 0, 0, source.Width, source.Height);
                        }
                    }

                    using (Bitmap scaled = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                    {
                        using (var g = Graphics.FromImage(scaled))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                            g.DrawImage(unindexed, 0, 0, w, h);
                        }

                        Rectangle rect = new Rectangle(0, 0, w, h);
                        var data = scaled.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

                        byte[] gray = new byte[w * h];
                        // Each locked row is Stride bytes, padded to a multiple of four. Width 5
                        // gives 15 pixel bytes and a stride of 16, and only the first w * 3 bytes
                        // are read.
                        byte[] row = new byte[data.Stride];

                        for (int y = 0; y < h; y++)
                        {
                            System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, row, 0,
                                data.Stride);
                            for (int x = 0; x < w; x++)
                            {
                                int i = x * 3;
                                // 24bpp bitmaps store each pixel as blue, green, red. The gray
                                // value uses the 0.299/0.587/0.114 luma weights, so pure red at
                                // 255 becomes 76.
                                byte r = row[i + 2], g = row[i + 1], b = row[i + 0];
                                gray[y * w + x] = (byte) (0.299 * r + 0.587 * g + 0.114 * b);
                            }
                        }

                        scaled.UnlockBits(data);
                        outW = w;
                        outH = h;
                        return gray;
                    }
                }
            }
        }
        #endregion
    }
}
