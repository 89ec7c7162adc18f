/*
 * Turns the loaded volume image into a triangle surface mesh and writes it as a binary STL file,
 * and also builds three orthogonal slice planes through that volume. SaveSurfaceToFileDialog
 * rebuilds the mesh only when `_cachedOuterSurface` is null or `_outerSurfaceDirty` is set.
 * BuildPrintableOuterSurfaceFast then runs the settings-driven pipeline when `_activeStlSettings`
 * is non-null, and the fixed legacy pipeline otherwise. Before writing, the mesh is capped to
 * `_stlMaxTriangles` triangles. EnsureXYZProjectionActors must create the reslicers and actors
 * before UpdateXYZProjectionFromCrop can position them, and ClearXYZProjectionActors disposes them
 * and nulls the fields so they can be built again.
 */
using Emgu.CV;                 
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Kitware.VTK;
using Microsoft.Win32;
using Newtonsoft.Json;
using Syncfusion.Windows.Shared;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Ink;         
namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Returns a triangulated copy of the mesh, decimated when it has more triangles than
        /// `maxTriangles`. The caller's polydata is left as the source, so a cached mesh keeps its
        /// full resolution. If triangulation yields null, the original input is returned unchanged.
        /// </summary>
        private vtkPolyData ApplyTriangleCap(vtkPolyData poly, int maxTriangles)
        {
            if (poly == null) return null;

            var tri = vtkTriangleFilter.New();
            tri.SetInput(poly);
            tri.Update();

            var triPoly = tri.GetOutput();
            if (triPoly == null) return poly;

            int nTris = (int)triPoly.GetNumberOfPolys();
            // A cap of zero or less means no cap, but the result is still the triangulated mesh.
            if (maxTriangles <= 0 || nTris <= maxTriangles)
                return triPoly;

            // compute reduction fraction to hit approx maxTriangles
            double target = 1.0 - (double)maxTriangles / (double)nTris;
            // The clamps keep the reduction between 0 and 98%. For example, 500,000 triangles with
            // a cap of 100,000 gives 1 − 0.2 = 0.8. A cap of 1,000 on 1,000,000 triangles gives
            // 0.999, which is clamped to 0.98, so the output may exceed the cap. With topology
            // preserved, DecimatePro may also stop short of the target.
            if (target < 0) target = 0;
            if (target > 0.98) target = 0.98;

            var dec = vtkDecimatePro.New();
            dec.SetInput(triPoly);
            dec.SetTargetReduction(target);
            dec.PreserveTopologyOn();
            dec.Update();

            var outPoly = dec.GetOutput();
            return outPoly ?? triPoly;
        }

        /// <summary>
        /// Settings-driven surface extraction. The steps are: optional shrink, optional median and
        /// Gaussian smoothing, an iso value chosen manually or from the opacity range, then either
        /// plain marching cubes or a binary mask with morphological closing and discrete marching
        /// cubes. Optional largest-region, hole-fill, smoothing and decimation steps follow, then
        /// triangulation, cleaning and normals. Returns null when either input is null or the
        /// result has no points.
        /// </summary>
        private vtkPolyData BuildPrintableOuterSurfaceFast_Custom(
    vtkImageData img,
    StlExportSettings s,
    double opacityLow,
    double opacityHigh,
    double surfaceDetail01)
        {
            if (img == null || s == null) return null;

            // ---- decide threshold/iso value ----
            double iso;

            // ---- optional downsample ----
            var dims = img.GetDimensions();
            int longest = Math.Max(dims[0], Math.Max(dims[1], dims[2]));
            // Shrinking happens only when the longest axis exceeds the threshold. For example,
            // with dims 800×800×400, a threshold of 700 and a factor of 2, every axis is halved. A
            // factor below 1 is raised to 1.
            int factor = (longest > s.DownsampleLongestThreshold) ? Math.Max(1, s.DownsampleFactor) : 1;

            vtkImageData work = img;

            // Keep spacing in millimeters so downstream physical-distance STL controls stay meaningful.
            double[] spacing = img.GetSpacing();
            double[] origin = img.GetOrigin();

            if (factor > 1)
            {
                var shrink = vtkImageShrink3D.New();
                shrink.SetInput(img);
                shrink.SetShrinkFactors(factor, factor, factor);
                shrink.AveragingOn();
                shrink.Update();
                work = shrink.GetOutput();
                // Spacing is multiplied by the shrink factor so the shrunken grid still covers the
                // same physical extent as the source.
                work.SetSpacing(
                    spacing[0] * factor,
                    spacing[1] * factor,
                    spacing[2] * factor);
                work.SetOrigin(origin[0], origin[1], origin[2]);
            }

            // ---- optional smoothing before threshold ----
            vtkImageData smoothed = work;

            if (s.UseMedian)
            {
                var med = vtkImageMedian3D.New();
                med.SetInput(smoothed);
                med.SetKernelSize(Math.Max(1, s.MedianKernelX), Math.Max(1, s.MedianKernelY), Math.Max(1, s.MedianKernelZ));
                med.Update();
                smoothed = med.GetOutput();
            }

            if (s.UseGaussian)
            {
                var gs = vtkImageGaussianSmooth.New();
                gs.SetInput(smoothed);
                gs.SetStandardDeviations(Math.Max(0.0001, s.GaussianSigmaX), Math.Max(0.0001, s.GaussianSigmaY), Math.Max(0.0001, s.GaussianSigmaZ));
                gs.Update();
                smoothed = gs.GetOutput();
            }

            // The output of the last smoothing step gets the working spacing and the original
            // origin. When neither filter runs, `smoothed` is the same object as `work`.
            smoothed.SetSpacing(
                work.GetSpacing()[0],
                work.GetSpacing()[1],
                work.GetSpacing()[2]);
            smoothed.SetOrigin(origin[0], origin[1], origin[2]);

            // ---- Threshold baseline & alternative hole-fill solidification ----
            if (s.IsoMode == IsoMode.Manual)
            {
                iso = s.ManualIso;
            }
            else
            {
                // The automatic iso is taken from the opacity window. For example, with low 0,
                // high 255, anchor 0.18, detail 0.5 and nudge 0.10: 0 + 0.18·255 + 0.5·0.10·255 =
                // 45.9 + 12.75 = 58.65.
                iso = opacityLow + s.OpacityAnchor * (opacityHigh - opacityLow) + surfaceDetail01 * s.DetailIsoNudge * (opacityHigh - opacityLow);
            }
            // The iso value is clamped to 1..254 in both the manual and automatic modes.
            iso = Math.Max(1, Math.Min(254, iso));

            vtkAlgorithm isoSource;
            // The closing path is taken only if solidify is enabled and at least one radius is
            // positive. Negative radii count as zero.
            bool useSolidifyClose = s.SolidifyEnabled && (Math.Max(0, s.SolidifyCloseXY) > 0 || Math.Max(0, s.SolidifyCloseZ) > 0);
            if (useSolidifyClose)
            {
                // 1. Create a binary mask (1 = solid, 0 = background)
                var binaryThresh = vtkImageThreshold.New();
                binaryThresh.SetInput(smoothed);
                binaryThresh.ThresholdByUpper(iso);
                binaryThresh.SetInValue(1.0);
                binaryThresh.SetOutValue(0.0);
                binaryThresh.SetOutputScalarTypeToUnsignedChar();
                binaryThresh.Update();

                var binImg = binaryThresh.GetOutput();
                binImg.SetSpacing(smoothed.GetSpacing()[0], smoothed.GetSpacing()[1], smoothed.GetSpacing()[2]);
                binImg.SetOrigin(smoothed.GetOrigin()[0], smoothed.GetOrigin()[1], smoothed.GetOrigin()[2]);

                // 2. Perform hole filling via Morphological Closing (Dilate -> Erode)
                int xyRad = Math.Max(0, s.SolidifyCloseXY);
                int zRad = Math.Max(0, s.SolidifyCloseZ);
                
                // A radius r becomes a kernel of width 2r+1. For example, XY radius 2 and Z radius
                // 0 give a 5×5×1 kernel, so gaps are closed only within each slice.
                int kernelX = 2 * xyRad + 1;
                int kernelY = 2 * xyRad + 1;
                int kernelZ = 2 * zRad + 1;

                // Dilate: background(0) becomes 1 if touching a solid(1) neighbor
                var dilate = vtkImageDilateErode3D.New();
                dilate.SetInput(binImg);
                // With the dilate value at 1 and the erode value at 0, 1-voxels grow into
                // neighbouring 0-voxels across the kernel.
                dilate.SetKernelSize(kernelX, kernelY, kernelZ);
                dilate.SetDilateValue(1.0);
                dilate.SetErodeValue(0.0);
                dilate.Update();

                // Erode: solid(1) becomes 0 if touching a background(0) neighbor, shrinking exterior surfaces back.
                var erode = vtkImageDilateErode3D.New();
                erode.SetInput(dilate.GetOutput());
                erode.SetKernelSize(kernelX, kernelY, kernelZ);
                // The values are swapped here, so 1-voxels next to 0-voxels are eroded. Together
                // with the dilate step this forms a closing: gaps narrower than the kernel stay
                // filled, while the outer boundary returns close to where it was.
                erode.SetDilateValue(0.0);
                erode.SetErodeValue(1.0);
                erode.Update();

                var solidifiedImg = erode.GetOutput();
                solidifiedImg.SetSpacing(binImg.GetSpacing()[0], binImg.GetSpacing()[1], binImg.GetSpacing()[2]);
                solidifiedImg.SetOrigin(binImg.GetOrigin()[0], binImg.GetOrigin()[1], binImg.GetOrigin()[2]);

                // 3. Discrete marching cubes for binary mask (label 1)
                var mcBinary = vtkDiscreteMarchingCubes.New();
                mcBinary.SetInput(solidifiedImg);
                // Only the boundary of label 1 (the solid class) is extracted. From here on,
                // `isoSource` is a filter that later stages connect to by output port.
                mcBinary.GenerateValues(1, 1.0, 1.0);
                mcBinary.ComputeNormalsOff();
                mcBinary.ComputeGradientsOff();
                mcBinary.ComputeScalarsOff();
                mcBinary.Update();

                isoSource = mcBinary;
            }
            else
            {
                // Standard scalar Marching Cubes surface extraction
                var mc = vtkMarchingCubes.New();
                mc.SetInput(smoothed);
                mc.SetValue(0, iso);
                mc.ComputeNormalsOff();
                mc.ComputeGradientsOff();
                mc.ComputeScalarsOff();
                mc.Update();
                isoSource = mc;
            }

            // ---- Cleanup Pipeline: Largest Region -> Holes -> Triangles -> Clean -> Smooth ----
            if (s.KeepLargestRegion)
            {
                var conn = vtkPolyDataConnectivityFilter.New();
                conn.SetInputConnection(isoSource.GetOutputPort());
                // Only the largest connected piece of the surface is kept, which drops small
                // separate fragments.
                conn.SetExtractionModeToLargestRegion();
                conn.Update();
                isoSource = conn;
            }

            if (s.FillHoles)
            {
                var holes = vtkFillHolesFilter.New();
                holes.SetInputConnection(isoSource.GetOutputPort());
                // Holes whose size is below `HoleSize` are closed with new polygons.
                holes.SetHoleSize(s.HoleSize);
                holes.Update();
                isoSource = holes;
            }

            vtkAlgorithm src = isoSource;

            // ---- Triangulate (CRITICAL for watertight slicers) ----
            var tri2 = vtkTriangleFilter.New();
            // Triangulation runs on both paths, so every later stage receives only triangles.
            tri2.SetInputConnection(src.GetOutputPort());
            tri2.Update();
            src = tri2;

            // ---- Clean mesh (welds overlapping edge points) ----
            var cln = vtkCleanPolyData.New();
            // Coincident points are merged, so neighbouring triangles share vertices instead of
            // holding duplicates.
            cln.SetInputConnection(src.GetOutputPort());
            cln.Update();
            src = cln;

            // ---- Mesh Smoothing ----
            if (s.SmoothMesh)
            {
                var sm = vtkSmoothPolyDataFilter.New();
                sm.SetInputConnection(src.GetOutputPort());
                sm.SetNumberOfIterations(Math.Max(0, s.SmoothIterations));
                sm.SetRelaxationFactor(Math.Max(0.0, Math.Min(1.0, s.SmoothRelaxation)));
                sm.FeatureEdgeSmoothingOff();
                // Feature-edge smoothing is off and boundary smoothing is on. Relaxation is
                // clamped to 0..1 and the iteration count to 0 or more.
                sm.BoundarySmoothingOn();
                sm.Update();
                src = sm;
            }

            // ---- Mesh Decimation ----
            if (s.Decimate)
            {
                var dec = vtkDecimatePro.New();
                dec.SetInputConnection(src.GetOutputPort());
                // The target reduction is clamped to 0..0.98. Topology is preserved only when the
                // setting asks for it.
                dec.SetTargetReduction(Math.Max(0.0, Math.Min(0.98, s.TargetReduction)));
                if (s.PreserveTopology)
                    dec.PreserveTopologyOn();
                dec.Update();
                src = dec;
            }

            // ---- final normals (for smooth shading) ----
            var nrm = vtkPolyDataNormals.New();
            nrm.SetInputConnection(src.GetOutputPort());
            // Splitting is off, so points are not duplicated along sharp edges. Consistency and
            // auto-orient make the triangle winding agree and turn the normals to face outward.
            nrm.SplittingOff();
            nrm.ConsistencyOn();
            nrm.AutoOrientNormalsOn();
            nrm.Update();

            var poly = nrm.GetOutput();
            // Both a null result and a mesh with zero points are reported to the caller as null.
            if (poly == null || poly.GetNumberOfPoints() == 0)
                return null;

            return poly;
        }


        /// <summary>
        /// Fixed-parameter surface pipeline used when no STL settings are active. It reads
        /// `rsOpacity` and `_surfaceDetail` from the window to choose the iso value, smoothing and
        /// decimation.
        /// </summary>
        private vtkPolyData BuildPrintableOuterSurfaceFast_Legacy(vtkImageData img)
        {
            if (img == null) return null;

            // ---- 1) optional downsample for huge datasets ----
            var dims = img.GetDimensions();
            int longest = Math.Max(dims[0], Math.Max(dims[1], dims[2]));
            // Grids whose longest axis exceeds 700 voxels are halved on every axis. Smaller grids
            // are used as they are.
            int factor = (longest > 700) ? 2 : 1;

            vtkImageData work = img;
            double[] spacing = img.GetSpacing();
            double[] origin  = img.GetOrigin();

            if (factor > 1)
            {
                var shrink = vtkImageShrink3D.New();
                shrink.SetInput(img);
                shrink.SetShrinkFactors(factor, factor, factor);
                shrink.AveragingOn();
                shrink.Update();
                work = shrink.GetOutput();
                work.SetSpacing(
                    spacing[0] * factor,
                    spacing[1] * factor,
                    spacing[2] * factor);
                work.SetOrigin(origin[0], origin[1], origin[2]);
            }

            // ---- 2) HARSH cleanup: remove speckle/film ----
            var median = vtkImageMedian3D.New();
            median.SetInput(work);
            // A 3×3×1 median filters within each slice only. The Gaussian that follows smooths
            // less along Z than along X and Y.
            median.SetKernelSize(3, 3, 1);
            median.Update();
            
            var gauss = vtkImageGaussianSmooth.New();
            gauss.SetInputConnection(median.GetOutputPort());
            gauss.SetStandardDeviations(0.45, 0.45, 0.25);
            gauss.Update();

            var smoothed = gauss.GetOutput();
            smoothed.SetSpacing(
                work.GetSpacing()[0],
                work.GetSpacing()[1],
                work.GetSpacing()[2]);
            smoothed.SetOrigin(origin[0], origin[1], origin[2]);

            // ---- 3) Threshold (iso) ----
            // Default iso: mid opacity range, then "nudge" with global detail
            double oLow = rsOpacity?.RangeStart ?? 0.0;
            double oHigh = rsOpacity?.RangeEnd ?? 255.0;

            // start around 15–25% above low end (removes film)
            double iso = oLow + 0.18 * (oHigh - oLow);

            // detail nudge: more detail => slightly lower iso (sometimes helps)
            iso += _surfaceDetail * 0.10 * (oHigh - oLow);

            // For example, with an opacity range of 0..255 and `_surfaceDetail` at 1: 0.18·255 +
            // 1·0.10·255 = 45.9 + 25.5 = 71.4. So a larger detail value raises the iso here. The
            // result is clamped to 1..254.
            iso = Math.Max(1, Math.Min(254, iso));

            // ---- 4) Marching Cubes ----
            var lap = vtkImageLaplacian.New();
            lap.SetInput(smoothed);
            lap.Update();

            var math = vtkImageMathematics.New();
            math.SetInput1(smoothed);
            math.SetInput2(lap.GetOutput());
            math.SetOperationToSubtract();
            math.Update();

            var edgeImg = math.GetOutput();
            double[] sp = smoothed.GetSpacing();
            edgeImg.SetSpacing(sp[0], sp[1], sp[2]);

            double[] org = smoothed.GetOrigin();
            edgeImg.SetOrigin(org[0], org[1], org[2]);

            var mcubes = vtkMarchingCubes.New();
            mcubes.SetInput(smoothed);
            mcubes.SetValue(0, iso);
            mcubes.ComputeNormalsOff();
            mcubes.ComputeGradientsOff();
            mcubes.ComputeScalarsOff();
            mcubes.Update();

            // ---- 5) keep only the largest shell (removes floating specks) ----
            var conn = vtkPolyDataConnectivityFilter.New();
            conn.SetInputConnection(mcubes.GetOutputPort());
            conn.SetExtractionModeToLargestRegion();
            conn.Update();

            // ---- 5b) Fill internal holes (Macaroon/Donut fixes) ----
            var fillHoles = vtkFillHolesFilter.New();
            fillHoles.SetInputConnection(conn.GetOutputPort());
            // Hole size is in world units (mm*mm, roughly). 2000 is large enough for 10-20mm holes.
            fillHoles.SetHoleSize(2000.0); 
            fillHoles.Update();
            vtkAlgorithm source = fillHoles;

            // ---- 7) Smooth more + decimate a bit more (less staircase, smaller mesh) ----
            // detail slider: 0 = smoother/smaller, 100 = more iterations / higher fidelity
            // (Less smoothing / less decimation as you read down)
            int iters = (int)(22 - 12 * _surfaceDetail);            // 10..22
            // At `_surfaceDetail` = 0.5 these give 22 − 6 = 16 iterations, a relaxation of 0.13
            // and a reduction of 0.75 − 0.225 = 0.525.
            double relaxation = 0.16 - 0.06 * _surfaceDetail;      // 0.10..0.16
            double reduction = (0.75 - 0.45 * _surfaceDetail);     // 0.30..0.75 (higher = more decimation)
            // For detail values between 0 and 1 the reduction already lies in 0.30..0.75, so the
            // clamp to 0.25..0.85 only takes effect when detail is outside that range.
            reduction = Math.Max(0.25, Math.Min(0.85, reduction));

            var smooth = vtkSmoothPolyDataFilter.New();
            smooth.SetInputConnection(source.GetOutputPort());
            smooth.SetNumberOfIterations(iters);
            smooth.SetRelaxationFactor(relaxation);
            smooth.FeatureEdgeSmoothingOff();
            smooth.BoundarySmoothingOn();
            smooth.Update();

            var dec = vtkDecimatePro.New();
            dec.SetInputConnection(smooth.GetOutputPort());
            dec.SetTargetReduction(reduction);
            dec.PreserveTopologyOn();
            dec.Update();

            var norms = vtkPolyDataNormals.New();
            norms.SetInputConnection(dec.GetOutputPort());
            norms.SplittingOff();
            norms.ConsistencyOn();
            norms.AutoOrientNormalsOn();
            norms.Update();

            var poly = norms.GetOutput();
            if (poly == null || poly.GetNumberOfPoints() == 0)
                return null;

            return poly;
        }

        // Design-friendly wrapper:
        // - Legacy fast path when _activeStlSettings is null
        // - custom pipeline when STL settings are active
        private vtkPolyData BuildPrintableOuterSurfaceFast(vtkImageData img)
        {
            if (img == null) return null;

            // When `rsOpacity` is null, the opacity window falls back to 0..255 before the custom
            // pipeline is called.
            if (_activeStlSettings != null)
            {
                double opacityLow = rsOpacity?.RangeStart ?? 0.0;
                double opacityHigh = rsOpacity?.RangeEnd ?? 255.0;

                return BuildPrintableOuterSurfaceFast_Custom(
                    img,
                    _activeStlSettings,
                    opacityLow,
                    opacityHigh,
                    _surfaceDetail);
            }

            return BuildPrintableOuterSurfaceFast_Legacy(img);
        }


        // ---- Otsu automatic global threshold + fill-ratio iso ----
        private static int ComputeOtsuThreshold(long[] hist, long total)
        {
            // classic Otsu on the 256-bin histogram; returns inclusive threshold level
            double sumAll = 0;
            // Expects at least 256 bins. `sumAll` is the intensity-weighted total that is later
            // split into the background and foreground means.
            for (int i = 0; i < 256; i++) sumAll += i * hist[i];

            double sumB = 0, bestVar = -1;
            long wB = 0, wF = 0;
            int best = 0;
            // Each level t splits the histogram into background (0..t) and foreground (t+1..255).
            // The chosen level is the one with the largest wB·wF·(mB − mF)². For example, 100
            // voxels at 10 and 100 at 200 (total 200) give 361,000,000 at t = 10. Levels 11..199
            // tie with that value, so t = 10 is kept, and at t = 200 the foreground is empty.
            for (int t = 0; t < 256; t++)
            {
                wB += hist[t];
                // Leading empty bins are skipped. An all-zero histogram never scores, so the
                // method returns 0.
                if (wB == 0) continue;
                wF = total - wB;
                if (wF == 0) break;
                sumB += t * hist[t];
                double mB = sumB / wB;
                double mF = (sumAll - sumB) / wF;
                double varBetween = (double)wB * wF * (mB - mF) * (mB - mF);
                // The strict comparison keeps the first level of any tie.
                if (varBetween > bestVar) { bestVar = varBetween; best = t; }
            }
            return best;
        }

        /// <summary>
        /// Returns the threshold filter itself as the mask, so callers can connect to its output
        /// port. The fraction is the share of voxels set to 1.
        /// </summary>
        private (vtkAlgorithm mask, double fraction) BuildMaskAndMeasureFill(vtkImageData workImg, int thr, bool upper)
        {
            var th = vtkImageThreshold.New();
            th.SetInput(workImg);
            // The upper mode marks voxels at or above `thr`, and the lower mode marks voxels at or
            // below it.
            if (upper) th.ThresholdByUpper(thr); else th.ThresholdByLower(thr);
            th.SetInValue(1);
            th.SetOutValue(0);
            th.SetOutputScalarTypeToUnsignedChar();
            th.Update();

            var acc = vtkImageAccumulate.New();
            acc.SetInputConnection(th.GetOutputPort());
            // The histogram has two bins, one at 0 and one at 1, and counts how many mask voxels
            // fall in each.
            acc.SetComponentExtent(0, 1, 0, 0, 0, 0);
            acc.SetComponentOrigin(0, 0, 0);
            acc.SetComponentSpacing(1, 1, 1);
            acc.Update();

            var accOut = acc.GetOutput();
            long zeros = (long)accOut.GetScalarComponentAsDouble(0, 0, 0, 0);
            long ones = (long)accOut.GetScalarComponentAsDouble(1, 0, 0, 0);
            long totalCount = zeros + ones;
            // For example, 250 of 1,000 voxels in the mask give 0.25. An empty image gives 0
            // rather than a division by zero.
            double fraction = totalCount > 0 ? (double)ones / (double)totalCount : 0.0;

            return (th, fraction);
        }

        // Bell peaked around ~55% fill (typical for a usable mesh), falling to 0 at 0 or 100%
        private static double FillScore(double f)
        {
            // Fills under 0.5% or over 99.5% score zero.
            if (f < 0.005 || f > 0.995) return 0;
            double d = f - 0.55;
            // This is a Gaussian with a width of 0.20. For example, f = 0.55 gives 1 and f = 0.35
            // gives exp(−0.5) ≈ 0.61.
            double s = System.Math.Exp(-(d * d) / (2 * 0.20 * 0.20));
            // Fills near the extremes get their score halved. For example, f = 0.95 gives
            // exp(−2)·0.5 ≈ 0.068.
            if (f < 0.02 || f > 0.90) s *= 0.5;
            return s;
        }

        // Export the current surface as binary STL
        private void SaveSurfaceToFileDialog()
        {
            var confirm = MessageBox.Show(
                "STL export can take a while (surface extraction + decimation).\n\nContinue?",
                "Export STL",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);
            // Any answer other than OK stops the export before any mesh work is done.
            if (confirm != MessageBoxResult.OK) return;
            // 1) Ensure we have a surface
            if (_cachedOuterSurface == null || _outerSurfaceDirty)
            {
                vtkImageData src = null;
                // The volume mapper's input is preferred, and `_currentVolumeImage` is used when
                // that is null.
                if (_volumeMapper != null) src = _volumeMapper.GetInput();
                if (src == null) src = _currentVolumeImage;

                // The dirty flag is cleared even if the build returns null. A null cache still
                // forces a rebuild on the next export because of the null check above.
                _cachedOuterSurface = BuildPrintableOuterSurfaceFast(src);
                _outerSurfaceDirty = false;
            }

            var poly = _cachedOuterSurface;
            if (poly == null || poly.GetNumberOfPoints() == 0)
            {
                MessageBox.Show("No surface mesh available to export. Try generating the surface first.",
                    "Export STL", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // 2) Reduce triangle count (prevents multi-GB STL for high-res datasets)
            var exportPoly = ApplyTriangleCap(poly, _stlMaxTriangles);

            // 3) File dialog
            var sfd = new SaveFileDialog
            {
                Filter = "STL mesh (*.stl)|*.stl",
                DefaultExt = ".stl",
                AddExtension = true,
                OverwritePrompt = true
            };
            bool? res = sfd.ShowDialog();
            if (res != true) return;

            string path = sfd.FileName;

            // The extension is compared in lower case, so ".STL" is accepted as well.
            string ext = System.IO.Path.GetExtension(path);
            if (ext == null) ext = string.Empty;
            ext = ext.ToLowerInvariant();

            try
            {
                // With `AddExtension` set, the dialog normally supplies ".stl". This check rejects
                // any other extension that was typed in.
                if (ext != ".stl")
                {
                    MessageBox.Show(
                        "Unsupported export format. Please choose .stl.",
                        "Export STL",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                    return;
                }

                var stl = vtkSTLWriter.New();
                stl.SetFileName(path);
                stl.SetInput(exportPoly);
                stl.SetFileTypeToBinary();     // PrusaSlicer accepts binary; smaller than ASCII
                stl.Write();

                MessageBox.Show("Exported mesh:\n" + path, "Export STL",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to export mesh:\n" + ex.Message, "Export STL",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }



        // three orthogonal 2D slices inside a 3D assembly,
        // positioned later by UpdateXYZProjectionFromCrop.
        private void EnsureXYZProjectionActors()
        {
            // Returns early if the actors already exist, so repeated calls do not create
            // duplicates. With no volume loaded, nothing is created.
            if (_xyzAssembly != null)
                return;
            if (_currentVolumeImage == null)
                return;

            // 1) Create reslicers for each axis
            _resliceXY = vtkImageReslice.New();
            _resliceXZ = vtkImageReslice.New();
            _resliceYZ = vtkImageReslice.New();

            _resliceXY.SetInput(_currentVolumeImage);
            _resliceXZ.SetInput(_currentVolumeImage);
            _resliceYZ.SetInput(_currentVolumeImage);

            // Linear interpolation is used when sampling the volume along the slice axes set
            // later.
            _resliceXY.SetInterpolationModeToLinear();
            _resliceXZ.SetInterpolationModeToLinear();
            _resliceYZ.SetInterpolationModeToLinear();

            // 2) Actors to display each plane
            _actorXY = vtkImageActor.New();
            _actorXZ = vtkImageActor.New();
            _actorYZ = vtkImageActor.New();

            // Each actor shows its reslicer's output, so a change to the reslice axes changes what
            // the actor displays.
            _actorXY.SetInput(_resliceXY.GetOutput());
            _actorXZ.SetInput(_resliceXZ.GetOutput());
            _actorYZ.SetInput(_resliceYZ.GetOutput());

            // 3) Assembly to hold them
            _xyzAssembly = vtkAssembly.New();
            _xyzAssembly.AddPart(_actorXY);
            _xyzAssembly.AddPart(_actorXZ);
            _xyzAssembly.AddPart(_actorYZ);
        }

        private void ClearXYZProjectionActors()
        {
            // Remove from renderer first
            if (_xyzAssembly != null && _renderer != null)
                _renderer.RemoveViewProp(_xyzAssembly);

            // Each object is disposed and its field nulled. The nulled `_xyzAssembly` is what
            // allows EnsureXYZProjectionActors to build everything again.
            if (_resliceXY != null)
            {
                _resliceXY.Dispose();
                _resliceXY = null;
            }
            if (_resliceXZ != null)
            {
                _resliceXZ.Dispose();
                _resliceXZ = null;
            }
            if (_resliceYZ != null)
            {
                _resliceYZ.Dispose();
                _resliceYZ = null;
            }
            if (_actorXY != null)
            {
                _actorXY.Dispose();
                _actorXY = null;
            }
            if (_actorXZ != null)
            {
                _actorXZ.Dispose();
                _actorXZ = null;
            }
            if (_actorYZ != null)
            {
                _actorYZ.Dispose();
                _actorYZ = null;
            }
            if (_xyzAssembly != null)
            {
                _xyzAssembly.Dispose();
                _xyzAssembly = null;
            }
        }

        // Centers the X, Y, Z projection planes inside the trimmed (cropped) region
        private void UpdateXYZProjectionFromCrop()
        {
            // Does nothing until EnsureXYZProjectionActors has built the assembly and reslicers.
            if (_xyzAssembly == null || _currentVolumeImage == null)
                return;

            // The volume bounds are ordered xmin, xmax, ymin, ymax, zmin, zmax. Without a volume
            // each centre falls back to 0.
            double[] bounds = (_volume != null) ? _volume.GetBounds() : null;
            
            // Fallback bounds if volume/bounds not available
            double defaultXMid = (bounds != null) ? (bounds[0] + bounds[1]) * 0.5 : 0.0;
            double defaultYMid = (bounds != null) ? (bounds[2] + bounds[3]) * 0.5 : 0.0;
            double defaultZMid = (bounds != null) ? (bounds[4] + bounds[5]) * 0.5 : 0.0;

            // The crop centre replaces the volume centre per axis, and only where both limits are
            // set. NaN means no crop on that axis. For example, a Z crop of 10..50 gives cz = 30,
            // even if X and Y remain uncropped.
            double cx = defaultXMid;
            double cy = defaultYMid;
            double cz = defaultZMid;

            // If active trim boundaries exist, center planes inside the cropped region
            if (!double.IsNaN(_cropXMinWorld) && !double.IsNaN(_cropXMaxWorld))
                cx = (_cropXMinWorld + _cropXMaxWorld) * 0.5;
            if (!double.IsNaN(_cropYMinWorld) && !double.IsNaN(_cropYMaxWorld))
                cy = (_cropYMinWorld + _cropYMaxWorld) * 0.5;
            if (!double.IsNaN(_cropZMinWorld) && !double.IsNaN(_cropZMaxWorld))
                cz = (_cropZMinWorld + _cropZMaxWorld) * 0.5;

            // 1) XY slice (axial): identity rotation, position Z at midpoint of crop
            var axesXY = vtkMatrix4x4.New();
            axesXY.Identity();
            
            // Set Z position row (index 2, 3) in the resliced transform to cz
            axesXY.SetElement(2, 3, cz);
            _resliceXY.SetResliceAxes(axesXY);

            // 2) XZ slice (coronal): position Y at midpoint of crop
            var axesXZ = vtkMatrix4x4.New();
            axesXZ.Identity();
            // The columns are the output axes: the first maps to X, the second to Z and the third,
            // the slice normal, to Y. The last column puts the slice origin at Y = cy.
            axesXZ.SetElement(1, 1, 0.0);
            axesXZ.SetElement(1, 2, 1.0);
            axesXZ.SetElement(2, 1, 1.0);
            axesXZ.SetElement(2, 2, 0.0);
            axesXZ.SetElement(1, 3, cy);
            _resliceXZ.SetResliceAxes(axesXZ);

            // 3) YZ slice (sagittal): position X at midpoint of crop
            var axesYZ = vtkMatrix4x4.New();
            axesYZ.Identity();
            // The output axes are Y, Z and X in turn, so the output plane spans Y and Z and the
            // slice position lies along X.
            axesYZ.SetElement(0, 0, 0.0);
            axesYZ.SetElement(0, 2, 1.0);
            axesYZ.SetElement(1, 0, 1.0);
            axesYZ.SetElement(1, 1, 0.0);
            axesYZ.SetElement(2, 1, 1.0);
            axesYZ.SetElement(2, 2, 0.0);
            axesYZ.SetElement(0, 3, cx);
            _resliceYZ.SetResliceAxes(axesYZ);

            // The actors get fixed positions, so the XZ plane is shifted 50 along Z and the YZ
            // plane 50 along X in world space.
            _actorXY.SetPosition(0.0, 0.0, 0.0);
            _actorXZ.SetPosition(0.0, 0.0, 50.0);
            _actorYZ.SetPosition(50.0, 0.0, 0.0);
        }

    }

   
}
