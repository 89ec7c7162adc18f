/*
 * Turns binary voxel volumes into meshes and related outputs, and feeds detail presets into the
 * sliders that steer that work. Volumes are byte arrays laid out x fastest, then y, then z, with a
 * voxel at z*w*h + y*w + x. They can be dilated, have enclosed holes filled, be wrapped as
 * vtkImageData, and be meshed through shrink, discrete marching cubes, optional smoothing and
 * normals. Meshes can then be decimated to a triangle budget. Render3DAsync cancels any earlier
 * render through _renderCts and runs one render at a time behind _renderGate. It builds the mesh
 * on a worker thread and hands it to _actor on the dispatcher thread. ExportImagesAlongsideStl
 * re-decodes the selected slices and writes original, mask and masked PNGs next to the STL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using Kitware.VTK;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// Shared helpers: small static parsers/clamps, preset button handler,
    /// binary dilate, 6-connected flood-fill cavity fill, VTK image-data wrapper,
    /// decimate-with-fallback, slice image exporter and the VTK mesh/render pipeline.
    /// </summary>
    public partial class StlExportWizardWindow
    {
        // ---------------------------------------------------------------------------
        //  Small pure helpers
        // ---------------------------------------------------------------------------

        private static int ParseInt(string t, int fallback)
            => int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : fallback;

        /// <summary>
        /// Expects lo &lt;= hi; for example Clamp(12, 0, 9) gives 9 and Clamp(-3, 0, 9) gives 0.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);


        /// <summary>
        /// Applies the selected preset (or the default one) and queues a preview refresh.
        /// </summary>
        private void btnDetailPresetPress_Click(object sender, RoutedEventArgs e)
        {
            // If cmbPresets is null the index is 2; an empty selection (-1) also falls to the
            // default branch, so both get the fine preset.
            ApplyPresetByIndex(cmbPresets?.SelectedIndex ?? 2);
            QueuePreview();
        }

        /// <summary>
        /// Detail presets in cmbPresets' order: 0 draft, 1 balanced, 2 fine. Each sets the decode
        /// scale, Z step, polish and triangle budget; any other index gets the fine preset.
        /// </summary>
        private void ApplyPresetByIndex(int index)
        {
            switch (index)
            {
                case 0: // draft: half resolution, every second slice, more smoothing
                    sldScale.Value = 50;
                    sldZSkip.Value = 2;
                    sldPolish.Value = 70;
                    txtMaxTriangles.Text = "300000";
                    break;
                case 1: // balanced
                    sldScale.Value = 75;
                    sldZSkip.Value = 1;
                    sldPolish.Value = 50;
                    txtMaxTriangles.Text = "600000";
                    break;
                default: // fine: full resolution, light smoothing
                    sldScale.Value = 100;
                    sldZSkip.Value = 1;
                    sldPolish.Value = 25;
                    txtMaxTriangles.Text = "1200000";
                    break;
            }

            // Runs after sldPolish has been set, so ApplyPolishFromSimpleSlider reads the preset's
            // polish value rather than the old one.
            chkLimitMesh.IsChecked = true;
            ApplyPolishFromSimpleSlider();
            txtStatus.Text = "Detail preset applied.";
        }
        #region 3D Viewer helpers

        /// <summary>
        /// Grows voxels equal to exactly 1 by one face-neighbour step per pass. Any other non-zero
        /// value counts as background and comes out as 0. After radius passes a single voxel
        /// becomes an L1 "diamond": radius 1 gives 7 voxels and radius 2 gives 25.
        /// </summary>
        private static void BinaryDilate3D(byte[] vol01, int w, int h, int d, int radius)
        {// Faster 1-voxel dilation using neighbor offsets (6-connectivity), repeated radius times
            if (radius <= 0) return;

            int wh = w * h;
            int n = wh * d;
            // Each pass reads a frozen copy (cur) and writes a fresh array (dst). Dilating in
            // place would let a voxel set earlier in the same pass spread again, growing more than
            // one step per pass.
            var src = new byte[n];
            Buffer.BlockCopy(vol01, 0, src, 0, n);

            for (int r = 0; r < radius; r++)
            {
                var cur = src;
                var dst = new byte[n];

                for (int i = 0; i < n; i++)
                {
                    if (cur[i] == 1) { dst[i] = 1; continue; }

                    // Recovers x, y and z from the linear index. With w=4 and h=3, so wh=12, i=17
                    // gives z=1, rem=5, yy=1, xx=1.
                    int z = i / wh;
                    int rem = i - z * wh;
                    int yy = rem / w;
                    int xx = rem - yy * w;

                    // The bounds tests stop the ±1 and ±w offsets from wrapping. Without xx > 0,
                    // for example, i-1 at x=0 would read the last voxel of the previous row.
                    bool any =
                        (xx > 0 && cur[i - 1] == 1) ||
                        (xx + 1 < w && cur[i + 1] == 1) ||
                        (yy > 0 && cur[i - w] == 1) ||
                        (yy + 1 < h && cur[i + w] == 1) ||
                        (z > 0 && cur[i - wh] == 1) ||
                        (z + 1 < d && cur[i + wh] == 1);

                    dst[i] = any ? (byte)1 : (byte)0;
                }

                src = dst;
            }

            // Writes the result back into the caller's array, which afterwards holds only 0 and 1.
            Buffer.BlockCopy(src, 0, vol01, 0, n);
        }



        /// <summary>
        /// Fills enclosed background. Any 0 voxel that cannot reach a 0 voxel on one of the six
        /// boundary faces through 6-connected 0 voxels becomes 1. Every non-zero value counts as
        /// solid. vol01 must hold at least w*h*d bytes.
        /// </summary>
        private void FillInternalCavities3D(byte[] vol01, int w, int h, int d)
        {
            /*
              Robust 3D multi-reference flood fill:
              1) BFS from outside all 6 boundary faces through background (0)
              2) Any background NOT reached from outside is an internal cavity -> fill with 1
              Fast and reliable on large volumes.
            */

            int wh = w * h;
            int n = wh * d;
            // Marks background reached from the border. It also serves as the visited set, so each
            // voxel is enqueued at most once.
            bool[] outside = new bool[n];

            // Use a queue of linear indices
            var q = new Queue<int>(Math.Min(n, 1 << 20));

            // Seeds a boundary voxel only if it is background and not yet marked. Edges and
            // corners are visited by several of the face loops below, and when w, h or d is 1 both
            // calls of a pair hit the same voxel; the outside check keeps all of these from being
            // queued twice.
            void TrySeed(int px, int py, int pz)
            {
                int j = pz * wh + py * w + px;
                if (!outside[j] && vol01[j] == 0) { outside[j] = true; q.Enqueue(j); }
            }

            // Seed: all 6 boundary planes where vol01==0
            for (int z = 0; z < d; z++)
            {
                for (int y = 0; y < h; y++)
                {
                    TrySeed(0, y, z);
                    TrySeed(w - 1, y, z);
                }
            }
            for (int z = 0; z < d; z++)
            {
                for (int x = 0; x < w; x++)
                {
                    TrySeed(x, 0, z);
                    TrySeed(x, h - 1, z);
                }
            }
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    TrySeed(x, y, 0);
                    TrySeed(x, y, d - 1);
                }
            }

            // Breadth-first search: each dequeued voxel tries its six face neighbours. A neighbour
            // that is background and not yet marked is marked and queued, so the search never
            // crosses solid voxels.
            while (q.Count > 0)
            {
                int idx = q.Dequeue();

                int z = idx / wh;
                int rem = idx - z * wh;
                int y = rem / w;
                int x = rem - y * w;

                // -X
                if (x > 0)
                {
                    int j = idx - 1;
                    if (!outside[j] && vol01[j] == 0) { outside[j] = true; q.Enqueue(j); }
                }
                // +X
                if (x + 1 < w)
                {
                    int j = idx + 1;
                    if (!outside[j] && vol01[j] == 0) { outside[j] = true; q.Enqueue(j); }
                }
                // -Y
                if (y > 0)
                {
                    int j = idx - w;
                    if (!outside[j] && vol01[j] == 0) { outside[j] = true; q.Enqueue(j); }
                }
                // +Y
                if (y + 1 < h)
                {
                    int j = idx + w;
                    if (!outside[j] && vol01[j] == 0) { outside[j] = true; q.Enqueue(j); }
                }
                // -Z
                if (z > 0)
                {
                    int j = idx - wh;
                    if (!outside[j] && vol01[j] == 0) { outside[j] = true; q.Enqueue(j); }
                }
                // +Z
                if (z + 1 < d)
                {
                    int j = idx + wh;
                    if (!outside[j] && vol01[j] == 0) { outside[j] = true; q.Enqueue(j); }
                }
            }

            // Promote unreachable background into tissue
            for (int i = 0; i < n; i++)
            {
                // For example, a hollow 3x3x3 shell centred in a zeroed 5x5x5 volume: its centre
                // voxel is never reached from the border, so it becomes 1.
                if (vol01[i] == 0 && !outside[i]) vol01[i] = 1;
            }
        }



        /// <summary>
        /// The z parameter is the slice count, and vol01.Length should equal w*h*z. Extents are
        /// inclusive, hence the -1 on each upper bound.
        /// </summary>
        private vtkImageData CreateVtkVolumeFrom01(byte[] vol01, int w, int h, int z, double sx, double sy, double sz, double ox, double oy, double oz)
        {
            var imp = vtkImageImport.New();
            GCHandle pin = GCHandle.Alloc(vol01, GCHandleType.Pinned);

            try
            {
                // CopyImportVoidPointer copies the bytes into the importer. The pinned handle
                // therefore only has to live until the output is built, and the finally block
                // frees it even when a VTK call throws.
                imp.CopyImportVoidPointer(pin.AddrOfPinnedObject(), vol01.Length);
                imp.SetDataScalarTypeToUnsignedChar();
                imp.SetNumberOfScalarComponents(1);
                imp.SetDataExtent(0, w - 1, 0, h - 1, 0, z - 1);
                imp.SetWholeExtent(0, w - 1, 0, h - 1, 0, z - 1);
                imp.SetDataSpacing(sx, sy, sz);
                imp.SetDataOrigin(ox, oy, oz);
                imp.Update();

                vtkImageData outImg = imp.GetOutput();
                // Spacing and origin are also set directly on the output image, on top of the
                // importer settings.
                outImg.SetSpacing(sx, sy, sz);
                outImg.SetOrigin(ox, oy, oz);
                return outImg;
            }
            finally
            {
                pin.Free();
            }
        }



        /// <summary>
        /// Decimate a mesh so that its triangle count is capped at roughly maxTriangles.
        /// Uses vtkQuadricDecimation if present, else vtkDecimatePro, else returns the original mesh.
        /// </summary>
        private vtkPolyData LimitMeshTriangles(vtkPolyData mesh, int maxTriangles)
        {
            // Any exception, including reflection or dynamic binding failures, returns the input
            // mesh unchanged.
            try
            {
                if (mesh == null) return null;

                long tris = mesh.GetNumberOfPolys();
                // Returns the same instance when there is nothing to do, so callers cannot assume
                // they receive a new object.
                if (tris <= 0 || tris <= maxTriangles) return mesh;

                // Gives the fraction of triangles to remove. For example, 1,000,000 triangles with
                // a budget of 300,000 gives 0.7. A budget of 1,000 gives 0.999, which the next
                // lines cap at 0.98, leaving about 20,000. A budget of 0 or less also ends at
                // 0.98.
                double reduction = 1.0 - (double)maxTriangles / (double)tris;
                if (reduction < 0.0) reduction = 0.0;
                if (reduction > 0.98) reduction = 0.98;

                object dec = null;
                System.Type t;

                // The types are looked up by assembly-qualified name. Type.GetType returns null if
                // the type is absent, and the code then falls through to the next option.
                t = System.Type.GetType("Kitware.VTK.vtkQuadricDecimation, Kitware.VTK");
                if (t != null)
                {
                    dec = t.GetMethod("New").Invoke(null, null);
                    ((dynamic)dec).SetInput(mesh);
                    ((dynamic)dec).SetTargetReduction(reduction);
                    ((dynamic)dec).Update();
                    return (vtkPolyData)((dynamic)dec).GetOutput();
                }

                t = System.Type.GetType("Kitware.VTK.vtkDecimatePro, Kitware.VTK");
                if (t != null)
                {
                    dec = t.GetMethod("New").Invoke(null, null);
                    ((dynamic)dec).SetInput(mesh);
                    ((dynamic)dec).SetTargetReduction(reduction);
                    ((dynamic)dec).PreserveTopologyOn();
                    ((dynamic)dec).BoundaryVertexDeletionOff();
                    ((dynamic)dec).Update();
                    return (vtkPolyData)((dynamic)dec).GetOutput();
                }

                return mesh;
            }
            catch
            {
                return mesh;
            }
        }

        private void ExportImagesAlongsideStl(string stlPath, ProcParams p)
        {
            try
            {
                // Writes into <stl folder>/<stl name>_images/, creating a subfolder only for each
                // image kind that is switched on.
                if (_files == null || _files.Length == 0) return;

                string baseDir = Path.GetDirectoryName(stlPath);
                if (string.IsNullOrWhiteSpace(baseDir) || !Directory.Exists(baseDir)) return;

                string stlName = Path.GetFileNameWithoutExtension(stlPath);
                string root = Path.Combine(baseDir, stlName + "_images");
                string dOrig = Path.Combine(root, "original");
                string dMask = Path.Combine(root, "mask");
                string dMasked = Path.Combine(root, "masked");

                Directory.CreateDirectory(root);
                if (p.ExportImgOriginal) Directory.CreateDirectory(dOrig);
                if (p.ExportImgMask) Directory.CreateDirectory(dMask);
                if (p.ExportImgMasked) Directory.CreateDirectory(dMasked);

                int a, b;
                // RangeStart1Based and RangeEnd1Based are 1-based; an end of 0 or less means the
                // last file. For example, with 200 files, start 1 and end 0 give indices 0..199. A
                // reversed range is swapped rather than rejected.
                int start = Math.Max(0, p.RangeStart1Based - 1);
                int end = (p.RangeEnd1Based <= 0) ? (_files.Length - 1) : (p.RangeEnd1Based - 1);
                end = Clamp(end, 0, Math.Max(0, _files.Length - 1));
                start = Clamp(start, 0, Math.Max(0, _files.Length - 1));
                if (start > end) { int t = start; start = end; end = t; }
                a = start; b = end;

                if (!p.BuildFull)
                {
                    // Export only the ROI around the center, within the selected range.
                    int n = Math.Max(16, (int)Math.Round((end - start + 1) * (p.RoiZPercent / 100.0)));
                    int half = n / 2;
                    int c = Clamp(p.CenterZ, start, end);
                    a = Math.Max(start, c - half);
                    b = Math.Min(end, a + n - 1);
                }

                // A ZSkip below 1 is treated as 1. Files are named by their index, so skipped
                // slices show up as gaps in the numbering.
                int skip = Math.Max(1, p.ZSkip);
                for (int i = a; i <= b; i += skip)
                {
                    var (arr, w, h) = DecodeGrayRobust(_files[i], p.Scale01);
                    arr = EnsureContiguousGray(arr, w, h);
                    // Slices that cannot be turned into a contiguous gray buffer are skipped
                    // without stopping the export.
                    if (arr == null) continue;

                    var result = ProcessSlice(arr, w, h, p);
                    // Zero-pads the file index to six digits, so index 42 becomes "000042".
                    string name = i.ToString("D6");

                    if (p.ExportImgOriginal && result.WlGray != null)
                        WriteGrayPng(Path.Combine(dOrig, name + ".png"), result.WlGray, result.OutW, result.OutH);

                    if (p.ExportImgMask && result.Mask255 != null)
                        WriteGrayPng(Path.Combine(dMask, name + ".png"), result.Mask255, result.OutW, result.OutH);

                    if (p.ExportImgMasked && result.WlGray != null && result.Mask255 != null)
                    {
                        // Keeps the window-levelled gray value wherever the mask is non-zero and
                        // writes 0 elsewhere. The mask and the gray buffer are indexed together,
                        // so they must have the same length.
                        var outp = new byte[result.WlGray.Length];
                        for (int k = 0; k < outp.Length; k++)
                            outp[k] = (result.Mask255[k] == 0) ? (byte)0 : result.WlGray[k];

                        WriteGrayPng(Path.Combine(dMasked, name + ".png"), outp, result.OutW, result.OutH);
                    }
                }
            }
            catch (Exception ex)
            {
                // The first exception ends the whole export, and only its message reaches the
                // status line.
                txtStatus.Text = "Image export failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Builds an h-row, w-column, single-channel 8-bit Mat and copies gray.Length bytes into
        /// it. This expects gray to hold exactly w*h bytes, row by row. Imwrite picks the format
        /// from the file extension.
        /// </summary>
        private static void WriteGrayPng(string path, byte[] gray, int w, int h)
        {
            using (var mat = new Emgu.CV.Mat(h, w, Emgu.CV.CvEnum.DepthType.Cv8U, 1))
            {
                System.Runtime.InteropServices.Marshal.Copy(gray, 0, mat.DataPointer, gray.Length);
                Emgu.CV.CvInvoke.Imwrite(path, mat);
            }
        }

        private async System.Threading.Tasks.Task Render3DAsync(vtkImageData volume, ProcParams pOverride = null, bool validateForPrint = true)
        {
            if (volume == null) return;
            if (!_vtkReady || _rw == null || _renderer == null || _actor == null) return;

            // Cancels the render in flight, and the new token source replaces it. A render that
            // has lost its token stops before meshing or before touching the actor.
            try { _renderCts?.Cancel(); } catch { }
            var cts = new System.Threading.CancellationTokenSource();
            _renderCts = cts;
            var token = cts.Token;

            // Important: capture params on UI thread, then run heavy VTK pipeline off-thread
            ProcParams p = pOverride ?? CaptureParamsOnUi();

            // Only one render pipeline runs at a time. The finally block releases the gate on
            // every exit, including the early return after cancellation.
            await _renderGate.WaitAsync();
            try
            {
                // These two locals are set inside the worker lambda and read back on this thread
                // after the await completes.
                bool meshSafe = false;
                string meshSafetyMessage = "Mesh validation pending.";

                // Prepare polydata in background thread
                var poly = await System.Threading.Tasks.Task.Run(() =>
                {
                    // If the token is already cancelled when Task.Run is called, it throws
                    // OperationCanceledException, which the catch below treats as normal.
                    if (token.IsCancellationRequested) return null;

                    var prepared = MeshFromBinaryVolume(volume, p);
                    if (prepared == null) return null;

                    if (!validateForPrint)
                    {
                        meshSafe = true;
                        meshSafetyMessage = "FAST PREVIEW — topology validation runs on the full export.";
                        return prepared;
                    }

                    return PrepareMeshForExport(prepared, out meshSafe, out meshSafetyMessage);
                }, token);

                // A cancelled or failed mesh leaves the previous mapper on the actor, so the
                // viewer keeps showing the last result.
                if (token.IsCancellationRequested || poly == null)
                    return;

                // Render on UI thread after poly is ready
                await Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var mapper = vtkPolyDataMapper.New();
                        mapper.SetInput(poly);
                        mapper.ScalarVisibilityOff();

                        _actor.SetMapper(mapper);
                        _renderer.ResetCamera();
                        _rw.Render();
                        // Fast previews (validateForPrint false) leave the safety indicator
                        // untouched, so it keeps the last full validation result.
                        if (validateForPrint)
                            UpdateMeshSafetyUi(meshSafe, meshSafetyMessage);
                    }
                    catch (Exception exInner)
                    {
                        txtStatus.Text = "VTK render failed: " + exInner.Message;
                    }
                });
            }
            catch (OperationCanceledException)
            {
                // normal on rapid slider changes
            }
            catch (Exception ex)
            {
                txtStatus.Text = "VTK render failed: " + ex.Message;
            }
            finally
            {
                _renderGate.Release();
            }
        }


        /// <summary>
        /// Synchronous variant that meshes, binds and renders on the calling thread. It feeds the
        /// mapper through the normals output port instead of taking a finished vtkPolyData.
        /// </summary>
        private void Render3D(vtkImageData vol01)
        {
            if (vol01 == null) return;

            ProcParams p = CaptureParamsOnUi();

            var shrink = vtkImageShrink3D.New();
            shrink.SetInput(vol01);
            shrink.SetShrinkFactors(p.Shrink, p.Shrink, p.Shrink);
            // With averaging off, each output voxel takes one sampled input value instead of a
            // block average, so the labels stay exactly 0 or 1.
            shrink.AveragingOff();
            shrink.Update();

            var sp = vol01.GetSpacing();
            // Multiplies the source spacing by the shrink factor for the shrunk image; for
            // example, 0.5 spacing with Shrink 2 becomes 1.0.
            shrink.GetOutput().SetSpacing(sp[0] * p.Shrink, sp[1] * p.Shrink, sp[2] * p.Shrink);

            var mc = vtkDiscreteMarchingCubes.New();
            mc.SetInputConnection(shrink.GetOutputPort());
            // One contour at label value 1, so only voxels equal to 1 form the surface.
            mc.GenerateValues(1, 1, 1);
            mc.Update();

            vtkAlgorithm surfaceAlgo = mc;

            // Smoothing is inserted into the chain only when SmoothIters is positive. Otherwise
            // normals read straight from marching cubes.
            if (p.SmoothIters > 0)
            {
                var smooth = vtkSmoothPolyDataFilter.New();
                smooth.SetInputConnection(surfaceAlgo.GetOutputPort());
                smooth.SetNumberOfIterations(p.SmoothIters);
                smooth.SetRelaxationFactor(p.SmoothRelax);
                smooth.FeatureEdgeSmoothingOff();
                smooth.BoundarySmoothingOn();
                smooth.Update();
                surfaceAlgo = smooth;
            }

            var normals = vtkPolyDataNormals.New();
            normals.SetInputConnection(surfaceAlgo.GetOutputPort());
            // SplittingOff keeps shared vertices at sharp edges. ConsistencyOn and
            // AutoOrientNormalsOn make the triangle order agree and point normals outward, which
            // works best on a closed surface.
            normals.SplittingOff();
            normals.ConsistencyOn();
            normals.AutoOrientNormalsOn();
            normals.Update();

            var mapper = vtkPolyDataMapper.New();
            mapper.SetInputConnection(normals.GetOutputPort());

            _actor.SetMapper(mapper);
            _renderer.ResetCamera();
            _rw.Render();
        }


        /// <summary>
        /// Builds the same shrink, marching cubes, smoothing and normals chain as Render3D without
        /// touching any UI or VTK view objects, which lets Render3DAsync call it on a worker
        /// thread. Unlike Render3D, it does not rescale the spacing of the shrunk image.
        /// </summary>
        private vtkPolyData MeshFromBinaryVolume(vtkImageData vol01, ProcParams p)
        {
            var shrink = vtkImageShrink3D.New();
            shrink.SetInput(vol01);
            shrink.SetShrinkFactors(p.Shrink, p.Shrink, p.Shrink);
            shrink.AveragingOff();
            shrink.Update();

            var mc = vtkDiscreteMarchingCubes.New();
            mc.SetInputConnection(shrink.GetOutputPort());
            mc.GenerateValues(1, 1, 1);
            mc.Update();

            vtkAlgorithm surfaceAlgo = mc;

            if (p.SmoothIters > 0)
            {
                var smooth = vtkSmoothPolyDataFilter.New();
                smooth.SetInputConnection(surfaceAlgo.GetOutputPort());
                smooth.SetNumberOfIterations(p.SmoothIters);
                smooth.SetRelaxationFactor(p.SmoothRelax);
                smooth.FeatureEdgeSmoothingOff();
                smooth.BoundarySmoothingOn();
                smooth.Update();
                surfaceAlgo = smooth;
            }

            var normals = vtkPolyDataNormals.New();
            normals.SetInputConnection(surfaceAlgo.GetOutputPort());
            normals.SplittingOff();
            normals.ConsistencyOn();
            normals.AutoOrientNormalsOn();
            normals.Update();

            // Returns the normals filter's output polydata, which Render3DAsync then either shows
            // directly or passes on to PrepareMeshForExport.
            return normals.GetOutput();
        }
        #endregion
    }
}
