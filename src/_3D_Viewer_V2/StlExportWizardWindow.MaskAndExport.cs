/*
 * Turns grayscale slice pixels into binary masks or Sobel edge images with OpenCV, then builds,
 * previews and exports a VTK volume as an STL. BuildMaskFromWl runs a fixed pipeline: optional
 * blur and edge boost, threshold, optional center flood fill, outer-contour and hole filling,
 * close then open, and a connected-component filter that yields a 0/255 byte mask.
 * BuildAndPreviewAsync, BuildAsync and BuildAndExportAsync all take _buildGate with a zero wait,
 * so a request made while another holds it returns at once, and each one clears the busy state and
 * releases the gate in its finally. Slices decode through the injected decoder first and fall back
 * to OpenCV. CarveConnectedVoidsFromCutFaceInBand clears solid voxels reached through original
 * voids from a cut face, within a thin band.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Microsoft.Win32;
using Image = System.Windows.Controls.Image;
using Size = System.Drawing.Size;
using TextBox = System.Windows.Controls.TextBox;
using WinForms = System.Windows.Forms;

using Kitware.VTK;

namespace _3D_Viewer_V2
{
    public partial class StlExportWizardWindow : Window
    {
        /// <summary>
        /// Returns a w*h row-major mask with 255 for kept foreground and 0 elsewhere; wl is
        /// expected to hold one byte per pixel, row by row.
        /// </summary>
        private byte[] BuildMaskFromWl(byte[] wl, int w, int h, ProcParams p)
        {
            // Declared outside the try so the finally can dispose whichever Mats exist when a step
            // throws.
            Mat gray = null, bin = null, cleaned = null;
            Mat labels = null, stats = null, centroids = null;

            try
            {
                // wl: grayscale bytes (w*h)
                gray = new Mat(h, w, DepthType.Cv8U, 1);
                // A Mat allocated with these dimensions is continuous, so one copy fills every
                // row.
                Marshal.Copy(wl, 0, gray.DataPointer, wl.Length);

                // 0) Optional pre-smoothing (kills salt/pepper + texture noise)
                // ---- Optional Gaussian pre-blur ----
                if (p.UseGaussian && p.GaussianSigma > 0.0001)
                {
                    Mat blurred = new Mat();
                    int k = p.GaussianK;
                    if (k <= 1) k = 0; // 0 => let OpenCV choose from sigma
                    CvInvoke.GaussianBlur(
                        gray,
                        blurred,
                        k > 1 ? new Size(k, k) : Size.Empty,
                        p.GaussianSigma
                    );
                    // The old Mat is disposed before gray is replaced, so gray always names the
                    // single Mat it owns and the finally frees only that one.
                    gray.Dispose();
                    gray = blurred;
                }

                if (p.UseSobelEnhance && p.SobelAlpha > 0.0001)
                {
                    using (Mat gx = new Mat())
                    using (Mat gy = new Mat())
                    using (Mat absX = new Mat())
                    using (Mat absY = new Mat())
                    using (Mat edge = new Mat())
                    using (Mat edge8 = new Mat())
                    using (Mat enhanced = new Mat())
                    {
                        int ksize = p.SobelK;
                        // Example: SobelK 0 or 1 becomes 3, and SobelK 4 becomes 5.
                        if (ksize <= 1) ksize = 3;
                        if (ksize % 2 == 0) ksize++; // Sobel requires odd in many builds

                        // gray is CV_8UC1 (after GaussianBlur)
                        CvInvoke.Sobel(gray, gx, DepthType.Cv16S, 1, 0, ksize);
                        CvInvoke.Sobel(gray, gy, DepthType.Cv16S, 0, 1, ksize);

                        // The 16-bit signed derivatives keep negative slopes; ConvertScaleAbs
                        // folds them into saturated 0..255 magnitudes.
                        CvInvoke.ConvertScaleAbs(gx, absX, 1.0, 0.0);
                        CvInvoke.ConvertScaleAbs(gy, absY, 1.0, 0.0);

                        // Equal weights average the horizontal and vertical magnitudes into one
                        // edge strength.
                        CvInvoke.AddWeighted(absX, 0.5, absY, 0.5, 0, edge);

                        // normalize then convert
                        CvInvoke.Normalize(edge, edge8, 0, 255, NormType.MinMax, DepthType.Cv8U);
                        // Adds SobelAlpha times the normalized edges to the image, saturating at
                        // 255. Example: gray 100, edge 200 and alpha 0.5 give 200, so edges
                        // brighten before thresholding.
                        CvInvoke.AddWeighted(gray, 1.0, edge8, p.SobelAlpha, 0, enhanced);

                        gray.Dispose();
                        // A clone is needed because enhanced is disposed when the using block
                        // ends.
                        gray = enhanced.Clone();
                    }
                }



                // 1) Threshold -> binary (fg = 255)
                bin = new Mat();
                // BinaryInv makes pixels at or below the threshold the foreground.
                ThresholdType t = p.Invert ? ThresholdType.BinaryInv : ThresholdType.Binary;

                // With the Otsu flag, OpenCV ignores the threshold argument and picks one from the
                // histogram.
                if (p.UseOtsu)
                    CvInvoke.Threshold(gray, bin, 0, 255, t | ThresholdType.Otsu);
                else
                    CvInvoke.Threshold(gray, bin, p.Thresh, 255, t);


                // 1.5) Optional flood fill from center to isolate printed material
                // This prevents the thresholding stage from picking up background objects (like folders).
                if (p.FloodFill)
                {
                    // The fill runs on the grayscale copy, not on bin. Pixels within FloodTol of
                    // their neighbours from the center seed are reached. Only bin pixels that the
                    // fill reached survive.
                    using (var mb = gray.Clone()) // image copy that gets flooded from the center
                    using (var maskInside = new Mat(h + 2, w + 2, DepthType.Cv8U, 1))
                    {
                        // OpenCV requires the flood mask to be two pixels larger than the image in
                        // each dimension. It is zeroed so that only pixels the fill reaches become
                        // nonzero.
                        maskInside.SetTo(new MCvScalar(0));
                        // The seed is the image center, for example (256, 200) for a 512x400
                        // slice. Whatever gray region holds the center decides which foreground
                        // survives.
                        int cx = w / 2, cy = h / 2;
                        var roiBounds = new System.Drawing.Rectangle();
                        // Four-connectivity keeps the fill from leaking through diagonal pixel
                        // contacts.
                        CvInvoke.FloodFill(mb, maskInside, new System.Drawing.Point(cx, cy),
                            new MCvScalar(255),
                            out roiBounds,
                            new MCvScalar(p.FloodTol),
                            new MCvScalar(p.FloodTol),
                            Emgu.CV.CvEnum.Connectivity.FourConnected,
                            Emgu.CV.CvEnum.FloodFillType.Default);

                        // The fill marks each pixel it reaches in maskInside, inside its one-pixel
                        // frame, so pixels that were already 255 but never reached stay out.
                        using (Mat reached = new Mat(h, w, DepthType.Cv8U, 1, maskInside.DataPointer + maskInside.Step + 1, maskInside.Step))
                        using (Mat floodMask = new Mat())
                        {
                            // Compare writes 255 where the fill reached and 0 elsewhere, and the
                            // AND clears every bin pixel outside that region.
                            CvInvoke.Compare(reached, new ScalarArray(0), floodMask, Emgu.CV.CvEnum.CmpType.GreaterThan);
                            CvInvoke.BitwiseAnd(bin, floodMask, bin);
                        }
                    }
                }

                // Keep a copy before any outer-contour filtering.
                var binBeforeOuter = bin.Clone();

                // 2) OPTIONAL: Keep only an outer contour support region, and fill holes.
                // This is especially useful when material intensity varies internally.
                if (p.OuterContourOnly)
                {
                    // If a bad internal threshold splits the material into pieces,
                    // keeping only the largest outer contour would erase those internal
                    // pieces and create boxes/cylinders. We therefore keep all sufficiently
                    // large external contour parts.
                    var mode = p.OuterContourAllParts
                        ? OuterContourMode.AllLargeParts
                        : OuterContourMode.LargestOnly;

                    // The minimum area applies only in all-parts mode; largest-only mode passes 0.
                    var outerFilled = FillExternalContours(
                        bin,
                        mode,
                        p.OuterContourAllParts ? p.OuterContourMinArea : 0,
                        0
                    );
                    bin.Dispose();
                    bin = outerFilled;
                }

                if (p.FillHoles2D)
                {
                    Mat filledHoles = FillHoles2D(bin);
                    bin.Dispose();
                    bin = filledHoles;
                }

                binBeforeOuter.Dispose();

                // 3) CLOSE: merge boundary-split pieces / fill small holes
                cleaned = bin.Clone();

                // Closing runs before opening, so small gaps are bridged before thin pieces are
                // removed; reversing them would delete fragments that closing could have merged.
                // Reflect borders keep the image edge from acting as background.
                if (p.CloseK > 0)
                {
                    using (Mat closeK = MakeDiskKernel(p.CloseK))
                        CvInvoke.MorphologyEx(cleaned, cleaned, MorphOp.Close, closeK,
                            new System.Drawing.Point(-1, -1), 1, BorderType.Reflect, new MCvScalar(0));
                }

                // 4) OPEN: remove thin bridges / specks (keeps solid blobs)
                if (p.OpenK > 0)
                {
                    using (Mat openK = MakeDiskKernel(p.OpenK))
                        CvInvoke.MorphologyEx(cleaned, cleaned, MorphOp.Open, openK,
                            new System.Drawing.Point(-1, -1), 1, BorderType.Reflect, new MCvScalar(0));
                }

                // 4) Connected components + keep components by area (filter first!)
                labels = new Mat();
                stats = new Mat();
                centroids = new Mat();

                // Eight-connectivity joins diagonally touching pixels into one component; label 0
                // is the background and n counts it.
                int n = CvInvoke.ConnectedComponentsWithStats(
                    cleaned,        // binary CV_8U, fg=255
                    labels,         // label ids 0..n-1
                    stats,          // CV_32S: [x,y,width,height,area]
                    centroids,      // CV_64F
                    LineType.EightConnected,
                    DepthType.Cv32S,
                    ConnectedComponentsAlgorithmsTypes.Default
                );

                // Equals w*h, because labels has the same size as the mask.
                int total = labels.Rows * labels.Cols;

                // Copy labels into managed array
                int[] lab = new int[total];
                // labels is a freshly allocated continuous 32-bit Mat, so the ints come out in the
                // same row-major order as outMask.
                Marshal.Copy(labels.DataPointer, lab, 0, total);

                // Build a per-label decision
                byte[] outMask = new byte[total];

                if (p.KeepLargest)
                {
                    // ---- KEEP ONLY the single largest component ----
                    int bestLabel = -1;
                    int bestArea = -1;

                    for (int i = 1; i < n; i++) // skip background label=0
                    {
                        // Column 4 of each stats row holds the component's pixel area.
                        int area = ReadStatsInt(stats, i, 4);
                        // Strict greater-than means that, on a tie, the lower label wins.
                        if (area > bestArea) { bestArea = area; bestLabel = i; }
                    }

                    // bestLabel stays -1 when n is 1 or less, meaning there is only background.
                    if (bestLabel > 0)
                    {
                        for (int i = 0; i < total; i++)
                            outMask[i] = (lab[i] == bestLabel) ? (byte)255 : (byte)0;
                    }
                    // if nothing found (empty image), outMask stays all 0
                }
                else
                {
                    // ---- Filter components smaller than MinArea ----
                    bool[] keep = new bool[n];

                    for (int i = 1; i < n; i++) // skip background
                    {
                        int area = ReadStatsInt(stats, i, 4);
                        // The test is inclusive: with MinArea 50, a 50-pixel component is kept and
                        // a 49-pixel one is dropped.
                        if (area >= p.MinArea) keep[i] = true;
                    }

                    for (int i = 0; i < total; i++)
                    {
                        int l = lab[i];
                        // The bounds check keeps a label outside 0..n-1 from indexing past keep.
                        outMask[i] = (l > 0 && l < keep.Length && keep[l]) ? (byte)255 : (byte)0;
                    }
                }
                return outMask;



            }
            finally
            {
                // outMask is a managed array, so disposing the native Mats here leaves the
                // returned result intact.
                labels?.Dispose();
                bin?.Dispose();
                cleaned?.Dispose();
                stats?.Dispose();
                centroids?.Dispose();
                gray?.Dispose();
            }
        }

        /// <summary>
        /// Builds a (2r+1)-square kernel holding a filled circle of ones centered at (r, r), for
        /// example 5x5 for r = 2, with zero corners outside the circle.
        /// </summary>
        private static Mat MakeDiskKernel(int r)
        {
            int size = 2 * r + 1;
            var k = new Mat(size, size, DepthType.Cv8U, 1);
            k.SetTo(new MCvScalar(0));
            CvInvoke.Circle(
                k,
                new System.Drawing.Point(r, r),
                r,                 // radius
                new MCvScalar(1),
                -1,                // thickness = filled
                Emgu.CV.CvEnum.LineType.EightConnected,
                0
            );
            return k;
        }

        /// <summary>
        /// Breadth-first search confined to a slab of bandThickness layers along the axis named by
        /// dir. Seeds are void voxels in raw01 on the slab's cut-side layer, and every void voxel
        /// they reach through six-connected voids inside the slab is set to 0 in solid01. Voids
        /// linked only through voxels outside the slab are not carved. An unknown dir or a
        /// non-positive thickness leaves solid01 unchanged. raw01 must be at least as large as
        /// solid01 in each dimension.
        /// </summary>
        private static void CarveConnectedVoidsFromCutFaceInBand(
            byte[,,] solid01,      // 1 = solid, 0 = void
            byte[,,] raw01,        // original volume, 0 = void
            string dir,
            int cutIndex,
            int bandThickness)
        {
            int nx = solid01.GetLength(0);
            int ny = solid01.GetLength(1);
            int nz = solid01.GetLength(2);

            if (bandThickness <= 0) return;

            // Build local band bounds
            int xMin = 0, xMax = nx - 1;
            int yMin = 0, yMax = ny - 1;
            int zMin = 0, zMax = nz - 1;

            // A minus direction extends the band upward from cutIndex, and a plus direction
            // extends it downward. Example: cutIndex 10 with thickness 4 gives x 10..13 for "X-"
            // and x 7..10 for "X+", clamped to the volume.
            if (dir == "X-")
            {
                xMin = Math.Max(0, cutIndex);
                xMax = Math.Min(nx - 1, cutIndex + bandThickness - 1);
            }
            else if (dir == "X+")
            {
                xMin = Math.Max(0, cutIndex - bandThickness + 1);
                xMax = Math.Min(nx - 1, cutIndex);
            }
            else if (dir == "Y-")
            {
                yMin = Math.Max(0, cutIndex);
                yMax = Math.Min(ny - 1, cutIndex + bandThickness - 1);
            }
            else if (dir == "Y+")
            {
                yMin = Math.Max(0, cutIndex - bandThickness + 1);
                yMax = Math.Min(ny - 1, cutIndex);
            }
            else if (dir == "Z-")
            {
                zMin = Math.Max(0, cutIndex);
                zMax = Math.Min(nz - 1, cutIndex + bandThickness - 1);
            }
            else if (dir == "Z+")
            {
                zMin = Math.Max(0, cutIndex - bandThickness + 1);
                zMax = Math.Min(nz - 1, cutIndex);
            }
            else
            {
                return;
            }

            int lx = xMax - xMin + 1;
            int ly = yMax - yMin + 1;
            int lz = zMax - zMin + 1;
            // The band is empty when cutIndex lies outside the volume, for example "X-" with
            // cutIndex >= nx.
            if (lx <= 0 || ly <= 0 || lz <= 0) return;

            // visited covers only the band, so memory grows with the band volume, not with the
            // whole volume.
            bool[,,] visited = new bool[lx, ly, lz];

            // Queue uses local coords
            var q = new Queue<int>(lx * ly);

            // Packs local band coordinates into their index in visited, Z fastest. Example: (3,2,1)
            // packs to (3*ly + 2)*lz + 1. It fits an int because visited holds that many entries.
            int Pack(int x, int y, int z)
                => (x * ly + y) * lz + z;

            // Seed from the cut face only, and only through voids (raw01 == 0)
            if (dir == "X-" || dir == "X+")
            {
                // The seed layer is the band's face at the cut: its lowest layer for "-" and its
                // highest for "+".
                int cutX = (dir == "X-") ? xMin : xMax;
                int lxSeed = cutX - xMin;

                for (int y = yMin; y <= yMax; y++)
                {
                    for (int z = zMin; z <= zMax; z++)
                    {
                        if (raw01[cutX, y, z] != 0) continue;

                        int ly0 = y - yMin;
                        int lz0 = z - zMin;
                        // Marking a voxel on enqueue rather than on dequeue keeps any voxel from
                        // being queued twice.
                        visited[lxSeed, ly0, lz0] = true;
                        q.Enqueue(Pack(lxSeed, ly0, lz0));
                    }
                }
            }
            else if (dir == "Y-" || dir == "Y+")
            {
                int cutY = (dir == "Y-") ? yMin : yMax;
                int lySeed = cutY - yMin;

                for (int x = xMin; x <= xMax; x++)
                {
                    for (int z = zMin; z <= zMax; z++)
                    {
                        if (raw01[x, cutY, z] != 0) continue;

                        int lx0 = x - xMin;
                        int lz0 = z - zMin;
                        visited[lx0, lySeed, lz0] = true;
                        q.Enqueue(Pack(lx0, lySeed, lz0));
                    }
                }
            }
            else
            {
                int cutZ = (dir == "Z-") ? zMin : zMax;
                int lzSeed = cutZ - zMin;

                for (int x = xMin; x <= xMax; x++)
                {
                    for (int y = yMin; y <= yMax; y++)
                    {
                        if (raw01[x, y, cutZ] != 0) continue;

                        int lx0 = x - xMin;
                        int ly0 = y - yMin;
                        visited[lx0, ly0, lzSeed] = true;
                        q.Enqueue(Pack(lx0, ly0, lzSeed));
                    }
                }
            }

            // Flood fill connected void only
            while (q.Count > 0)
            {
                int k = q.Dequeue();
                // Reverses Pack. Example with ly 4 and lz 5: k 71 gives 71/5 = 14 and 14/4 = 3 for
                // x, 14%4 = 2 for y, and 71%5 = 1 for z.
                int lx0 = k / lz / ly;
                int ly0 = (k / lz) % ly;
                int lz0 = k % lz;

                int x = xMin + lx0;
                int y = yMin + ly0;
                int z = zMin + lz0;

                // Only solid01 changes. The search follows raw01, so it traces the original voids
                // whatever solid01 already holds.
                solid01[x, y, z] = 0;

                // 6-connected flood fill
                if (lx0 > 0 && !visited[lx0 - 1, ly0, lz0])
                {
                    // Each neighbor test checks the band bounds first, so the search never leaves
                    // the slab.
                    int nxp = xMin + (lx0 - 1);
                    if (raw01[nxp, y, z] == 0)
                    {
                        visited[lx0 - 1, ly0, lz0] = true;
                        q.Enqueue(Pack(lx0 - 1, ly0, lz0));
                    }
                }
                if (lx0 + 1 < lx && !visited[lx0 + 1, ly0, lz0])
                {
                    int nxp = xMin + (lx0 + 1);
                    if (raw01[nxp, y, z] == 0)
                    {
                        visited[lx0 + 1, ly0, lz0] = true;
                        q.Enqueue(Pack(lx0 + 1, ly0, lz0));
                    }
                }

                if (ly0 > 0 && !visited[lx0, ly0 - 1, lz0])
                {
                    int nyp = yMin + (ly0 - 1);
                    if (raw01[x, nyp, z] == 0)
                    {
                        visited[lx0, ly0 - 1, lz0] = true;
                        q.Enqueue(Pack(lx0, ly0 - 1, lz0));
                    }
                }
                if (ly0 + 1 < ly && !visited[lx0, ly0 + 1, lz0])
                {
                    int nyp = yMin + (ly0 + 1);
                    if (raw01[x, nyp, z] == 0)
                    {
                        visited[lx0, ly0 + 1, lz0] = true;
                        q.Enqueue(Pack(lx0, ly0 + 1, lz0));
                    }
                }

                if (lz0 > 0 && !visited[lx0, ly0, lz0 - 1])
                {
                    int nzp = zMin + (lz0 - 1);
                    if (raw01[x, y, nzp] == 0)
                    {
                        visited[lx0, ly0, lz0 - 1] = true;
                        q.Enqueue(Pack(lx0, ly0, lz0 - 1));
                    }
                }
                if (lz0 + 1 < lz && !visited[lx0, ly0, lz0 + 1])
                {
                    int nzp = zMin + (lz0 + 1);
                    if (raw01[x, y, nzp] == 0)
                    {
                        visited[lx0, ly0, lz0 + 1] = true;
                        q.Enqueue(Pack(lx0, ly0, lz0 + 1));
                    }
                }
            }
        }

        // Reads CV_32S Mat as signed int using pointer math (avoids Marshal.Copy pinning the Mat)
        private static int ReadStatsInt(Mat stats, int row, int col)
        {
            int cols = stats.Cols;

            // Assumes continuous rows, which holds for stats produced by
            // ConnectedComponentsWithStats. Example: with 5 columns, row 3 and column 4 give (15 +
            // 4) * 4 = 76 bytes.
            int byteOffset = (row * cols + col) * 4;
            IntPtr intPtr = stats.DataPointer + byteOffset;
            return Marshal.ReadInt32(intPtr);
        }

        /// <summary>
        /// Uses the injected decoder's result only when it is consistent. A null result,
        /// non-positive sizes, a length mismatch or an exception all fall through to the OpenCV
        /// decoder.
        /// </summary>
        private (byte[] gray, int w, int h) DecodeGrayRobust(string path, double scale01)
        {
            // Prefer injected decoder (keeps prior behavior when provided).
            try
            {
                if (_decode != null)
                {
                    var r = _decode(path, scale01);
                    // Example: a 640x480 result must carry exactly 307200 bytes.
                    if (r.Gray != null && r.W > 0 && r.H > 0 && r.Gray.Length == r.W * r.H)
                        return r;
                }
            }
            catch { }

            return DecodeGrayWithOpenCv(path, scale01);
        }

        /// <summary>
        /// Returns (null, 0, 0) when the file cannot be read or any step throws.
        /// </summary>
        private (byte[] Gray, int W, int H) DecodeGrayWithOpenCv(string path, double scale01)
        {
            Mat img = null;
            Mat tmp = null;
            try
            {
                img = CvInvoke.Imread(path, Emgu.CV.CvEnum.ImreadModes.Grayscale);
                if (img == null || img.IsEmpty) return (null, 0, 0);
                tmp = img;

                // Example: scale 0.5 on a 1000x800 slice resizes it to 500x400. Area interpolation
                // averages source pixels when shrinking.
                scale01 = Clamp(scale01, 0.05, 1.0);
                if (scale01 < 0.999)
                {
                    int nw = Math.Max(1, (int)Math.Round(img.Cols * scale01));
                    int nh = Math.Max(1, (int)Math.Round(img.Rows * scale01));
                    Mat r = new Mat();
                    CvInvoke.Resize(img, r, new System.Drawing.Size(nw, nh), 0, 0, Emgu.CV.CvEnum.Inter.Area);
                    tmp = r;
                }

                int width = tmp.Cols;
                int height = tmp.Rows;
                int total = width * height;
                var gray = new byte[total];
                // A single copy is valid because Imread and Resize produce continuous Mats.
                Marshal.Copy(tmp.DataPointer, gray, 0, total);
                return (gray, width, height);
            }
            catch
            {
                return (null, 0, 0);
            }
            finally
            {
                // tmp is disposed only when it is a separate resized Mat, so img is never disposed
                // twice.
                if (!ReferenceEquals(tmp, img)) tmp?.Dispose();
                img?.Dispose();
            }
        }

        public event EventHandler<MeshPreviewReadyEventArgs> PreviewCompleted;
        public event EventHandler<Exception> PreviewFailed;

        public class MeshPreviewReadyEventArgs : EventArgs
        {
            public MeshPreviewReadyEventArgs(vtkPolyData mesh)
            {
                Mesh = mesh;
            }

            // Null when the build produced no volume.
            public vtkPolyData Mesh { get; }
        }

        /// <summary>
        /// In preview mode the speed-up comes only from the reduced parameters, because
        /// BuildVolumeAsync receives previewOnly false in both modes.
        /// </summary>
        public async Task BuildAndPreviewAsync(bool previewOnly)
        {
            if (_files == null || _files.Length == 0) return;
            // A zero wait returns false at once when another build holds the gate, and the request
            // is then dropped. ConfigureAwait(true) resumes on the UI thread, so the window's
            // controls can be touched afterward.
            if (!await _buildGate.WaitAsync(0).ConfigureAwait(true)) return;
            try
            {
                SetBusy(true, "Building fast whole-stack preview…");
                EnforceGuidedSafetyBeforeBuild();

                var full = CaptureParamsOnUi();

                // Fast preview: decode the whole stack at reduced scale with larger Z stride.
                var p = previewOnly ? MakeFastPreviewParams(full) : full;

                await BuildVolumeAsync(p, previewOnly: false);

                if (ResultVolume != null)
                {
                    // Print validation runs only when the build is not a fast preview.
                    await Render3DAsync(ResultVolume, p, validateForPrint: !previewOnly);

                    if (previewOnly)
                    {
                        txtStatus.Text = string.Format(
                            "FAST PREVIEW — whole specimen at {0:0}% XY, Z step {1}x. Final export rebuilds full quality.",
                            p.Scale01 * 100.0,
                            p.ZSkip);
                    }

                    // The mesh is built on a pool thread only when someone is subscribed, and both
                    // events receive that same mesh.
                    if (MeshPreviewReady != null || PreviewCompleted != null)
                    {
                        var meshForPreview = await Task.Run(() => MeshFromBinaryVolume(ResultVolume, p));
                        MeshPreviewReady?.Invoke(meshForPreview);
                        PreviewCompleted?.Invoke(this, new MeshPreviewReadyEventArgs(meshForPreview));
                    }
                }
                else
                {
                    // Only PreviewCompleted is raised, with a null mesh; MeshPreviewReady is not
                    // raised.
                    PreviewCompleted?.Invoke(this, new MeshPreviewReadyEventArgs(null));
                }
            }
            catch (Exception ex)
            {
                // The exception is reported and not rethrown, unlike in BuildAsync.
                PreviewFailed?.Invoke(this, ex);
                txtStatus.Text = "Preview failed: " + ex.Message;
            }
            finally
            {
                SetBusy(false);
                _buildGate.Release();
            }
        }

        private static vtkActor TryGetFirstActorOrNull(vtkRenderer renderer)
        {
            if (renderer == null) return null;

            // Traverse only if items exist (prevents InitTraversal crash)
            vtkActorCollection actors = renderer.GetActors();
            if (actors != null && actors.GetNumberOfItems() != 0)
            {
                actors.InitTraversal();
                return actors.GetNextActor();
            }

            return null;
        }

        /// <summary>
        /// Returns a w*h image of Sobel edge magnitudes. It uses the same optional blur as the mask
        /// path but does not normalize the magnitudes.
        /// </summary>
        private byte[] BuildSobelFromWl(byte[] wl, int w, int h, ProcParams p)
        {
            Mat gray = null, gx = null, gy = null, ax = null, ay = null, mag = null;

            try
            {
                gray = new Mat(h, w, DepthType.Cv8U, 1);
                Marshal.Copy(wl, 0, gray.DataPointer, wl.Length);

                // Optional Gaussian pre-blur
                if (p.UseGaussian && p.GaussianSigma > 0.0001)
                {
                    Mat blurred = new Mat();
                    int k = p.GaussianK;
                    if (k <= 1) k = 0;
                    CvInvoke.GaussianBlur(gray, blurred, k > 1 ? new Size(k, k) : Size.Empty, p.GaussianSigma);
                    gray.Dispose();
                    gray = blurred;
                }

                gx = new Mat();
                gy = new Mat();

                // Sobel kernel must be odd (1,3,5,7)
                int ksize = Math.Max(1, p.SobelK);
                if (ksize % 2 == 0) ksize++;

                // IMPORTANT: use 16S derivatives then ConvertScaleAbs -> 8U
                CvInvoke.Sobel(gray, gx, DepthType.Cv16S, 1, 0, ksize);
                CvInvoke.Sobel(gray, gy, DepthType.Cv16S, 0, 1, ksize);

                ax = new Mat();
                ay = new Mat();

                CvInvoke.ConvertScaleAbs(gx, ax, 1.0, 0.0);
                CvInvoke.ConvertScaleAbs(gy, ay, 1.0, 0.0);

                mag = new Mat();
                CvInvoke.AddWeighted(ax, 0.5, ay, 0.5, 0, mag);

                // Scaling is skipped for strengths near 0 or 1, and results saturate: a magnitude
                // of 200 at strength 1.5 becomes 255.
                if (p.SobelStrength > 0.0001 && Math.Abs(p.SobelStrength - 1.0) > 0.0001)
                {
                    Mat mag2 = new Mat();
                    CvInvoke.ConvertScaleAbs(mag, mag2, p.SobelStrength, 0.0);
                    mag.Dispose();
                    mag = mag2;
                }

                byte[] outImg = new byte[w * h];
                // mag is a freshly computed continuous Mat, so w*h bytes can be copied in one
                // call.
                Marshal.Copy(mag.DataPointer, outImg, 0, outImg.Length);
                return outImg;
            }
            finally
            {
                mag?.Dispose();
                ay?.Dispose();
                ax?.Dispose();
                gy?.Dispose();
                gx?.Dispose();
                gray?.Dispose();
            }
        }



        /// <summary>
        /// BuildFull decides whether a full or a preview volume is built. The result and the
        /// renderer's first actor are raised through BuildCompleted. On failure BuildFailed is
        /// raised and the exception is rethrown to the caller.
        /// </summary>
        public async Task BuildAsync()
        {
            if (_files == null || _files.Length == 0) return;
            if (!await _buildGate.WaitAsync(0).ConfigureAwait(true)) return;

            try
            {
                SetBusy(true, "Building…");
                EnforceGuidedSafetyBeforeBuild();
                var p = CaptureParamsOnUi();

                bool previewOnly = !p.BuildFull;
                await BuildVolumeAsync(p, previewOnly);

                if (ResultVolume == null)
                {
                    // Both arguments are null when no volume was produced; the finally still
                    // releases the gate.
                    BuildCompleted?.Invoke(this, new BuildCompletedEventArgs(null, null));
                    return;
                }

                await Render3DAsync(ResultVolume, p, validateForPrint: true);

                vtkActor actor = TryGetFirstActorOrNull(_renderer);

                BuildCompleted?.Invoke(this, new BuildCompletedEventArgs(ResultVolume, actor));
            }
            catch (Exception ex)
            {
                BuildFailed?.Invoke(this, ex);
                throw;
            }
            finally
            {
                SetBusy(false);
                _buildGate.Release();
            }
        }

        public event EventHandler<BuildCompletedEventArgs> BuildCompleted;
        public event EventHandler<Exception> BuildFailed;

        public class BuildCompletedEventArgs : EventArgs
        {
            public BuildCompletedEventArgs(vtkImageData volume, vtkActor actor)
            {
                Volume = volume;
                Actor = actor;
            }

            // Both are null when the build produced no volume.
            public vtkImageData Volume { get; }
            public vtkActor Actor { get; }
        }




        /// <summary>
        /// There is no catch here, so exceptions reach the caller after the finally has cleared the
        /// busy state and released the gate.
        /// </summary>
        private async Task BuildAndExportAsync()
        {
            if (_files == null || _files.Length == 0) return;
            if (!await _buildGate.WaitAsync(0).ConfigureAwait(true)) return;

            try
            {
                SetBusy(true, "Building…");
                EnforceGuidedSafetyBeforeBuild();
                var p = CaptureParamsOnUi();

                bool previewOnly = !p.BuildFull;
                await BuildVolumeAsync(p, previewOnly);

                // An empty build ends without a message.
                if (ResultVolume == null) return;

                txtStatus.Text = "Full-resolution volume built. Creating and validating STL…";

                var dlg = new SaveFileDialog { Filter = "STL (*.stl)|*.stl", DefaultExt = ".stl" };
                if (dlg.ShowDialog() == true)
                {
                    // The mesh is built on the UI thread after the dialog closes.
                    vtkPolyData mesh = MeshFromBinaryVolume(ResultVolume, p);

                    if (mesh == null || mesh.GetNumberOfPoints() == 0)
                    {
                        txtStatus.Text = "Export failed: mesh empty.";
                        return;
                    }

                    // Triangle limiting runs before the safety pass, so the check judges the mesh
                    // that is actually written.
                    if (p.LimitMesh && p.MaxTriangles > 0)
                    {
                        mesh = LimitMeshTriangles(mesh, p.MaxTriangles);
                    }

                    // Last line of defense: never write a self-intersecting STL when asked to keep it watertight.
                    bool meshSafe;
                    string meshSafetyMessage;
                    mesh = PrepareMeshForExport(mesh, out meshSafe, out meshSafetyMessage);
                    UpdateMeshSafetyUi(meshSafe, meshSafetyMessage);
                    if (!meshSafe)
                    {
                        txtStatus.Text = "Export blocked: " + meshSafetyMessage;
                        MessageBox.Show(
                            "The STL was not written because the final mesh did not pass the print-safety check.\n\n" + meshSafetyMessage,
                            "STL safety check",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    // The writer runs only after the safety check has passed.
                    var w = vtkSTLWriter.New();
                    w.SetFileName(dlg.FileName);
                    w.SetInput(mesh);
                    w.Write();

                    if (p.ExportImages)
                    {
                        ExportImagesAlongsideStl(dlg.FileName, p);
                    }

                    txtStatus.Text = "STL exported.";
                }
            }
            finally
            {
                SetBusy(false);
                _buildGate.Release();
            }
        }

    }
}
