/*
 * Builds the guided part of the STL export wizard. Print-intent presets, the repair-strength combo
 * and the polish slider write values into the detailed checkbox and slider controls. Derived
 * ProcParams copies drive the fast and segmentation previews, and occupied-bounds cutaway helpers
 * trim 3D masks and single slices. A final validator counts open and non-manifold edges before
 * export. _guidedWorkflowLoaded gates most handlers until the Loaded handler has run once. The
 * usual order is preset, then repair strength, then polish, because repair strength overwrites
 * sliders the preset just set. EnforceGuidedSafetyBeforeBuild re-applies the print-safety settings
 * before a build.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Kitware.VTK;

namespace _3D_Viewer_V2
{
    public partial class StlExportWizardWindow : Window
    {
        /// <summary>
        /// Set once by StlWorkflow_Loaded. Before that, the selection-change, tab and slider
        /// handlers below skip preset application and preview queuing, so control initialisation
        /// cannot trigger them.
        /// </summary>
        private bool _guidedWorkflowLoaded;
        private readonly string _datasetPath;
        private readonly vtkImageData _volumeForSpacing;
        private readonly Func<string, double, (byte[] Gray, int W, int H)> _decode;
        private string _currentFolder;
        private readonly DispatcherTimer _debounce;
        private string _lastSettingsPath;
        private CancellationTokenSource _renderCts;
        private bool _isBusy;
        private vtkRenderer _renderer;
        private vtkRenderWindow _rw;
        private vtkActor _actor;
        private RenderWindowControl _vtkCtrl;
        private bool _vtkReady;

        // Fast preview: coarser scale and slice step, milder repairs.
        private ProcParams MakeFastPreviewParams(ProcParams source)
        {
            // All adjustments below go to p, the value returned by Clone, not to source.
            ProcParams p = source.Clone();
            // Converts the 1-based start to a 0-based index. A start of 0 or below clamps to the
            // first file.
            int firstIndex = Math.Max(0, p.RangeStart1Based - 1);
            // RangeEnd1Based=0 in the settings UI means "through the last file".
            int lastIndex = p.RangeEnd1Based <= 0
                ? Math.Max(0, _files.Length - 1)
                : Math.Min(Math.Max(0, _files.Length - 1), p.RangeEnd1Based - 1);
            // Swaps a reversed range so the count below is still positive instead of negative.
            if (firstIndex > lastIndex) { int tmp = firstIndex; firstIndex = lastIndex; lastIndex = tmp; }
            // At least 1, even when _files is empty and both indices are 0, so the step division
            // below never works on zero.
            int selectedCount = Math.Max(1, lastIndex - firstIndex + 1);

            p.BuildFull = true; // stable 3D marching cubes
            // Caps the working scale at 0.25 and leaves smaller scales unchanged.
            p.Scale01 = Math.Min(p.Scale01, 0.25);

            // Draft preview budget: about 90 slices of the selected range.
            int previewStep = Math.Max(1, (int)Math.Ceiling(selectedCount / 90.0));
            p.ZSkip = Math.Max(p.ZSkip, previewStep);

            // The draft keeps the gap, missing-slice and closing repairs small.
            p.ZGapMax = Math.Min(p.ZGapMax, 2);
            p.MissingSliceMaxRun = Math.Min(p.MissingSliceMaxRun, 1);
            p.Close3DRadius = Math.Min(p.Close3DRadius, 1);
            p.CutawayDetailThickenVoxels = Math.Min(p.CutawayDetailThickenVoxels, 1);
            // Outer-contour-only without cutaway turns the 3D watertight pass off in the draft.
            // All other combinations keep the setting from source.
            if (p.OuterContourOnly && !p.CutawayEnabled) p.Watertight3D = false;
            // Shrink is forced to 1 whatever the source value was.
            p.Shrink = 1;
            p.SmoothIters = Math.Min(p.SmoothIters, 6);
            p.SmoothRelax = Math.Min(p.SmoothRelax, 0.08);

            return p;
        }

        // Segmentation preview: threshold only and show the plain mask, without any
        // contour, filling, cutaway or plinth steps.
        private ProcParams MakeSegmentationPreviewParams(ProcParams source)
        {
            ProcParams p = source.Clone();
            p.UseEdgeFill = false;
            p.OuterContourOnly = false;
            p.OuterContourAllParts = false;
            p.FillHoles2D = false;
            p.Watertight3D = false;
            p.FillZGaps = false;
            p.FillMissingSlices = false;
            p.Close3D = false;
            p.CutawayEnabled = false;
            p.PlinthEnabled = false;
            return p;
        }


        // Cutaway acts only in occupied object bounds. Using full-frame fractions after an
        // outer-contour/edge-band crop exposed untouched parts of the original scan.
        private static bool TryGetOccupiedBounds(
            byte[] vol01, int w, int h, int d,
            out int minX, out int maxX, out int minY, out int maxY, out int minZ, out int maxZ)
        {
            // Starts min values past the far edge and max values at -1, so the first nonzero voxel
            // sets both. If none is found, max stays below min and the method returns false.
            minX = w; minY = h; minZ = d; maxX = -1; maxY = -1; maxZ = -1;
            // A null array or a length other than w*h*d returns false, with the out values still
            // at these sentinels.
            if (vol01 == null || vol01.Length != w * h * d) return false;

            int sliceLen = w * h;
            for (int z = 0; z < d; z++)
            for (int y = 0; y < h; y++)
            {
                // The layout is x fastest, then y, then z, so voxel (x,y,z) is at z*w*h + y*w + x.
                // Every helper below indexes the same way.
                int row = z * sliceLen + y * w;
                for (int x = 0; x < w; x++)
                {
                    if (vol01[row + x] == 0) continue;
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                    if (z < minZ) minZ = z; if (z > maxZ) maxZ = z;
                }
            }
            // True only when at least one nonzero voxel was seen on every axis.
            return maxX >= minX && maxY >= minY && maxZ >= minZ;
        }

        /// <summary>
        /// Turns a depth percentage into a cut coordinate inside [min,max]. The percentage is
        /// clamped to 0..95%, and the amount is kept between 1 and span-1. With directionSign&lt;0
        /// the cut is min+amount and callers clear everything below it. Otherwise it is
        /// max-amount+1 and callers clear everything above it. Example: min=10, max=109, 30% gives
        /// span 100 and amount 30, so the min-side cut is 40 and the max-side cut is 80.
        /// </summary>
        private static int GetOccupiedCutPlane(int min, int max, int directionSign, double depthPct)
        {
            int span = Math.Max(1, max - min + 1);
            // A one-voxel extent has no room for a cut, so the only coordinate is returned.
            if (span <= 1) return min;
            double frac = Math.Max(0.0, Math.Min(0.95, depthPct / 100.0));
            int amount = Math.Max(1, Math.Min(span - 1, (int)Math.Round(span * frac)));
            return directionSign < 0 ? Math.Min(max, min + amount) : Math.Max(min, max - amount + 1);
        }

        // Restores original scanned voxels in a thin band adjacent to the cut plane, so
        // internal anatomy stays visible in the reveal. The band follows the cut plane
        // computed from the occupied bounds.
        private static void ApplyDetailBandAtOccupiedCutPlaneInPlace(
            byte[] solid01, byte[] detail01, int w, int h, int d, int dir,
            double cutDepthPct, double detailDepthPct)
        {
            // A null array or mismatched lengths leave solid01 untouched.
            if (solid01 == null || detail01 == null || solid01.Length != detail01.Length) return;
            // A detail depth of 0.01% or less means no band at all.
            if (detailDepthPct <= 0.01) return;

            int minX, maxX, minY, maxY, minZ, maxZ;
            // The bounds, and so the cut plane, come from solid01's current occupancy, not from
            // detail01. An empty solid leaves everything unchanged.
            if (!TryGetOccupiedBounds(solid01, w, h, d, out minX, out maxX, out minY, out maxY, out minZ, out maxZ)) return;
            int sliceLen = w * h;

            // dir pairs are 0/1 for X, 2/3 for Y and 4/5 for Z. Even values remove the min side.
            // Any other value falls through all three branches and does nothing.
            if (dir == 0 || dir == 1)
            {
                bool removeMinSide = dir == 0;
                int cut = GetOccupiedCutPlane(minX, maxX, removeMinSide ? -1 : 1, cutDepthPct);
                int spanX = maxX - minX + 1;
                // The band is at least one voxel thick and at most half the occupied span. For
                // example, spanX=100 with detailDepthPct=15 gives 15 voxels. When removeMinSide is
                // true and cut=60, x runs from 60 to 74, clamped to maxX.
                int bandVoxels = Math.Max(1, (int)Math.Round(spanX * Math.Min(0.50, detailDepthPct / 100.0)));
                // The band lies on the kept side of the cut: from cut upward when the min side is
                // removed, and from cut downward otherwise. Both ends are clamped to the occupied
                // bounds.
                int x0 = removeMinSide ? cut : Math.Max(minX, cut - bandVoxels + 1);
                int x1 = removeMinSide ? Math.Min(maxX, cut + bandVoxels - 1) : cut;
                for (int z = minZ; z <= maxZ; z++)
                {
                    int zBase = z * sliceLen;
                    for (int y = minY; y <= maxY; y++)
                    {
                        int row = zBase + y * w;
                        // Copies both zero and nonzero detail values, so voxels inside the band
                        // that are empty in detail01 become empty in solid01.
                        for (int x = x0; x <= x1; x++) solid01[row + x] = detail01[row + x];
                    }
                }
                return;
            }

            if (dir == 2 || dir == 3)
            {
                bool removeMinSide = dir == 2;
                int cut = GetOccupiedCutPlane(minY, maxY, removeMinSide ? -1 : 1, cutDepthPct);
                int spanY = maxY - minY + 1;
                // Same sizing as the X branch: 1 row at least, and at most half the occupied Y
                // span.
                int bandRows = Math.Max(1, (int)Math.Round(spanY * Math.Min(0.50, detailDepthPct / 100.0)));
                int y0 = removeMinSide ? cut : Math.Max(minY, cut - bandRows + 1);
                int y1 = removeMinSide ? Math.Min(maxY, cut + bandRows - 1) : cut;
                for (int z = minZ; z <= maxZ; z++)
                {
                    int zBase = z * sliceLen;
                    for (int y = y0; y <= y1; y++)
                        Buffer.BlockCopy(detail01, zBase + y * w + minX, solid01, zBase + y * w + minX, maxX - minX + 1);
                }
                return;
            }

            if (dir == 4 || dir == 5)
            {
                bool removeMinSide = dir == 4;
                int cut = GetOccupiedCutPlane(minZ, maxZ, removeMinSide ? -1 : 1, cutDepthPct);
                int spanZ = maxZ - minZ + 1;
                // Same sizing rule as X and Y, measured in slices of the occupied Z span.
                int bandSlices = Math.Max(1, (int)Math.Round(spanZ * Math.Min(0.50, detailDepthPct / 100.0)));
                int z0 = removeMinSide ? cut : Math.Max(minZ, cut - bandSlices + 1);
                int z1 = removeMinSide ? Math.Min(maxZ, cut + bandSlices - 1) : cut;
                // Each slice in the band is copied within the occupied X and Y bounds.
                for (int z = z0; z <= z1; z++)
                    for (int y = minY; y <= maxY; y++)
                        Buffer.BlockCopy(detail01, z * sliceLen + y * w + minX, solid01, z * sliceLen + y * w + minX, maxX - minX + 1);
            }
        }

        // Cutaway on a 3D mask, kept inside the object's occupied bounds so it does not
        // reveal unrelated parts of the full field of view.
        private static void ApplyCutawayAtOccupiedBoundsInPlace(byte[] vol01, int w, int h, int d, int dir, double cutDepthPct)
        {
            // With no occupied voxel, or a null or mis-sized array, the volume is left unchanged.
            int minX, maxX, minY, maxY, minZ, maxZ;
            if (!TryGetOccupiedBounds(vol01, w, h, d, out minX, out maxX, out minY, out maxY, out minZ, out maxZ)) return;

            int sliceLen = w * h;
            if (dir == 0 || dir == 1)
            {
                bool removeMinSide = dir == 0;
                // The cut voxel itself stays. The min-side branch clears minX..cut-1 and the
                // max-side branch clears cut+1..maxX, inside the occupied Y and Z bounds.
                int cut = GetOccupiedCutPlane(minX, maxX, removeMinSide ? -1 : 1, cutDepthPct);
                for (int z = minZ; z <= maxZ; z++)
                {
                    int zBase = z * sliceLen;
                    for (int y = minY; y <= maxY; y++)
                    {
                        int row = zBase + y * w;
                        if (removeMinSide)
                        {
                            for (int x = minX; x < cut; x++) vol01[row + x] = 0;
                        }
                        else
                        {
                            for (int x = cut + 1; x <= maxX; x++) vol01[row + x] = 0;
                        }
                    }
                }
                return;
            }

            if (dir == 2 || dir == 3)
            {
                bool removeMinSide = dir == 2;
                int cut = GetOccupiedCutPlane(minY, maxY, removeMinSide ? -1 : 1, cutDepthPct);
                for (int z = minZ; z <= maxZ; z++)
                {
                    int zBase = z * sliceLen;
                    if (removeMinSide)
                    {
                        // Clears whole rows rather than only minX..maxX. This gives the same
                        // result, because minX and maxX are global bounds, so every voxel outside
                        // them is already zero.
                        for (int y = minY; y < cut; y++) Array.Clear(vol01, zBase + y * w, w);
                    }
                    else
                    {
                        for (int y = cut + 1; y <= maxY; y++) Array.Clear(vol01, zBase + y * w, w);
                    }
                }
                return;
            }

            if (dir == 4 || dir == 5)
            {
                bool removeMinSide = dir == 4;
                int cut = GetOccupiedCutPlane(minZ, maxZ, removeMinSide ? -1 : 1, cutDepthPct);
                if (removeMinSide)
                {
                    // Z cuts clear entire slices, for the same reason that no occupied voxel lies
                    // outside the bounds within a slice.
                    for (int z = minZ; z < cut; z++) Array.Clear(vol01, z * sliceLen, sliceLen);
                }
                else
                {
                    for (int z = cut + 1; z <= maxZ; z++) Array.Clear(vol01, z * sliceLen, sliceLen);
                }
            }
        }

        // Display cut after threshold. X/Y cuts use the occupied bounds of each slice
        // instead of the full frame; Z cuts use the slice index within the stack.
        private static void ApplyCutawayToSliceByOccupiedBoundsInPlace(
            byte[] mask255, int w, int h, int sliceIndex0Based, int totalSlices, ProcParams p)
        {
            // A null mask, or cutaway switched off, leaves the slice unchanged.
            if (mask255 == null || !p.CutawayEnabled) return;

            // Bounds are measured on this slice alone, so X and Y cuts follow each slice's own
            // extent and the cut position can differ from slice to slice.
            int minX = w, maxX = -1, minY = h, maxY = -1;
            for (int y = 0; y < h; y++)
            {
                int row = y * w;
                for (int x = 0; x < w; x++)
                {
                    if (mask255[row + x] == 0) continue;
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                }
            }
            // An empty slice needs no X or Y cut. Z directions go on, because they depend only on
            // the slice index.
            if (p.CutawayDir <= 3 && (maxX < minX || maxY < minY)) return; // already empty

            if (p.CutawayDir == 0 || p.CutawayDir == 1)
            {
                bool removeMinSide = p.CutawayDir == 0;
                int cut = GetOccupiedCutPlane(minX, maxX, removeMinSide ? -1 : 1, p.CutawayPct);
                for (int y = minY; y <= maxY; y++)
                {
                    int row = y * w;
                    if (removeMinSide)
                    {
                        for (int x = minX; x < cut; x++) mask255[row + x] = 0;
                    }
                    else
                    {
                        for (int x = cut + 1; x <= maxX; x++) mask255[row + x] = 0;
                    }
                }
            }
            else if (p.CutawayDir == 2 || p.CutawayDir == 3)
            {
                bool removeMinSide = p.CutawayDir == 2;
                int cut = GetOccupiedCutPlane(minY, maxY, removeMinSide ? -1 : 1, p.CutawayPct);
                if (removeMinSide)
                {
                    for (int y = minY; y < cut; y++) Array.Clear(mask255, y * w, w);
                }
                else
                {
                    for (int y = cut + 1; y <= maxY; y++) Array.Clear(mask255, y * w, w);
                }
            }
            else
            {
                // zCount is at least 2, and thresholdSlice is at least 1 and at most 95% of
                // zCount. Example: 200 slices at 50% gives 100. Direction 4 then clears slices
                // 0..99, and direction 5 clears slices 100..199.
                int zCount = Math.Max(2, totalSlices);
                int thresholdSlice = Math.Max(1, (int)Math.Round(zCount * Math.Min(0.95, p.CutawayPct / 100.0)));
                if (p.CutawayDir == 4 && sliceIndex0Based < thresholdSlice) Array.Clear(mask255, 0, mask255.Length);
                else if (p.CutawayDir == 5 && sliceIndex0Based >= zCount - thresholdSlice) Array.Clear(mask255, 0, mask255.Length);
            }
        }

        private void StlWorkflow_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire more than once for a window, for example when it is re-shown. The
            // flag keeps the presets from overwriting user edits a second time.
            if (_guidedWorkflowLoaded) return;
            _guidedWorkflowLoaded = true;

            // With nothing selected, intent index 2 (solid print) is used as the default, matching
            // the fallback used throughout when the combo is missing.
            if (cmbPrintIntent != null && cmbPrintIntent.SelectedIndex < 0) cmbPrintIntent.SelectedIndex = 2;
            // The preset must run before ApplyRepairStrength, because the repair step overwrites
            // the ZGap, missing-slice and Close3D sliders the preset sets.
            ApplyPrintIntentPreset(cmbPrintIntent == null ? 2 : cmbPrintIntent.SelectedIndex);
            ApplyRepairStrength();
            ApplyPolishFromSimpleSlider();
            UpdatePrintIntentSummary();
            UpdateWorkflowUi();
        }

        private void cmbPrintIntent_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The summary text updates even before the workflow is loaded. Everything after this
            // line waits for the flag.
            UpdatePrintIntentSummary();
            if (!_guidedWorkflowLoaded) return;
            ApplyPrintIntentPreset(cmbPrintIntent == null ? 2 : cmbPrintIntent.SelectedIndex);
            ApplyRepairStrength();
            ApplyPolishFromSimpleSlider();
            UpdateWorkflowUi();
            QueuePreview();
        }

        private void btnApplyPrintIntent_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the selection handler, this is not gated on _guidedWorkflowLoaded, so a click
            // re-applies the whole chain at any time.
            ApplyPrintIntentPreset(cmbPrintIntent == null ? 2 : cmbPrintIntent.SelectedIndex);
            ApplyRepairStrength();
            ApplyPolishFromSimpleSlider();
            UpdatePrintIntentSummary();
            UpdateWorkflowUi();
            QueuePreview();
        }

        private void tabWorkflow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_guidedWorkflowLoaded) return;
            // Ignore selection-change events bubbling from nested tab controls.
            if (e.Source != tabWorkflow) return;
            UpdateWorkflowUi();
        }

        private void btnWorkflowBack_Click(object sender, RoutedEventArgs e)
        {
            if (tabWorkflow == null) return;
            // Clamped at the first tab. The resulting SelectionChanged event refreshes the button
            // states through tabWorkflow_SelectionChanged.
            tabWorkflow.SelectedIndex = Math.Max(0, tabWorkflow.SelectedIndex - 1);
        }

        private void btnWorkflowNext_Click(object sender, RoutedEventArgs e)
        {
            if (tabWorkflow == null) return;
            // Clamped at the last tab, Items.Count-1.
            tabWorkflow.SelectedIndex = Math.Min(tabWorkflow.Items.Count - 1, tabWorkflow.SelectedIndex + 1);
        }

        private void cmbRepairStrength_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_guidedWorkflowLoaded)
            {
                ApplyRepairStrength();
                UpdateWorkflowUi();
                QueuePreview();
            }
        }

        private void sldPolish_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only remaps the smoothing sliders. Unlike the other handlers here, no preview is
            // queued.
            if (_guidedWorkflowLoaded) ApplyPolishFromSimpleSlider();
        }

        private void UpdateWorkflowUi()
        {
            if (btnWorkflowBack != null && tabWorkflow != null) btnWorkflowBack.IsEnabled = tabWorkflow.SelectedIndex > 0;
            if (btnWorkflowNext != null && tabWorkflow != null) btnWorkflowNext.IsEnabled = tabWorkflow.SelectedIndex < tabWorkflow.Items.Count - 1;

            int intent = cmbPrintIntent == null ? 2 : cmbPrintIntent.SelectedIndex;
            // The simple cutaway panel is shown only for intent 3, the safe-cut profile.
            if (pnlCutawaySimple != null) pnlCutawaySimple.Visibility = intent == 3 ? Visibility.Visible : Visibility.Collapsed;
            UpdateSafetyText();
        }

        private void UpdateSafetyText()
        {
            if (txtSafetyStatus == null) return;
            int intent = cmbPrintIntent == null ? 2 : cmbPrintIntent.SelectedIndex;
            // Intents 2, 3 and 4, and any higher index, show the print-safety text. Index -1 (no
            // selection) gets the anatomy text.
            if (intent >= 2)
            {
                txtSafetyStatus.Text = "Print safety ON — the exterior workflow is forced to silhouette filling + 3D cavity filling, the finished volume is padded with outside air, and export is blocked if VTK still reports open boundary edges.";
            }
            else
            {
                txtSafetyStatus.Text = "Anatomy-preserving mode — chambers stay hollow. Small acquisition cracks are repaired and the final mesh still has to pass the closed-boundary check. Choose Solid display if you want all internal spaces filled.";
            }
        }

        private void UpdatePrintIntentSummary()
        {
            if (txtPrintIntentSummary == null || cmbPrintIntent == null) return;
            switch (cmbPrintIntent.SelectedIndex)
            {
                case 0: txtPrintIntentSummary.Text = "Keeps real chambers and internal voids. Only tiny acquisition cracks are repaired. Best for an anatomically faithful model."; break;
                case 1: txtPrintIntentSummary.Text = "Keeps chambers, but applies a stronger automatic crack / missing-slice repair before meshing."; break;
                case 2: txtPrintIntentSummary.Text = "Recommended for reliable printing: keep the segmented exterior, fill the inside, close stack gaps and make a robust solid model."; break;
                case 3: txtPrintIntentSummary.Text = "Split the solid printable body at a plane through the specimen. True internal anatomy is restored only in a shallow band beside the reveal."; break;
                case 4: txtPrintIntentSummary.Text = "Build the same safe solid model and add a plinth plus a narrow support pole."; break;
                default: txtPrintIntentSummary.Text = "Choose what the finished object is for."; break;
            }
        }

        private void ApplyPrintIntentPreset(int intent)
        {
            // Common baseline for all profiles: no flood fill, no edge fill, no contour
            // cropping or cavity filling; the profile below switches on what it needs.
            chkFloodFill.IsChecked = false;
            // Gaussian smoothing is on in every profile with sigma 1. Sobel enhancement is off,
            // but its sliders are reset to fixed values.
            chkGaussian.IsChecked = true; sldGaussianSigma.Value = 1; sldGaussianK.Value = 0;
            chkSobelEnhance.IsChecked = false; sldSobelAlpha.Value = 0.6; sldSobelK.Value = 3;
            chkEdgeFill.IsChecked = false;
            chkOuterContourOnly.IsChecked = false;
            chkOuterContourAllParts.IsChecked = false;
            chkFillHoles2D.IsChecked = false;
            chkWatertight3D.IsChecked = false;
            chkCutaway.IsChecked = false;
            chkCutawayPreserveDetail.IsChecked = false;
            chkCutawaySkipRepairs.IsChecked = false;
            sldCutawayThicken.Value = 1;
            chkPlinth.IsChecked = false;
            sldClose.Value = 0; sldOpen.Value = 0; chkKeepLargest.IsChecked = false;
            // Z-gap filling, missing-slice filling and 3D closing are on for every profile. Each
            // case below only sets their strengths.
            chkFillZGaps.IsChecked = true;
            chkFillMissingSlices.IsChecked = true;
            chkClose3D.IsChecked = true;
            chkLimitMesh.IsChecked = true;
            chkBuildFull.IsChecked = true;
            sldShrink.Value = 1;

            switch (intent)
            {
                // Index 2, and any index not listed, including -1, take the default branch and get
                // the solid base.
                case 0: // anatomy-preserving
                    sldZGapMax.Value = 1;
                    sldMissingSliceMaxRun.Value = 1;
                    sldClose3DRadius.Value = 1;
                    txtMaxTriangles.Text = "1200000";
                    break;
                case 1: // balanced repair
                    sldZGapMax.Value = 2;
                    sldMissingSliceMaxRun.Value = 1;
                    sldClose3DRadius.Value = 1;
                    txtMaxTriangles.Text = "1000000";
                    break;
                case 3: // safe cut
                    ApplySolidDisplayBase();
                    chkCutaway.IsChecked = true;
                    chkCutawayPreserveDetail.IsChecked = true;
                    chkCutawaySkipRepairs.IsChecked = true;
                    sldCutawayPct.Value = 50;
                    sldCutawayDetailPct.Value = 15;
                    sldCutawayThicken.Value = 1;
                    txtMaxTriangles.Text = "750000";
                    break;
                case 4: // solid + plinth
                    ApplySolidDisplayBase();
                    chkPlinth.IsChecked = true;
                    // The plinth gets at least 40 slices. A larger value already on the slider is
                    // kept.
                    sldPlinthSlices.Value = Math.Max(40, sldPlinthSlices.Value);
                    sldPlinthSquare.Value = 55;
                    sldPlinthCircle.Value = 45;
                    sldPlinthPole.Value = 3;
                    txtMaxTriangles.Text = "600000";
                    break;
                default: // solid print
                    ApplySolidDisplayBase();
                    txtMaxTriangles.Text = "600000";
                    break;
            }

            txtStatus.Text = "Profile applied. Check the red mask on several slices, then build the safe 3D preview.";
        }

        /// <summary>
        /// Shared by intents 2, 3 and 4 and by any unlisted index. It turns on exterior-only
        /// closing while leaving per-slice chambers open.
        /// </summary>
        private void ApplySolidDisplayBase()
        {
            chkEdgeFill.IsChecked = false;          // never flood the background
            chkOuterContourOnly.IsChecked = true;   // remove extra islands
            // Keep all object contours above the minimum area.
            chkOuterContourAllParts.IsChecked = true;
            tbOuterContourMinArea.Text = "80";
            chkFillHoles2D.IsChecked = false;       // preserve chambers on each slice
            chkWatertight3D.IsChecked = true;       // close only the exterior object
            chkFillZGaps.IsChecked = true;
            sldZGapMax.Value = 2;
            chkFillMissingSlices.IsChecked = true;
            sldMissingSliceMaxRun.Value = 1;
            chkClose3D.IsChecked = true;
            sldClose3DRadius.Value = 1;
            chkKeepLargest.IsChecked = false;       // preserve segmented parts
            sldShrink.Value = 1;                    // no hidden ablation
        }

        private void ApplyRepairStrength()
        {
            if (cmbRepairStrength == null) return;
            int intent = cmbPrintIntent == null ? 2 : cmbPrintIntent.SelectedIndex;
            // A SelectedIndex of -1 counts as strength 0. Index 1, and any index above 2, use the
            // final else branch.
            int strength = Math.Max(0, cmbRepairStrength.SelectedIndex);

            // The three sliders always end with values from this method when the combo exists.
            // Example: strength 2 with intent 3 gives ZGapMax 4, MissingSliceMaxRun 2 and
            // Close3DRadius 2. The same strength with intent 0 gives 2, 2 and 1.
            if (strength == 0)
            {
                sldZGapMax.Value = 1;
                sldMissingSliceMaxRun.Value = 1;
                sldClose3DRadius.Value = 1;
            }
            else if (strength == 2)
            {
                sldZGapMax.Value = intent >= 2 ? 4 : 2;
                sldMissingSliceMaxRun.Value = 2;
                sldClose3DRadius.Value = intent >= 2 ? 2 : 1;
            }
            else
            {
                sldZGapMax.Value = intent >= 2 ? 2 : 1;
                sldMissingSliceMaxRun.Value = 1;
                sldClose3DRadius.Value = 1;
            }

            // Solid, Safe-cut and Solid-plinth profiles keep the exterior-only closing.
            if (intent >= 2)
            {
                chkFillHoles2D.IsChecked = false;       // do not fill every chamber
                chkWatertight3D.IsChecked = true;       // let 3D coherence close only exterior openings
                chkOuterContourOnly.IsChecked = true;
                chkOuterContourAllParts.IsChecked = true;
            }
        }

        private void ApplyPolishFromSimpleSlider()
        {
            if (sldPolish == null || sldSmoothIters == null || sldSmoothRelax == null) return;
            // Maps 0..100 linearly. At 0 this gives 2 iterations and relax 0.035. At 50 it gives
            // 16 and 0.0725. At 100 it gives 30 and 0.11.
            double x = Math.Max(0.0, Math.Min(1.0, sldPolish.Value / 100.0)); // 0..1
            sldSmoothIters.Value = Math.Round(2 + 28 * x);
            sldSmoothRelax.Value = 0.035 + 0.075 * x;
        }

        private void EnforceGuidedSafetyBeforeBuild()
        {
            // Before the guided workflow has loaded, no settings are forced.
            if (!_guidedWorkflowLoaded) return;
            int intent = cmbPrintIntent == null ? 2 : cmbPrintIntent.SelectedIndex;

            // Print-safety invariants applied before every build.
            chkBuildFull.IsChecked = true;
            // Shrink is reset to 1 for every intent, so no erosion is applied at build time.
            sldShrink.Value = 1; // no hidden ablation
            if (intent >= 2) // Solid display / Safe cut / Solid with plinth
            {
                // No edge-background flood fill, outer contours only, and close exterior leaks.
                chkEdgeFill.IsChecked = false;
                chkOuterContourOnly.IsChecked = true;
                chkOuterContourAllParts.IsChecked = true;
                chkFillHoles2D.IsChecked = false; // preserve chambers on each slice
                chkWatertight3D.IsChecked = true; // close only exterior openings, not chambers

                chkFillZGaps.IsChecked = true;
                chkFillMissingSlices.IsChecked = true;
                chkClose3D.IsChecked = true;
            }
            // Cutaway is only used by the Safe cut profile.
            if (intent != 3)
            {
                chkCutaway.IsChecked = false;
                chkCutawayPreserveDetail.IsChecked = false;
                chkCutawaySkipRepairs.IsChecked = false;
            }
            // Intents 3 and 4 keep whatever plinth setting they have.
            if (intent != 4 && intent != 3)
            {
                // Outside the plinth profiles, the plinth is only kept from tab 4 on.
                if (tabWorkflow == null || tabWorkflow.SelectedIndex < 4) chkPlinth.IsChecked = false;
            }
        }

        // Final print-readiness check and conservative repair after boundary fill,
        // decimation and smoothing. Topology is intentionally checked last.
        private vtkPolyData PrepareMeshForExport(vtkPolyData mesh, out bool safe, out string message)
        {
            // Defaults to unsafe, so every early return below blocks export unless the checks
            // pass.
            safe = false;
            message = "Mesh validation did not run.";
            // Fewer than 4 points or no polygons cannot form a closed surface. The input is
            // returned unchanged.
            if (mesh == null || mesh.GetNumberOfPoints() < 4 || mesh.GetNumberOfPolys() < 1)
            {
                message = "The generated mesh is empty or too small to export.";
                return mesh;
            }

            try
            {
                mesh = TryCleanPolyData(mesh);
                long open = CountMeshEdges(mesh, true, false);
                long nonManifold = CountMeshEdges(mesh, false, true);
                // The code treats a negative count as the validator being unable to run. The mesh
                // is returned unvalidated and safe stays false.
                if (open < 0 || nonManifold < 0)
                {
                    message = "The installed VTK build could not run the topology validator. For safety, this STL will not be exported.";
                    return mesh;
                }

                // Boundary holes are filled only when open edges exist. If the filler returns
                // null, the current mesh is kept, but both counts are still recomputed.
                if (open > 0)
                {
                    vtkPolyData repaired = TryFillBoundaryHoles(mesh);
                    if (repaired != null)
                    {
                        mesh = TryCleanPolyData(repaired);
                        mesh = RebuildMeshNormals(mesh);
                    }
                    open = CountMeshEdges(mesh, true, false);
                    nonManifold = CountMeshEdges(mesh, false, true);
                }

                // Both counts must be exactly zero. A negative count from the recount also fails
                // here.
                safe = open == 0 && nonManifold == 0;
                if (safe)
                {
                    message = $"PASS — closed printable mesh. {mesh.GetNumberOfPolys():N0} triangles, no open or non-manifold edges detected.";
                }
                else
                {
                    // Max(0, …) keeps negative counts from the recount from showing as negative
                    // numbers in the message.
                    message = $"Mesh still contains {Math.Max(0, open):N0} open boundary edge(s) and {Math.Max(0, nonManifold):N0} non-manifold edge(s) after automatic repair.";
                }
                return mesh;
            }
            catch (Exception ex)
            {
                // Any exception during cleaning, counting or repair blocks export. The returned
                // mesh is whatever was assigned last before the failure.
                safe = false;
                message = "Mesh safety validation failed: " + ex.Message;
                return mesh;
            }
        }
    }
}
