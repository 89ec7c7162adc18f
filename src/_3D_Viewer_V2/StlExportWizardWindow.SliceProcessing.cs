/*
 * Segments one grayscale slice. ProcessSlice crops the centre, maps it through a window/level ramp
 * to bytes, builds the mask from that, and for the preview may build Canny edge and Sobel images.
 * The two static helpers work on Emgu CV binary images of 0/255 pixels. One fills enclosed holes
 * by flood-filling the background from a padded border; the other redraws external contours as
 * filled regions, keeping either the largest or every one above an area limit. Both return a new
 * Mat that the caller disposes.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BitMiracle.LibTiff.Classic;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Media.Media3D;
using System.Collections.Concurrent;

namespace _3D_Viewer_V2
{
    public partial class StlExportWizardWindow : Window
    {
        /// <summary>
        /// Crops a centred window with each side at least 8 pixels. Example: w=512 and
        /// CropXPercent=80 give cropW=410 and x0=51. OutW/OutH and CropX0/CropY0 describe the
        /// cropped frame shared by every returned array.
        /// </summary>
        private SliceProcResult ProcessSlice(byte[] gray, int w, int h, ProcParams p)
        {
            int cropW = Math.Max(8, (int)Math.Round(w * (p.CropXPercent / 100.0)));
            int cropH = Math.Max(8, (int)Math.Round(h * (p.CropYPercent / 100.0)));
            int x0 = (w - cropW) / 2;
            int y0 = (h - cropH) / 2;

            var cropArr = new byte[cropW * cropH];
            for (int yy = 0; yy < cropH; yy++)
                Buffer.BlockCopy(gray, (y0 + yy) * w + x0, cropArr, yy * cropW, cropW);

            var wl = new byte[cropArr.Length];

            // Maps Level ± Window/2 linearly onto 0..255, clamps values outside that range and
            // truncates fractions. Example: Window 100 and Level 128 give a floor of 78 and a gain
            // of 2.55, so 78 maps to 0, 128 to 127, and 178 or more to 255.
            double wwd = p.Window;
            double wld = p.Level;
            double scaleW = 255.0 / Math.Max(1.0, wwd);
            double wlMinD = wld - (wwd / 2.0);

            for (int i = 0; i < cropArr.Length; i++)
            {
                double v = (cropArr[i] - wlMinD) * scaleW;
                if (v < 0.0) v = 0.0;
                if (v > 255.0) v = 255.0;
                wl[i] = (byte)v;
            }

            // The mask is always built; the edge and Sobel images stay null unless the preview
            // asked for them.
            byte[] mask = BuildMaskFromWl(wl, cropW, cropH, p);

            byte[] edges = null;
            byte[] sobel = null;

            if (p.DebugEdges) edges = BuildEdgesFromWl(wl, cropW, cropH, p);
            if (p.DebugSobel) sobel = BuildSobelFromWl(wl, cropW, cropH, p);

            return new SliceProcResult
            {
                WlGray = wl,
                Mask255 = mask,
                Edges255 = edges,
                Sobel255 = sobel,
                OutW = cropW,
                OutH = cropH,
                CropX0 = x0,
                CropY0 = y0
            };
        }

        /// <summary>
        /// Runs Canny on the windowed crop with a 3x3 aperture and the L1 gradient, can close gaps
        /// with a disk kernel, and returns a w*h array of 0/255 pixels.
        /// </summary>
        private byte[] BuildEdgesFromWl(byte[] wl, int w, int h, ProcParams p)
        {
            using (var gray = new Emgu.CV.Mat(h, w, Emgu.CV.CvEnum.DepthType.Cv8U, 1))
            {
                // A freshly allocated single-channel Mat has rows of exactly w bytes, so the flat
                // array is copied in one block.
                System.Runtime.InteropServices.Marshal.Copy(wl, 0, gray.DataPointer, wl.Length);

                using (var edges = new Emgu.CV.Mat())
                {
                    int lo = Math.Max(0, Math.Min(255, p.CannyLow));
                    int hi = Math.Max(0, Math.Min(255, p.CannyHigh));
                    // Reversed thresholds are swapped so Canny always gets low <= high.
                    if (hi < lo) { int t = lo; lo = hi; hi = t; }

                    Emgu.CV.CvInvoke.Canny(gray, edges, lo, hi, 3, false);

                    if (p.EdgeCloseK > 0)
                    {
                        // Closing (dilate, then erode) bridges edge breaks narrower than the
                        // kernel, with reflected borders.
                        using (var k = MakeDiskKernel(p.EdgeCloseK))
                            Emgu.CV.CvInvoke.MorphologyEx(edges, edges, Emgu.CV.CvEnum.MorphOp.Close, k,
                                new System.Drawing.Point(-1, -1), 1, Emgu.CV.CvEnum.BorderType.Reflect, default);
                    }

                    var outArr = new byte[w * h];
                    System.Runtime.InteropServices.Marshal.Copy(edges.DataPointer, outArr, 0, outArr.Length);
                    return outArr;
                }
            }
        }

        /// <summary>
        /// Fills enclosed holes: the background reachable from the image border stays out and
        /// every other zero pixel becomes foreground.
        /// </summary>
        private static Emgu.CV.Mat FillHoles2D(Emgu.CV.Mat bin255)
        {
            // inv is the inverse inside a one-pixel background frame, so the fill from its corner
            // reaches all background that touches any image border.
            var inv = new Emgu.CV.Mat(bin255.Rows + 2, bin255.Cols + 2, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
            // The frame around the inner view keeps 255 after the inversion, so the corner seed
            // always lies in background.
            inv.SetTo(new Emgu.CV.Structure.MCvScalar(255));
            // invInner shares inv's memory one row and one column in, so the inversion writes
            // straight into inv's interior.
            var invInner = new Emgu.CV.Mat(bin255.Rows, bin255.Cols, Emgu.CV.CvEnum.DepthType.Cv8U, 1, inv.DataPointer + inv.Step + 1, inv.Step);
            Emgu.CV.CvInvoke.BitwiseNot(bin255, invInner);

            // FloodFill needs a mask two pixels larger than the image it fills.
            using (var ffMask = new Emgu.CV.Mat(inv.Rows + 2, inv.Cols + 2, Emgu.CV.CvEnum.DepthType.Cv8U, 1))
            {
                ffMask.SetTo(new Emgu.CV.Structure.MCvScalar(0));
                // With zero tolerances and a fixed range, only 4-connected pixels equal to the
                // seed's 255 are cleared to 0.
                Emgu.CV.CvInvoke.FloodFill(
                    inv, ffMask,
                    new System.Drawing.Point(0, 0),
                    new Emgu.CV.Structure.MCvScalar(0),
                    out _,
                    new Emgu.CV.Structure.MCvScalar(0),
                    new Emgu.CV.Structure.MCvScalar(0),
                    Emgu.CV.CvEnum.Connectivity.FourConnected,
                    Emgu.CV.CvEnum.FloodFillType.FixedRange);
            }

            // After the fill, inv is 255 only at holes, so ORing it in closes them.
            var filled = new Emgu.CV.Mat();
            Emgu.CV.CvInvoke.BitwiseOr(bin255, invInner, filled);

            // The view is disposed before the buffer it points into.
            invInner.Dispose();
            inv.Dispose();
            return filled;
        }

        /// <summary>
        /// minAreaPx wins when positive; otherwise the limit is a fraction of the image area, and
        /// with both 0 there is no limit. Example: 512x512 with fraction 0.01 gives about 2621
        /// pixels.
        /// </summary>
        private static Emgu.CV.Mat FillExternalContours(Emgu.CV.Mat bin255, OuterContourMode mode, int minAreaPx = 0, double minAreaFracIfPxZero = 0.0)
        {
            int total = bin255.Rows * bin255.Cols;
            double minArea = minAreaPx > 0 ? minAreaPx : (minAreaFracIfPxZero > 0 ? (total * minAreaFracIfPxZero) : 0.0);

            using (var contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            using (var hier = new Emgu.CV.Mat())
            {
                // External retrieval returns only outermost contours, so drawing them filled
                // (thickness -1) also covers any holes inside them.
                Emgu.CV.CvInvoke.FindContours(
                    bin255,
                    contours,
                    hier,
                    Emgu.CV.CvEnum.RetrType.External,
                    Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple);

                // With no contours a copy of the input is returned, so the caller always owns a
                // new Mat.
                if (contours.Size == 0) return bin255.Clone();

                var filled = new Emgu.CV.Mat(
                    bin255.Rows,
                    bin255.Cols,
                    Emgu.CV.CvEnum.DepthType.Cv8U,
                    1);

                filled.SetTo(new Emgu.CV.Structure.MCvScalar(0));

                if (mode == OuterContourMode.LargestOnly)
                {
                    double best = -1.0;
                    int bestIdx = -1;

                    for (int i = 0; i < contours.Size; i++)
                    {
                        double ar = Emgu.CV.CvInvoke.ContourArea(contours[i]);
                        if (ar > best)
                        {
                            best = ar;
                            bestIdx = i;
                        }
                    }

                    // The largest contour must reach both the area limit and 0.1% of the image
                    // (about 262 pixels at 512x512); otherwise the input copy is returned.
                    if (bestIdx < 0 || best < Math.Max(minArea, total * 0.001))
                    {
                        filled.Dispose();
                        return bin255.Clone();
                    }

                    Emgu.CV.CvInvoke.DrawContours(
                        filled,
                        contours,
                        bestIdx,
                        new Emgu.CV.Structure.MCvScalar(255),
                        -1,
                        Emgu.CV.CvEnum.LineType.EightConnected);

                    return filled;
                }

                int drawn = 0;

                for (int i = 0; i < contours.Size; i++)
                {
                    double ar = Emgu.CV.CvInvoke.ContourArea(contours[i]);
                    if (ar >= minArea)
                    {
                        Emgu.CV.CvInvoke.DrawContours(
                            filled,
                            contours,
                            i,
                            new Emgu.CV.Structure.MCvScalar(255),
                            -1,
                            Emgu.CV.CvEnum.LineType.EightConnected);

                        drawn++;
                    }
                }

                // When no contour met the limit, the input copy is returned instead of an empty
                // image.
                if (drawn == 0)
                {
                    filled.Dispose();
                    return bin255.Clone();
                }

                return filled;
            }
        }
    }
}
