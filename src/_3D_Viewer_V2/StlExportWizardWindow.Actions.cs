/*
 * Connects the STL export wizard's controls to a debounced preview, loads the image stack from a
 * folder, saves and restores the tuning controls as JSON, sets their starting values, and holds
 * two static helpers for the cutaway detail band. Most control events end in QueuePreview, which
 * restarts the _debounce timer so a burst of changes leads to one refresh. Settings are written to
 * and read from UiSettings dictionaries keyed by control name, so the save and load lists must
 * name the same controls. Loading settings reapplies the derived workflow state, then
 * re-enumerates the slice files and queues a preview. MakeCutawayDetailParams produces gentler
 * processing parameters, and ApplyDetailBandToSliceMaskInPlace copies a band of that detail mask
 * into the printable mask beside the cut.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using BitMiracle.LibTiff.Classic;
using System.Runtime.InteropServices;

using Kitware.VTK;

namespace _3D_Viewer_V2
{
    public partial class StlExportWizardWindow
    {
        /// <summary>
        /// Subscribes the wizard's controls to their handlers. Only the folder, range and settings
        /// controls are checked for null first; every other control here is dereferenced directly
        /// and so must exist when this runs.
        /// </summary>
        private void HookUi()
        {
            // One RoutedEventHandler instance serves every Checked and Unchecked subscription
            // below. Slider ValueChanged and ComboBox SelectionChanged use other delegate types,
            // so those get their own lambdas that call the same method.
            var requestPreviewRefresh = new RoutedEventHandler((_, __) => QueuePreview());

            if (btnBrowseFolder != null)
                btnBrowseFolder.Click += (_, __) => BrowseForFolderAndLoad();

            if (btnReloadFolder != null)
                btnReloadFolder.Click += (_, __) =>
                {
                    // Reloading re-enumerates the folder, which resets the slice slider to 1, and
                    // then asks for a fresh preview.
                    LoadSliceFiles(true);
                    QueuePreview();
                };

            if (btnSaveSettings != null)
                btnSaveSettings.Click += (_, __) => SaveSettingsAs();

            if (btnLoadSettings != null)
                btnLoadSettings.Click += (_, __) =>
                {
                    LoadSettingsFromPick();                    
                };

            if (txtFolderPath != null)
                txtFolderPath.TextChanged += (_, __) =>
                {
                    
                };

            if (tbRangeStart != null)
                tbRangeStart.TextChanged += (_, __) =>
                {
                    
                };

            if (tbRangeEnd != null)
                tbRangeEnd.TextChanged += (_, __) =>
                {
                    
                };

            // Moving through slices goes through the same debounce as the processing parameters,
            // so scrubbing quickly renders only the slice where the slider settles.
            sldSlice.ValueChanged += (_, __) => QueuePreview();
            sldScale.ValueChanged += (_, __) => QueuePreview();
            cmbPreviewMode.SelectionChanged += (_, __) => QueuePreview();

            sldWindow.ValueChanged += (_, __) => QueuePreview();
            sldLevel.ValueChanged += (_, __) => QueuePreview();

            sldCropX.ValueChanged += (_, __) => QueuePreview();
            sldCropY.ValueChanged += (_, __) => QueuePreview();

            chkOtsu.Checked += requestPreviewRefresh;
            chkOtsu.Unchecked += requestPreviewRefresh;
            chkInvert.Checked += requestPreviewRefresh;
            chkInvert.Unchecked += requestPreviewRefresh;
            sldThresh.ValueChanged += (_, __) => QueuePreview();

            chkFloodFill.Checked += requestPreviewRefresh;
            chkFloodFill.Unchecked += requestPreviewRefresh;
            sldFloodTol.ValueChanged += (_, __) => QueuePreview();
            chkEdgeFill.Checked += requestPreviewRefresh;
            chkEdgeFill.Unchecked += requestPreviewRefresh;
            chkOuterContourOnly.Checked += requestPreviewRefresh;
            chkOuterContourOnly.Unchecked += requestPreviewRefresh;
            chkFillHoles2D.Checked += requestPreviewRefresh;
            chkFillHoles2D.Unchecked += requestPreviewRefresh;
            chkWatertight3D.Checked += requestPreviewRefresh;
            chkWatertight3D.Unchecked += requestPreviewRefresh;
            chkOuterContourAllParts.Checked += requestPreviewRefresh;
            chkOuterContourAllParts.Unchecked += requestPreviewRefresh;
            tbOuterContourMinArea.TextChanged += (_, __) => QueuePreview();

            chkGaussian.Checked += requestPreviewRefresh;
            chkGaussian.Unchecked += requestPreviewRefresh;
            sldGaussianSigma.ValueChanged += (_, __) => QueuePreview();
            sldGaussianK.ValueChanged += (_, __) => QueuePreview();

            chkSobelEnhance.Checked += requestPreviewRefresh;
            chkSobelEnhance.Unchecked += requestPreviewRefresh;
            sldSobelAlpha.ValueChanged += (_, __) => QueuePreview();
            sldSobelK.ValueChanged += (_, __) => QueuePreview();

            sldCannyLow.ValueChanged += (_, __) => QueuePreview();
            sldCannyHigh.ValueChanged += (_, __) => QueuePreview();
            sldEdgeClose.ValueChanged += (_, __) => QueuePreview();

            sldClose.ValueChanged += (_, __) => QueuePreview();
            sldOpen.ValueChanged += (_, __) => QueuePreview();

            chkKeepLargest.Checked += requestPreviewRefresh;
            chkKeepLargest.Unchecked += requestPreviewRefresh;
            tbMinArea.TextChanged += (_, __) => QueuePreview();

            // Building a preview and exporting are awaited directly on click rather than
            // debounced, so each click starts its own run.
            btnBuildPreview.Click += async (_, __) => await BuildAndPreviewAsync(true);
            btnExportStl.Click += async (_, __) => await BuildAndExportAsync();

            sldZSkip.ValueChanged += (_, __) => QueuePreview();

            chkCutaway.Checked += requestPreviewRefresh;
            chkCutaway.Unchecked += requestPreviewRefresh;
            cmbCutawayDir.SelectionChanged += (_, __) => QueuePreview();
            sldCutawayPct.ValueChanged += (_, __) => QueuePreview();
            sldCutawayDetailPct.ValueChanged += (_, __) => QueuePreview();
            chkCutawayPreserveDetail.Checked += requestPreviewRefresh;
            chkCutawayPreserveDetail.Unchecked += requestPreviewRefresh;
            chkCutawaySkipRepairs.Checked += requestPreviewRefresh;
            chkCutawaySkipRepairs.Unchecked += requestPreviewRefresh;
            sldCutawayThicken.ValueChanged += (_, __) => QueuePreview();
            chkPlinth.Checked += requestPreviewRefresh;
            chkPlinth.Unchecked += requestPreviewRefresh;
            cmbPlinthPos.SelectionChanged += (_, __) => QueuePreview();
            sldPlinthSlices.ValueChanged += (_, __) => QueuePreview();
            sldPlinthSquare.ValueChanged += (_, __) => QueuePreview();
            sldPlinthCircle.ValueChanged += (_, __) => QueuePreview();
            sldPlinthPole.ValueChanged += (_, __) => QueuePreview();
        }

        /// <summary>
        /// Stopping and then starting _debounce restarts its countdown from the latest change. For
        /// example, dragging a slider raises many ValueChanged events, but the timer only elapses
        /// once the drag has paused for a full interval.
        /// </summary>
        private void QueuePreview()
        {
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>
        /// Resolves the stack folder from the path text box first, then from _datasetPath. A file
        /// path falls back to its containing directory, and a directory path is used as is. On
        /// success it fills _files, enables the slice slider and reports the count in the status
        /// line.
        /// </summary>
        private void LoadSliceFiles(bool fromUi = false)
        {
            try
            {
                string folder = null;

                if (txtFolderPath != null && !string.IsNullOrWhiteSpace(txtFolderPath.Text))
                    folder = txtFolderPath.Text.Trim();

                // This fallback is used only when the text box is missing or blank, so a path the
                // user typed always wins over the dataset path.
                if (string.IsNullOrWhiteSpace(folder) && !string.IsNullOrWhiteSpace(_datasetPath))
                {
                    if (File.Exists(_datasetPath))
                        folder = Path.GetDirectoryName(_datasetPath);
                    else if (Directory.Exists(_datasetPath))
                        folder = _datasetPath;
                }

                // On this early return, _files and _currentFolder keep their earlier values; only
                // the status line and the slider change.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                {
                    txtStatus.Text = "Dataset folder not found.";
                    sldSlice.IsEnabled = false;
                    return;
                }

                // Only the top directory is searched, so images in subfolders are not part of the
                // stack.
                var exts = new[] { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" };
                // A file matched by two patterns (on Windows "*.tif" also matches ".tiff") is listed
                // once, and the sort is natural, so "s2" comes before "s10" as in the main window.
                _files = exts
                    .SelectMany(e => Directory.GetFiles(folder, e, SearchOption.TopDirectoryOnly))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(f => f, new MainWindow.NaturalStringComparer())
                    .ToArray();

                // An existing folder with no matching images leaves _files as an empty array and
                // disables the slider.
                if (_files.Length == 0)
                {
                    txtStatus.Text = "No images found in folder.";
                    sldSlice.IsEnabled = false;
                    return;
                }

                // The slider is 1-based over the file list. For example, 240 files give the range
                // 1 to 240, and the label starts at "1 / 240".
                sldSlice.Minimum = 1;
                sldSlice.Maximum = _files.Length;
                sldSlice.Value = 1;
                sldSlice.IsEnabled = true;

                lblSliceIndex.Content = $"1 / {_files.Length}";
                txtStatus.Text = $"Loaded {_files.Length} slices.";

                // _currentFolder is updated only after a successful enumeration.
                // BrowseForFolderAndLoad uses it as the starting folder for the dialog.
                _currentFolder = folder;
                // The text box is filled only when it is blank, which happens when the folder came
                // from _datasetPath. A typed path is never rewritten.
                if (txtFolderPath != null && string.IsNullOrWhiteSpace(txtFolderPath.Text))
                    txtFolderPath.Text = folder;

                // The range boxes are given "1" and "0" only when blank, matching the fallbacks
                // ParseInt is given on save. Values the user entered or a settings file restored
                // are kept across reloads.
                if (tbRangeStart != null && string.IsNullOrWhiteSpace(tbRangeStart.Text))
                    tbRangeStart.Text = "1";
                if (tbRangeEnd != null && string.IsNullOrWhiteSpace(tbRangeEnd.Text))
                    tbRangeEnd.Text = "0";
            }
            catch (Exception ex)
            {
                // Any I/O exception from the enumeration, such as access denied, ends here; the
                // message goes to the status line and the slider is disabled.
                txtStatus.Text = "Failed to enumerate slices: " + ex.Message;
                sldSlice.IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns settings.json inside a per-user folder under the roaming application-data
        /// directory, creating that folder if needed. If creating it throws, a bare file name is
        /// returned instead, which resolves against the process's current directory.
        /// </summary>
        private string GetSettingsFilePath()
        {
            try
            {
                var root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "IxreTo",
                    "StlExportWizard");

                Directory.CreateDirectory(root);
                return Path.Combine(root, "settings.json");
            }
            catch
            {
                return "StlExportWizard.settings.json";
            }
        }

        /// <summary>
        /// Opens a folder dialog that starts at _currentFolder, then at _datasetPath if it is a
        /// directory, and otherwise at the user's documents folder. A confirmed choice is written
        /// to the path box and loaded. Directory.Exists returns false for a null path, so an unset
        /// _datasetPath falls through to the documents folder.
        /// </summary>
        private void BrowseForFolderAndLoad()
        {
            try
            {
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
                {
                    dlg.Description = "Select the folder containing the image stack";
                    dlg.SelectedPath = !string.IsNullOrWhiteSpace(_currentFolder) && Directory.Exists(_currentFolder)
                        ? _currentFolder
                        : (Directory.Exists(_datasetPath)
                            ? _datasetPath
                            : Environment.GetFolderPath(Environment.SpecialFolder.Personal));

                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // Cancelling, or picking a path that no longer exists, leaves the folder,
                        // the file list and the preview unchanged.
                        if (Directory.Exists(dlg.SelectedPath))
                        {
                            // The text box is set before LoadSliceFiles runs because that method
                            // reads the folder from the box first.
                            if (txtFolderPath != null)
                                txtFolderPath.Text = dlg.SelectedPath;

                            LoadSliceFiles(true);
                            QueuePreview();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Folder browse failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Captures the folder, the slice range and every listed tuning control into a UiSettings
        /// object and writes it as indented JSON. A control that is null is skipped, so its key is
        /// missing from the file. Errors are reported in the status line and are not rethrown.
        /// </summary>
        private void SaveSettingsToPathInternal(string path)
        {
            try
            {
                // ParseInt is given 1 as the fallback for the range start and 0 for the range end,
                // the same values LoadSliceFiles puts into blank range boxes.
                var s = new UiSettings
                {
                    FolderPath = txtFolderPath?.Text?.Trim(),
                    RangeStart1 = ParseInt(tbRangeStart?.Text, 1),
                    RangeEnd1 = ParseInt(tbRangeEnd?.Text, 0)
                };

                // These local helpers capture s and key each value by the control's field name.
                // Renaming a control field therefore changes its key, and files saved earlier no
                // longer restore that control.
                void putD(Slider sl, string key) { if (sl != null) s.Doubles[key] = sl.Value; }
                void putT(TextBox tb, string key) { if (tb != null) s.Texts[key] = tb.Text ?? ""; }
                // IsChecked is a nullable bool, so an indeterminate checkbox is stored as false.
                void putC(System.Windows.Controls.CheckBox cb, string key) { if (cb != null) s.Bools[key] = cb.IsChecked == true; }

                // This list has to mirror the getD, getC and getT calls in
                // LoadSettingsFromPathInternal. A control added to only one side is either never
                // saved or never restored.
                putD(sldScale, nameof(sldScale)); putD(sldPolish, nameof(sldPolish)); putD(sldZSkip, nameof(sldZSkip));
                putD(sldWindow, nameof(sldWindow)); putD(sldLevel, nameof(sldLevel));
                putD(sldCropX, nameof(sldCropX)); putD(sldCropY, nameof(sldCropY));
                putD(sldGaussianSigma, nameof(sldGaussianSigma)); putD(sldGaussianK, nameof(sldGaussianK));
                putD(sldSobelAlpha, nameof(sldSobelAlpha)); putD(sldSobelK, nameof(sldSobelK));
                putD(sldThresh, nameof(sldThresh)); putD(sldFloodTol, nameof(sldFloodTol));
                putD(sldClose, nameof(sldClose)); putD(sldOpen, nameof(sldOpen));
                putD(sldShrink, nameof(sldShrink));
                putD(sldSmoothIters, nameof(sldSmoothIters)); putD(sldSmoothRelax, nameof(sldSmoothRelax));
                putD(sldRoiZ, nameof(sldRoiZ)); putD(sldZGapMax, nameof(sldZGapMax)); putD(sldMissingSliceMaxRun, nameof(sldMissingSliceMaxRun));
                putD(sldClose3DRadius, nameof(sldClose3DRadius));
                putD(sldCannyLow, nameof(sldCannyLow)); putD(sldCannyHigh, nameof(sldCannyHigh));
                putD(sldEdgeClose, nameof(sldEdgeClose));
                putD(sldCutawayPct, nameof(sldCutawayPct)); putD(sldCutawayDetailPct, nameof(sldCutawayDetailPct));
                putD(sldCutawayThicken, nameof(sldCutawayThicken));
                putD(sldPlinthSlices, nameof(sldPlinthSlices)); putD(sldPlinthSquare, nameof(sldPlinthSquare));
                putD(sldPlinthCircle, nameof(sldPlinthCircle)); putD(sldPlinthPole, nameof(sldPlinthPole));

                putC(chkOtsu, nameof(chkOtsu)); putC(chkInvert, nameof(chkInvert));
                putC(chkGaussian, nameof(chkGaussian)); putC(chkSobelEnhance, nameof(chkSobelEnhance));
                putC(chkFloodFill, nameof(chkFloodFill)); putC(chkEdgeFill, nameof(chkEdgeFill));
                putC(chkOuterContourOnly, nameof(chkOuterContourOnly));
                putC(chkOuterContourAllParts, nameof(chkOuterContourAllParts));
                putC(chkFillHoles2D, nameof(chkFillHoles2D));
                putC(chkWatertight3D, nameof(chkWatertight3D));
                putC(chkFillZGaps, nameof(chkFillZGaps)); putC(chkFillMissingSlices, nameof(chkFillMissingSlices)); putC(chkClose3D, nameof(chkClose3D));
                putC(chkKeepLargest, nameof(chkKeepLargest));
                putC(chkBuildFull, nameof(chkBuildFull));
                putC(chkCutaway, nameof(chkCutaway)); putC(chkCutawayPreserveDetail, nameof(chkCutawayPreserveDetail));
                putC(chkCutawaySkipRepairs, nameof(chkCutawaySkipRepairs));
                putC(chkPlinth, nameof(chkPlinth));
                putC(chkExportImages, nameof(chkExportImages));
                putC(chkExportImgOriginal, nameof(chkExportImgOriginal));
                putC(chkExportImgMask, nameof(chkExportImgMask));
                putC(chkExportImgMasked, nameof(chkExportImgMasked));
                putC(chkLimitMesh, nameof(chkLimitMesh));

                putT(txtSpacingX, nameof(txtSpacingX)); putT(txtSpacingY, nameof(txtSpacingY)); putT(txtSpacingZ, nameof(txtSpacingZ));

                putT(tbMinArea, nameof(tbMinArea)); putT(tbCenterZ, nameof(tbCenterZ));
                putT(tbOuterContourMinArea, nameof(tbOuterContourMinArea));
                putT(txtMaxTriangles, nameof(txtMaxTriangles));

                // Combo boxes are stored by SelectedIndex, so reordering their items changes what
                // older files select. cmbPresets is not stored and keeps whatever value it already
                // has when a file is loaded.
                if (cmbPreviewMode != null) s.ComboValues[nameof(cmbPreviewMode)] = cmbPreviewMode.SelectedIndex;
                if (cmbPrintIntent != null) s.ComboValues[nameof(cmbPrintIntent)] = cmbPrintIntent.SelectedIndex;
                if (cmbRepairStrength != null) s.ComboValues[nameof(cmbRepairStrength)] = cmbRepairStrength.SelectedIndex;
                if (cmbCutawayDir != null) s.ComboValues[nameof(cmbCutawayDir)] = cmbCutawayDir.SelectedIndex;
                if (cmbPlinthPos != null) s.ComboValues[nameof(cmbPlinthPos)] = cmbPlinthPos.SelectedIndex;

                // File.WriteAllText replaces any existing file at the path.
                var json = JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(path, json);
                txtStatus.Text = "Settings saved.";
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Settings save failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Saves to the fixed per-user settings file from GetSettingsFilePath, with no dialog.
        /// </summary>
        private void SaveSettingsToFile()
        {
            SaveSettingsToPathInternal(GetSettingsFilePath());
        }

        /// <summary>
        /// Asks for a destination, suggesting the name and folder of the last settings file used.
        /// SaveSettingsToPathInternal reports its own errors in the status line, so
        /// _lastSettingsPath is updated whenever the dialog is confirmed.
        /// </summary>
        private void SaveSettingsAs()
        {
            try
            {
                var dlg = new SaveFileDialog
                {
                    Title = "Save STL Export Wizard settings",
                    Filter = "STL Export Wizard settings (*.stlsettings.json)|*.stlsettings.json|JSON (*.json)|*.json|All files (*.*)|*.*",
                    DefaultExt = ".stlsettings.json",
                    FileName = string.IsNullOrWhiteSpace(_lastSettingsPath)
                        ? "stl_export_settings.stlsettings.json"
                        : Path.GetFileName(_lastSettingsPath)
                };

                if (!string.IsNullOrWhiteSpace(_lastSettingsPath))
                {
                    // If a directory cannot be taken from the remembered path, the exception is
                    // ignored and the dialog opens at its default location.
                    try
                    {
                        dlg.InitialDirectory = Path.GetDirectoryName(_lastSettingsPath);
                    }
                    catch
                    {
                    }
                }

                // ShowDialog returns a nullable bool; only true, from the user confirming, leads
                // to a save.
                if (dlg.ShowDialog(this) == true)
                {
                    SaveSettingsToPathInternal(dlg.FileName);
                    _lastSettingsPath = dlg.FileName;
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Settings save failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Lets the user pick a settings file, loads it and remembers its path for the next save or
        /// load dialog. The file must still exist after the dialog closes.
        /// </summary>
        private void LoadSettingsFromPick()
        {
            try
            {
                var dlg = new OpenFileDialog
                {
                    Title = "Load STL Export Wizard settings",
                    Filter = "STL Export Wizard settings (*.stlsettings.json;*.json)|*.stlsettings.json;*.json|All files (*.*)|*.*"
                };

                if (!string.IsNullOrWhiteSpace(_lastSettingsPath))
                {
                    try
                    {
                        dlg.InitialDirectory = Path.GetDirectoryName(_lastSettingsPath);
                    }
                    catch
                    {
                    }
                }

                if (dlg.ShowDialog(this) == true)
                {
                    if (File.Exists(dlg.FileName))
                    {
                        LoadSettingsFromPathInternal(dlg.FileName);
                        _lastSettingsPath = dlg.FileName;
                    }
                }
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Settings load failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Applies a saved settings file to the controls in a fixed order: folder and range,
        /// sliders, checkboxes, text fields, then combo boxes. After that it recomputes the derived
        /// workflow state, reloads the stack and queues a preview. A key missing from the file
        /// leaves that control as it was, so a partial file changes only what it holds. If the JSON
        /// deserializes to null, the method returns without changing anything or updating the
        /// status.
        /// </summary>
        private void LoadSettingsFromPathInternal(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    txtStatus.Text = "No saved settings found.";
                    return;
                }

                var json = File.ReadAllText(path);
                var s = JsonSerializer.Deserialize<UiSettings>(json);
                if (s == null) return;

                // A file without a folder path keeps the folder currently shown.
                if (txtFolderPath != null && !string.IsNullOrWhiteSpace(s.FolderPath))
                    txtFolderPath.Text = s.FolderPath.Trim();

                // Negative or zero starts are raised to 1, and negative ends are raised to 0. For
                // example, a stored start of -3 is shown as "1". Formatting uses the invariant
                // culture.
                if (tbRangeStart != null) tbRangeStart.Text = Math.Max(1, s.RangeStart1).ToString(CultureInfo.InvariantCulture);
                if (tbRangeEnd != null) tbRangeEnd.Text = Math.Max(0, s.RangeEnd1).ToString(CultureInfo.InvariantCulture);

                // Slider.Value is coerced into the slider's Minimum to Maximum range, so a stored
                // value outside the current XAML range lands at the nearest limit.
                void getD(Slider sl, string key) { if (sl != null && s.Doubles != null && s.Doubles.TryGetValue(key, out var v)) sl.Value = v; }
                // Assigning Text raises TextChanged, so restoring a field such as tbMinArea also
                // queues a preview through its handler.
                void getT(TextBox tb, string key) { if (tb != null && s.Texts != null && s.Texts.TryGetValue(key, out var v)) tb.Text = v; }
                void getC(System.Windows.Controls.CheckBox cb, string key) { if (cb != null && s.Bools != null && s.Bools.TryGetValue(key, out var v)) cb.IsChecked = v; }

                getD(sldScale, nameof(sldScale)); getD(sldPolish, nameof(sldPolish)); getD(sldZSkip, nameof(sldZSkip));
                getD(sldWindow, nameof(sldWindow)); getD(sldLevel, nameof(sldLevel));
                getD(sldCropX, nameof(sldCropX)); getD(sldCropY, nameof(sldCropY));
                getD(sldGaussianSigma, nameof(sldGaussianSigma)); getD(sldGaussianK, nameof(sldGaussianK));
                getD(sldSobelAlpha, nameof(sldSobelAlpha)); getD(sldSobelK, nameof(sldSobelK));
                getD(sldThresh, nameof(sldThresh)); getD(sldFloodTol, nameof(sldFloodTol));
                getD(sldClose, nameof(sldClose)); getD(sldOpen, nameof(sldOpen));
                getD(sldShrink, nameof(sldShrink));
                getD(sldSmoothIters, nameof(sldSmoothIters)); getD(sldSmoothRelax, nameof(sldSmoothRelax));
                getD(sldRoiZ, nameof(sldRoiZ)); getD(sldZGapMax, nameof(sldZGapMax)); getD(sldMissingSliceMaxRun, nameof(sldMissingSliceMaxRun));
                getD(sldClose3DRadius, nameof(sldClose3DRadius));
                getD(sldCannyLow, nameof(sldCannyLow)); getD(sldCannyHigh, nameof(sldCannyHigh));
                getD(sldEdgeClose, nameof(sldEdgeClose));
                getD(sldCutawayPct, nameof(sldCutawayPct)); getD(sldCutawayDetailPct, nameof(sldCutawayDetailPct));
                getD(sldCutawayThicken, nameof(sldCutawayThicken));
                getD(sldPlinthSlices, nameof(sldPlinthSlices)); getD(sldPlinthSquare, nameof(sldPlinthSquare));
                getD(sldPlinthCircle, nameof(sldPlinthCircle)); getD(sldPlinthPole, nameof(sldPlinthPole));

                getC(chkOtsu, nameof(chkOtsu)); getC(chkInvert, nameof(chkInvert));
                getC(chkGaussian, nameof(chkGaussian)); getC(chkSobelEnhance, nameof(chkSobelEnhance));
                getC(chkFloodFill, nameof(chkFloodFill)); getC(chkEdgeFill, nameof(chkEdgeFill));
                getC(chkOuterContourOnly, nameof(chkOuterContourOnly));
                getC(chkOuterContourAllParts, nameof(chkOuterContourAllParts));
                getC(chkFillHoles2D, nameof(chkFillHoles2D));
                getC(chkWatertight3D, nameof(chkWatertight3D));
                getC(chkFillZGaps, nameof(chkFillZGaps)); getC(chkFillMissingSlices, nameof(chkFillMissingSlices)); getC(chkClose3D, nameof(chkClose3D));
                getC(chkKeepLargest, nameof(chkKeepLargest));
                getC(chkBuildFull, nameof(chkBuildFull));
                getC(chkCutaway, nameof(chkCutaway)); getC(chkCutawayPreserveDetail, nameof(chkCutawayPreserveDetail));
                getC(chkCutawaySkipRepairs, nameof(chkCutawaySkipRepairs));
                getC(chkPlinth, nameof(chkPlinth));
                getC(chkExportImages, nameof(chkExportImages));
                getC(chkExportImgOriginal, nameof(chkExportImgOriginal));
                getC(chkExportImgMask, nameof(chkExportImgMask));
                getC(chkExportImgMasked, nameof(chkExportImgMasked));
                getC(chkLimitMesh, nameof(chkLimitMesh));

                getT(txtSpacingX, nameof(txtSpacingX)); getT(txtSpacingY, nameof(txtSpacingY)); getT(txtSpacingZ, nameof(txtSpacingZ));

                getT(tbMinArea, nameof(tbMinArea)); getT(tbCenterZ, nameof(tbCenterZ));
                getT(tbOuterContourMinArea, nameof(tbOuterContourMinArea));
                getT(txtMaxTriangles, nameof(txtMaxTriangles));

                if (cmbPreviewMode != null && s.ComboValues != null && s.ComboValues.TryGetValue(nameof(cmbPreviewMode), out var idx))
                    cmbPreviewMode.SelectedIndex = idx;
                // Print intent is clamped to indices 0 to 4 and repair strength to 0 to 2. The
                // preview-mode, cutaway and plinth indices are applied as stored. The loaded print
                // intent must not apply its profile over the values restored above.
                bool guidedLoaded = _guidedWorkflowLoaded;
                // The earlier flag value is saved in guidedLoaded and put back straight after the
                // print-intent assignment, so only that one assignment runs with the flag cleared.
                _guidedWorkflowLoaded = false;
                if (cmbPrintIntent != null && s.ComboValues != null && s.ComboValues.TryGetValue(nameof(cmbPrintIntent), out var pi))
                    cmbPrintIntent.SelectedIndex = Math.Max(0, Math.Min(4, pi));
                _guidedWorkflowLoaded = guidedLoaded;
                if (cmbRepairStrength != null && s.ComboValues != null && s.ComboValues.TryGetValue(nameof(cmbRepairStrength), out var rs))
                    cmbRepairStrength.SelectedIndex = Math.Max(0, Math.Min(2, rs));
                if (cmbCutawayDir != null && s.ComboValues != null && s.ComboValues.TryGetValue(nameof(cmbCutawayDir), out var cutawayDirIdx))
                    cmbCutawayDir.SelectedIndex = cutawayDirIdx;
                if (cmbPlinthPos != null && s.ComboValues != null && s.ComboValues.TryGetValue(nameof(cmbPlinthPos), out var plinthPosIdx))
                    cmbPlinthPos.SelectedIndex = plinthPosIdx;

                // These steps run after every control has been restored, so they work from the
                // loaded values rather than the previous ones.
                ApplyRepairStrength();
                ApplyPolishFromSimpleSlider();
                EnforceGuidedSafetyBeforeBuild();
                UpdateWorkflowUi();

                // The restored folder text is used to enumerate the stack. LoadSliceFiles resets
                // the slice slider to 1 but leaves the restored range boxes alone because they are
                // no longer blank.
                LoadSliceFiles(true);
                QueuePreview();
                txtStatus.Text = "Settings loaded into the guided workflow.";
            }
            catch (Exception ex)
            {
                txtStatus.Text = "Settings load failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Loads from the fixed per-user settings file. If it does not exist, the status line
        /// reports that no saved settings were found.
        /// </summary>
        private void LoadSettingsFromFile()
        {
            LoadSettingsFromPathInternal(GetSettingsFilePath());
        }

        /// <summary>
        /// Puts the tuning controls at their starting values, the same controls a settings file
        /// restores. The spacing fields keep their XAML value and the folder and range fields are
        /// filled by LoadSliceFiles. The guided workflow applies its print-intent profile over
        /// these once it has loaded.
        /// </summary>
        private void LoadDefaults()
        {
            sldScale.Value = 100; sldPolish.Value = 50; sldZSkip.Value = 1;
            // Window 255 at level 128 passes the grey values through almost unchanged.
            sldWindow.Value = 255; sldLevel.Value = 128;
            sldCropX.Value = 100; sldCropY.Value = 100;
            sldGaussianSigma.Value = 1; sldGaussianK.Value = 0;
            sldSobelAlpha.Value = 0.6; sldSobelK.Value = 3;
            sldFloodTol.Value = 10;
            sldClose.Value = 0; sldOpen.Value = 0;
            sldShrink.Value = 1;
            sldRoiZ.Value = 25; sldZGapMax.Value = 2; sldMissingSliceMaxRun.Value = 1;
            sldClose3DRadius.Value = 1;
            sldCannyLow.Value = 50; sldCannyHigh.Value = 150;
            sldEdgeClose.Value = 0;
            sldCutawayPct.Value = 50; sldCutawayDetailPct.Value = 15;
            sldCutawayThicken.Value = 1;
            sldPlinthSlices.Value = 40; sldPlinthSquare.Value = 55;
            sldPlinthCircle.Value = 45; sldPlinthPole.Value = 3;
            // The smoothing sliders follow the polish slider.
            ApplyPolishFromSimpleSlider();

            // Only these checkboxes are switched on here. The others are not set to false, so they
            // keep the state they had before the call.
            chkGaussian.IsChecked = true;
            chkFillZGaps.IsChecked = true; chkFillMissingSlices.IsChecked = true; chkClose3D.IsChecked = true;
            chkBuildFull.IsChecked = true;
            chkExportImgOriginal.IsChecked = true; chkExportImgMask.IsChecked = true; chkExportImgMasked.IsChecked = true;
            chkLimitMesh.IsChecked = true;

            tbMinArea.Text = "500";
            tbOuterContourMinArea.Text = "800";
            txtMaxTriangles.Text = "600000";

            // The overlay (2) shows the slice with its mask in red; the plinth goes at the end of
            // the stack (1); the detail preset starts at fine detail (2).
            cmbPreviewMode.SelectedIndex = 2;
            cmbRepairStrength.SelectedIndex = 1;
            // The index is taken from the CutawayDirection value, so the items in cmbCutawayDir
            // must stay in the enum's order for the comparisons in
            // ApplyDetailBandToSliceMaskInPlace to match.
            cmbCutawayDir.SelectedIndex = (int)CutawayDirection.Left;
            cmbPlinthPos.SelectedIndex = 1;
            cmbPresets.SelectedIndex = 2;
        }

        /// <summary>
        /// Returns p.Clone() with edge fill, outer-contour, 2D hole filling, 3D watertightness,
        /// morphological close and open, keep-largest and the minimum-area filter all turned off.
        /// Threshold, smoothing and every other field come unchanged from p.
        /// </summary>
        private static ProcParams MakeCutawayDetailParams(ProcParams p)
        {
            // What-if detail for the missing wedge: gentler masking + no aggressive clean flags.
            var d = p.Clone();
            d.UseEdgeFill = false;
            d.OuterContourOnly = false;
            d.FillHoles2D = false;
            d.Watertight3D = false;
            d.CloseK = 0;
            d.OpenK = 0;
            d.KeepLargest = false;
            d.MinArea = 0;
            return d;
        }

        /// <summary>
        /// Overwrites a band of the printable mask with the detail mask next to the cutaway plane.
        /// Both masks are row-major byte arrays of equal length, indexed as y * w + x, and must
        /// hold at least w * h bytes. Nothing changes if either mask is null, their lengths differ,
        /// cutaway or detail preservation is off, or the detail percentage is at most 0.01.
        /// </summary>
        private static void ApplyDetailBandToSliceMaskInPlace(
            byte[] printableMask255,
            byte[] detailMask255,
            int w,
            int h,
            int sliceIndex0Based,
            int totalSlices,
            ProcParams p)
        {
            // Overlay a thin band of detail next to the cut so interior structure remains visible.
            if (printableMask255 == null || detailMask255 == null) return;
            if (printableMask255.Length != detailMask255.Length) return;
            if (!(p.CutawayEnabled && p.CutawayPreserveDetail) || p.CutawayDetailPct <= 0.01) return;

            int dir = p.CutawayDir;
            // The cut position is clamped to 0 to 90 percent and the band width to 0 to 50 percent
            // of the relevant dimension.
            double pct = Math.Max(0.0, Math.Min(90.0, p.CutawayPct));
            double detPct = Math.Max(0.0, Math.Min(50.0, p.CutawayDetailPct));
            // The band width is a share of the width, the height or the slice count, depending on
            // the cut axis. For example, detPct 15 with w = 512 gives 76.8, which rounds to 77
            // columns.
            int dx = (int)Math.Round((detPct / 100.0) * w);
            int dy = (int)Math.Round((detPct / 100.0) * h);
            int dz = (int)Math.Round((detPct / 100.0) * totalSlices);
            // A minimum of 1 keeps a small percentage visible. For example, detPct 0.5 on a
            // 64-pixel width gives 0.32, which rounds to 0 and is raised to 1 column.
            dx = Math.Max(1, dx);
            dy = Math.Max(1, dy);
            dz = Math.Max(1, dz);

            int cutX = (int)Math.Round((pct / 100.0) * w);
            int cutY = (int)Math.Round((pct / 100.0) * h);
            // With the cut clamped to 0 to w, a cut at the far edge gives an empty band instead of
            // indexing past the row.
            cutX = Math.Max(0, Math.Min(w, cutX));
            cutY = Math.Max(0, Math.Min(h, cutY));

            // The band starts at the cut column and extends toward larger x, clipped at w. For
            // example, w = 512, pct 50 and detPct 15 give cutX = 256 and copy columns 256 to 332
            // in every row.
            if (dir == (int)CutawayDirection.Left)
            {
                int a = cutX;
                int b = a;
                int e = Math.Min(w, a + dx);
                for (int y = 0; y < h; y++)
                {
                    int row = y * w;
                    for (int x = b; x < e; x++)
                        printableMask255[row + x] = detailMask255[row + x];
                }
            }
            else if (dir == (int)CutawayDirection.RightToLeft)
            {
                // Here the cut is measured from the right edge and the band lies on its left side.
                // With the same numbers, start is 512 - 256 = 256, and columns 179 to 255 are
                // copied.
                int start = w - cutX;
                int a = Math.Max(0, start - dx);
                int b = start;
                for (int y = 0; y < h; y++)
                {
                    int row = y * w;
                    for (int x = a; x < b; x++)
                        printableMask255[row + x] = detailMask255[row + x];
                }
            }
            else if (dir == (int)CutawayDirection.Top)
            {
                // Horizontal bands are whole rows, so each row is copied in one block. Because the
                // arrays are byte arrays, the BlockCopy byte offsets equal the element indices.
                int a = cutY;
                int b = a;
                int e = Math.Min(h, a + dy);
                for (int y = b; y < e; y++)
                {
                    int row = y * w;
                    Buffer.BlockCopy(detailMask255, row, printableMask255, row, w);
                }
            }
            else if (dir == (int)CutawayDirection.BottomToTop)
            {
                // This mirrors the top case from the bottom edge. For example, h = 400 and pct 50
                // give start 200, and with dy = 60 rows 140 to 199 are copied.
                int start = h - cutY;
                int a = Math.Max(0, start - dy);
                int b = start;
                for (int y = a; y < b; y++)
                {
                    int row = y * w;
                    Buffer.BlockCopy(detailMask255, row, printableMask255, row, w);
                }
            }
            else if (dir == (int)CutawayDirection.Closer)
            {
                // For a cut along the stack, the band is a run of whole slices. Every slice whose
                // 0-based index falls in it takes the full detail mask. For example, 200 slices
                // with pct 50 and detPct 15 give cutZ = 100 and dz = 30, so slices 100 to 129 are
                // replaced.
                int cutZ = (int)Math.Round((pct / 100.0) * totalSlices);
                int a = cutZ;
                int b = Math.Min(totalSlices, cutZ + dz);
                if (sliceIndex0Based >= a && sliceIndex0Based < b)
                    Buffer.BlockCopy(detailMask255, 0, printableMask255, 0, w * h);
            }
            else if (dir == (int)CutawayDirection.FartherToCloser)
            {
                // The cut is counted from the end of the stack, and the band ends there. With 200
                // slices, pct 50 and dz = 30, start is 100, so slices 70 to 99 take the detail
                // mask. A direction value that matches none of the cases leaves the mask
                // unchanged.
                int start = totalSlices - (int)Math.Round((pct / 100.0) * totalSlices);
                int a = Math.Max(0, start - dz);
                int b = start;
                if (sliceIndex0Based >= a && sliceIndex0Based < b)
                    Buffer.BlockCopy(detailMask255, 0, printableMask255, 0, w * h);
            }
        }

    }
}
