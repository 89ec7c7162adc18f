/*
 * Turns the wizard's controls into one ProcParams snapshot, and provides two helpers for the
 * processing code: a number parser that ignores the system locale, and an in-place copy of a
 * detail band from one voxel volume into another. CaptureParamsOnUi reads the sliders, check boxes
 * and text boxes. It clamps most values into fixed ranges, makes kernel sizes odd, and turns on a
 * group of repair options whenever edge fill is checked. The volume helper works on flat byte
 * arrays laid out as d slices of h rows of w bytes, and rewrites only the box-shaped band it
 * derives from the cut direction and percentages.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Collections.Concurrent;
using System.Windows.Threading;

namespace _3D_Viewer_V2
{
    public partial class StlExportWizardWindow : Window
    {
        /// <summary>
        /// Copies an axis-aligned slab of detail01 over base01, where both hold voxels indexed
        /// z*w*h + y*w + x. The slab starts cutPct percent in from the side chosen by dir, reaches
        /// bandPct percent deeper along that one axis, and spans the other two axes fully. Example:
        /// w=200, cutPct=25, bandPct=10 give cutX=50 and bandX=20, so a Left cut copies x 50..69
        /// and a RightToLeft cut copies x 130..149 in every row of every slice.
        /// </summary>
        private static void ApplyDetailBandToVolumeInPlace(byte[] base01, byte[] detail01, int w, int h, int d, int dir, double cutPct, double bandPct)
        {
            // Null or mismatched arrays and direction codes outside 0..5 leave base01 untouched.
            if (base01 == null || detail01 == null) return;
            if (base01.Length != detail01.Length) return;
            if (dir < 0 || dir > 5) return;

            // Out-of-range percentages are clamped rather than rejected; a band of 0.01 percent or
            // less counts as no band.
            cutPct = Math.Max(0.0, Math.Min(90.0, cutPct));
            bandPct = Math.Max(0.0, Math.Min(50.0, bandPct));
            if (bandPct <= 0.01) return;

            int sliceSize = w * h;

            int cutX = Clamp((int)Math.Round((cutPct / 100.0) * w), 0, w);
            int cutY = Clamp((int)Math.Round((cutPct / 100.0) * h), 0, h);
            int cutZ = Clamp((int)Math.Round((cutPct / 100.0) * d), 0, d);

            // Each band is at least one voxel thick, even when bandPct of a small dimension rounds
            // to zero.
            int bandX = Math.Max(1, (int)Math.Round((bandPct / 100.0) * w));
            int bandY = Math.Max(1, (int)Math.Round((bandPct / 100.0) * h));
            int bandZ = Math.Max(1, (int)Math.Round((bandPct / 100.0) * d));

            int x0 = 0, x1 = w;
            int y0 = 0, y1 = h;
            int z0 = 0, z1 = d;

            if (dir == (int)CutawayDirection.Left)
            {
                int a = cutX;
                x0 = Clamp(a, 0, w);
                x1 = Clamp(a + bandX, 0, w);
            }
            else if (dir == (int)CutawayDirection.RightToLeft)
            {
                // Directions measured from the far side mirror the cut, so the band ends at w -
                // cutX instead of starting at cutX.
                int a = w - cutX;
                x0 = Clamp(a - bandX, 0, w);
                x1 = Clamp(a, 0, w);
            }
            else if (dir == (int)CutawayDirection.Top)
            {
                int a = cutY;
                y0 = Clamp(a, 0, h);
                y1 = Clamp(a + bandY, 0, h);
            }
            else if (dir == (int)CutawayDirection.BottomToTop)
            {
                int a = h - cutY;
                y0 = Clamp(a - bandY, 0, h);
                y1 = Clamp(a, 0, h);
            }
            else if (dir == (int)CutawayDirection.Closer)
            {
                int a = cutZ;
                z0 = Clamp(a, 0, d);
                z1 = Clamp(a + bandZ, 0, d);
            }
            else // dir == 5
            {
                int a = d - cutZ;
                z0 = Clamp(a - bandZ, 0, d);
                z1 = Clamp(a, 0, d);
            }

            // Clamping can collapse the band, for example when a + band clamps back to a at the
            // far edge; an empty box copies nothing.
            if (!(x1 > x0 && y1 > y0 && z1 > z0)) return;
            // A box covering the whole volume is skipped, so base01 is never replaced wholesale by
            // detail01.
            if (x0 == 0 && x1 == w && y0 == 0 && y1 == h && z0 == 0 && z1 == d) return;

            for (int z = z0; z < z1; z++)
            {
                int zOff = z * sliceSize;
                for (int yy = y0; yy < y1; yy++)
                {
                    int rowOff = zOff + yy * w;
                    // Both arrays are byte[], so BlockCopy byte offsets equal element indices, and
                    // the same index serves source and destination because the two arrays share
                    // one layout.
                    int srcIdx = rowOff + x0;
                    int copyLen = x1 - x0;
                    System.Buffer.BlockCopy(detail01, srcIdx, base01, srcIdx, copyLen);
                }
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so only '.' is the decimal separator whatever the
        /// system locale; blank or unparseable text gives defaultValue.
        /// </summary>
        private static double ParseDouble(string s, double defaultValue)
        {
            if (string.IsNullOrWhiteSpace(s)) return defaultValue;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                return v;
            return defaultValue;
        }

        /// <summary>
        /// Reads the WPF controls directly, so it has to run on the UI thread that owns them;
        /// RenderSlicePreviewAsync calls it there and hands the result to a worker thread.
        /// </summary>
        private ProcParams CaptureParamsOnUi()
        {
            var p = new ProcParams();

            p.Scale01 = Clamp(sldScale.Value / 100.0, 0.2, 1.0);
            p.Window = Clamp(sldWindow.Value, 1, 255);
            p.Level = Clamp(sldLevel.Value, 0, 255);

            p.UseGaussian = (chkGaussian.IsChecked == true);
            p.GaussianSigma = Clamp(sldGaussianSigma.Value, 0.0, 10.0);
            // A non-zero Gaussian kernel size is made odd: 4 becomes 5, 31 stays 31, and 0 stays
            // 0.
            p.GaussianK = (int)Math.Round(Clamp(sldGaussianK.Value, 0, 31));
            if (p.GaussianK > 0 && (p.GaussianK % 2 == 0)) p.GaussianK += 1;

            p.CropXPercent = Clamp(sldCropX.Value, 10, 100);
            p.CropYPercent = Clamp(sldCropY.Value, 10, 100);

            p.UseOtsu = (chkOtsu.IsChecked == true);
            p.Invert = (chkInvert.IsChecked == true);
            p.Thresh = Clamp(sldThresh.Value, 0, 255);

            p.FloodFill = (chkFloodFill.IsChecked == true);
            p.FloodTol = (int)Math.Round(Clamp(sldFloodTol.Value, 0, 50));

            p.CloseK = (int)Math.Round(Clamp(sldClose.Value, 0, 15));
            p.OpenK = (int)Math.Round(Clamp(sldOpen.Value, 0, 15));

            p.KeepLargest = (chkKeepLargest.IsChecked == true);
            // ParseInt gets 500 as its default here, and any negative result is raised to 0.
            p.MinArea = ParseInt(tbMinArea.Text, 500);
            if (p.MinArea < 0) p.MinArea = 0;

            p.BuildFull = (chkBuildFull.IsChecked == true);
            p.RoiZPercent = Clamp(sldRoiZ.Value, 2, 100);

            p.FolderPath = txtFolderPath?.Text?.Trim();

            // The range start is 1-based and never below 1; the end defaults to 0 and is never
            // negative.
            p.RangeStart1Based = ParseInt(tbRangeStart?.Text, 1);
            if (p.RangeStart1Based < 1) p.RangeStart1Based = 1;

            p.RangeEnd1Based = ParseInt(tbRangeEnd?.Text, 0);
            if (p.RangeEnd1Based < 0) p.RangeEnd1Based = 0;

            p.UseEdgeFill = (chkEdgeFill.IsChecked == true);
            p.OuterContourOnly = (chkOuterContourOnly.IsChecked == true);
            p.FillHoles2D = (chkFillHoles2D.IsChecked == true);
            p.Watertight3D = (chkWatertight3D.IsChecked == true);

            p.OuterContourAllParts = (chkOuterContourAllParts.IsChecked == true);
            p.OuterContourMinArea = ParseInt(tbOuterContourMinArea.Text, 800);
            if (p.OuterContourMinArea < 0) p.OuterContourMinArea = 0;

            p.UseSobelEnhance = (chkSobelEnhance.IsChecked == true);
            p.SobelAlpha = Clamp(sldSobelAlpha.Value, 0.0, 5.0);
            // The Sobel aperture is clamped to 1..7 and then made odd, so 2, 4 and 6 become 3, 5
            // and 7.
            p.SobelK = (int)Math.Round(Clamp(sldSobelK.Value, 1, 7));
            if (p.SobelK % 2 == 0) p.SobelK += 1;

            p.FillZGaps = (chkFillZGaps.IsChecked == true);
            p.ZGapMax = (int)Math.Round(Clamp(sldZGapMax.Value, 0, 20));

            p.FillMissingSlices = (chkFillMissingSlices.IsChecked == true);
            p.MissingSliceMaxRun = (int)Math.Round(Clamp(sldMissingSliceMaxRun.Value, 0, 50));

            p.Close3D = (chkClose3D.IsChecked == true);
            p.Close3DRadius = (int)Math.Round(Clamp(sldClose3DRadius.Value, 0, 8));

            // Only preview modes 3 and 4 make ProcessSlice build the extra edge and Sobel images.
            p.DebugEdges = (cmbPreviewMode != null && cmbPreviewMode.SelectedIndex == 3);
            p.DebugSobel = (cmbPreviewMode != null && cmbPreviewMode.SelectedIndex == 4);

            p.CannyLow = (int)Math.Round(Clamp(sldCannyLow.Value, 0, 255));
            p.CannyHigh = (int)Math.Round(Clamp(sldCannyHigh.Value, 0, 255));
            p.EdgeCloseK = (int)Math.Round(Clamp(sldEdgeClose.Value, 0, 15));

            // Edge fill forces the outer-contour, hole-filling, watertight, Z-gap, missing-slice
            // and 3D close options on in the snapshot, whatever their check boxes show; the boxes
            // themselves are not changed.
            if (p.UseEdgeFill)
            {
                if (!p.OuterContourOnly) p.OuterContourOnly = true;
                p.OuterContourAllParts = true;
                if (!p.FillHoles2D) p.FillHoles2D = true;
                if (!p.Watertight3D) p.Watertight3D = true;
                if (!p.FillZGaps) p.FillZGaps = true;
                if (!p.FillMissingSlices) p.FillMissingSlices = true;
                if (!p.Close3D) p.Close3D = true;
            }

            // Text that parses is taken as a 0-based slice index; otherwise the 1-based slider
            // value minus 1 is used. Either way the result is clamped to the file range, and to 0
            // when there are no files.
            if (int.TryParse(tbCenterZ.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cz))
                p.CenterZ = Clamp(cz, 0, Math.Max(0, _files.Length - 1));
            else
                p.CenterZ = Clamp((int)Math.Round(sldSlice.Value) - 1, 0, Math.Max(0, _files.Length - 1));

            p.Shrink = (int)Math.Round(Clamp(sldShrink.Value, 1, 4));

            p.SmoothIters = (int)Math.Round(Clamp(sldSmoothIters.Value, 0, 200));
            p.SmoothRelax = Clamp(sldSmoothRelax.Value, 0.0, 1.0);

            p.SpacingX = ParseDouble(txtSpacingX.Text, 1.0);
            p.SpacingY = ParseDouble(txtSpacingY.Text, 1.0);
            p.SpacingZ = ParseDouble(txtSpacingZ.Text, 1.0);
            p.ZSkip = Math.Max(1, (int)Math.Round(Clamp(sldZSkip.Value, 1, 100)));

            p.CutawayEnabled = (chkCutaway.IsChecked == true);
            p.CutawayDir = Math.Max(0, cmbCutawayDir?.SelectedIndex ?? 0);
            p.CutawayPct = Clamp(sldCutawayPct.Value, 0, 90);

            p.CutawayDetailPct = Clamp(sldCutawayDetailPct.Value, 0, 50);
            p.CutawayPreserveDetail = (chkCutawayPreserveDetail.IsChecked == true);

            p.CutawayDetailSkipRepairs = (chkCutawaySkipRepairs?.IsChecked == true);
            p.CutawayDetailThickenVoxels = Math.Max(0, (int)Math.Round(Clamp(sldCutawayThicken.Value, 0, 10)));

            p.PlinthEnabled = (chkPlinth.IsChecked == true);
            // Without the position combo the plinth goes at the end; with it, index 1 means end.
            p.PlinthAtEnd = ((cmbPlinthPos?.SelectedIndex ?? 1) == 1);
            p.PlinthSlices = Math.Max(0, (int)Math.Round(Clamp(sldPlinthSlices.Value, 0, 2000)));
            p.PlinthSquarePct = Clamp(sldPlinthSquare.Value, 0, 100);
            p.PlinthCirclePct = Clamp(sldPlinthCircle.Value, 0, 100);
            p.PlinthPolePct = Clamp(sldPlinthPole.Value, 0, 20);

            p.ExportImages = (chkExportImages.IsChecked == true);
            p.ExportImgOriginal = (chkExportImgOriginal.IsChecked == true);
            p.ExportImgMask = (chkExportImgMask.IsChecked == true);
            p.ExportImgMasked = (chkExportImgMasked.IsChecked == true);
            p.LimitMesh = (chkLimitMesh.IsChecked == true);
            p.MaxTriangles = Math.Max(0, ParseInt(txtMaxTriangles.Text, 0));

            return p;
        }
    }
}
