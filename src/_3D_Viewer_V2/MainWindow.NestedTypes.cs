/*
 * Nested helper types for the main window: a comparer that orders strings with digit runs taken as
 * numbers, plain holders for load settings, camera snapshots, built volumes and camera presets, a
 * bool-to-Show/Hide converter, a VTK camera animator and a slider-driven slice preview. The
 * animator moves the first renderer's camera and the smart volume mapper's cropping planes through
 * up to four scenes. Each captured frame goes through WriteVideoFrame, which opens the video
 * writer on its first call and leaves it open for FinalizeVideoWriter to close. The animator keeps
 * its per-run state (image filter, writer, path, flag) in locals passed by ref, so one run shares
 * nothing with the next. The preview controller lists a folder's image files, sorts them with the
 * natural comparer, maps slider positions onto a min/max/skip-filtered subset and renders when the
 * slider is released or moved without the mouse.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;
using Newtonsoft.Json;
using Emgu.CV;
using Emgu.CV.CvEnum;
using System.Linq;
using System.Text.Json;
using Kitware.VTK;
using System.Threading;
using Syncfusion.Windows.Shared;
using System.Windows.Threading;
using System.Drawing;
using System.Globalization;
using System.Windows.Input;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Orders strings so that runs of digits compare by numeric value and other characters
        /// compare case-insensitively, e.g. "img2.tif" sorts before "img10.tif" because at index 3
        /// both have digits and 2 &lt; 10, where a plain ordinal compare would put '1' before '2'.
        /// </summary>
        internal sealed class NaturalStringComparer : IComparer<string>
        {
            public int Compare(string a, string b)
            {
                // The same reference, or two nulls, are equal; a null sorts before any non-null
                // string.
                if (ReferenceEquals(a, b)) return 0;
                if (a == null) return -1;
                if (b == null) return 1;

                // ia and ib advance separately because two digit runs of different lengths (e.g.
                // "07" and "7") are consumed whole and can leave the two positions apart.
                int ia = 0, ib = 0;
                int lenA = a.Length, lenB = b.Length;
                while (ia < lenA && ib < lenB)
                {
                    char ca = a[ia];
                    char cb = b[ib];
                    bool digitA = char.IsDigit(ca);
                    bool digitB = char.IsDigit(cb);
                    // Only when both current characters are digits are the runs read as numbers; a
                    // digit against a letter falls to the character compare, so "a1" sorts before
                    // "ab" since '1' is below 'B'.
                    if (digitA && digitB)
                    {
                        // compare whole digit runs as numbers
                        long numA = 0, numB = 0;
                        // Leading zeros add nothing to the value, so "a007" and "a7" give equal
                        // runs and, with nothing after them, the whole compare returns 0.
                        while (ia < lenA && char.IsDigit(a[ia]))
                        {
                            numA = numA * 10 + (a[ia] - '0');
                            ia++;
                        }
                        while (ib < lenB && char.IsDigit(b[ib]))
                        {
                            numB = numB * 10 + (b[ib] - '0');
                            ib++;
                        }
                        int cmp = numA.CompareTo(numB);
                        if (cmp != 0) return cmp;
                    }
                    else
                    {
                        // Upper-casing both sides makes "File" and "file" compare equal here; the
                        // loop then steps both indices by one character.
                        int cmp = char.ToUpperInvariant(ca).CompareTo(char.ToUpperInvariant(cb));
                        if (cmp != 0) return cmp;
                        ia++;
                        ib++;
                    }
                }
                // Reached when one string is used up: the one with more characters left sorts
                // later, e.g. "abc" vs "abcd" ends with ia = ib = 3 and returns 0 - 1 = -1.
                return (lenA - ia) - (lenB - ib);
            }
        }

        /// <summary>
        /// Bundles one stack's load and preprocessing settings as public fields; nothing here
        /// checks their ranges, so values arrive exactly as the caller set them.
        /// </summary>
        internal class LoadConfig
        {
            public string Path;
            public int MinSlice;
            public int MaxSlice;
            public int ResizePercent;
            public int SkipInterval;
            public double VoxelX;
            public double VoxelY;
            public double VoxelZ;
            public bool DoGaussian;
            public double GaussianSigma;
            public bool DoInvert;
            public bool DoNormalize;
            public bool DoMedian;
            public int MedianKernelSize;
            public bool DoSharpen;
            public bool DoEqualize;
            public bool SaveOnLoad;
            public double DisplayIntensity;     // the layer's brightest scalar times its overall opacity (VolumeLayer.ApplyConfig)
        }

        /// <summary>
        /// Snapshot of a camera's position, focal point, view-up vector and view angle as raw
        /// arrays and a scalar.
        /// </summary>
        private sealed class CameraState
        {
            public double[] Position;
            public double[] FocalPoint;
            public double[] ViewUp;
            public double ViewAngle;
        }

        /// <summary>
        /// Static camera animation and video capture; it holds no static fields, so every run
        /// carries its own state in locals of AnimateAndCaptureVTK handed by ref to the writer
        /// helpers.
        /// </summary>
        public static class VTKAnimator
        {
            /// <summary>
            /// Small value-type vector; Dot and DotProduct compute the same sum, as do Cross and
            /// CrossProduct.
            /// </summary>
            public struct Vector3D
            {
                public double X, Y, Z;

                public Vector3D(double x, double y, double z)
                {
                    X = x;
                    Y = y;
                    Z = z;
                }

                /// <summary>
                /// Lengths at or below 1e-9 return the zero vector instead of dividing by a
                /// near-zero length; e.g. (3, 0, 4) has length 5 and becomes (0.6, 0, 0.8).
                /// </summary>
                public Vector3D Normalize()
                {
                    double magnitude = Math.Sqrt(X * X + Y * Y + Z * Z);
                    if (magnitude > 1e-9)
                        return new Vector3D(X / magnitude, Y / magnitude, Z / magnitude);
                    else
                        return new Vector3D(0, 0, 0);
                }

                /// <summary>
                /// Right-handed cross product: Cross((1,0,0), (0,1,0)) gives (0,0,1).
                /// </summary>
                public static Vector3D Cross(Vector3D a, Vector3D b)
                {
                    return new Vector3D(
                        a.Y * b.Z - a.Z * b.Y,
                        a.Z * b.X - a.X * b.Z,
                        a.X * b.Y - a.Y * b.X
                    );
                }

                public static double Dot(Vector3D a, Vector3D b)
                {
                    return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
                }

                public static double DotProduct(Vector3D a, Vector3D b)
                {
                    return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
                }

                public static Vector3D CrossProduct(Vector3D a, Vector3D b)
                {
                    return new Vector3D(
                        a.Y * b.Z - a.Z * b.Y,
                        a.Z * b.X - a.X * b.Z,
                        a.X * b.Y - a.Y * b.X
                    );
                }
            }

            /// <summary>
            /// Runs synchronously on the calling thread, sleeping after each frame: orbit around Z,
            /// elevation orbit, X crop sweep, Z crop sweep, each gated by its flag, then restores
            /// the camera and closes the video. With saveFrames set, frames go into one video file
            /// in outputFolder.
            /// </summary>
            public static void AnimateAndCaptureVTK(
                vtkRenderWindow renderWindow,
                string outputFolder = null,
                int framesPerRotation = 180,
                int framesPerSlice = 120,
                bool saveFrames = true,
                int frameDelayMs = 10,
                double paddingFactor = 1.25,
                bool doRotateZ = true,
                bool doRotateX = true,
                int numRotationsZ = 1,
                int numRotationsX = 1,
                bool doCropSideX = true,
                bool doCropTopZ = true,
                int numCropSideX = 1,
                int numCropTopZ = 1)
            {
                // ---- Guards ----
                if (renderWindow == null)
                    throw new ArgumentNullException(nameof(renderWindow));

                // Only the first renderer of the window is animated.
                var renderer = renderWindow.GetRenderers().GetFirstRenderer();
                if (renderer == null)
                {
                    Console.WriteLine("❌ No renderer found.");
                    return;
                }

                // Grab the FIRST vtkVolume whatever it is
                vtkVolume volume = null;
                // Only the first prop in the renderer's volume collection is taken; SafeDownCast
                // yields null if it is not a vtkVolume, which ends the run below.
                var vols = renderer.GetVolumes();
                if (vols != null && vols.GetNumberOfItems() > 0)
                {
                    vols.InitTraversal();
                    var prop = vols.GetNextProp();
                    volume = vtkVolume.SafeDownCast(prop);
                }

                if (volume == null)
                {
                    Console.WriteLine("❌ No vtkVolume in scene.");
                    return;
                }

                // Check mapper supports cropping (works best with vtkSmartVolumeMapper)
                var vmapper = volume.GetMapper() as vtkSmartVolumeMapper;
                if (vmapper == null && (doCropSideX || doCropTopZ))
                {
                    // Cropping is only reliable on vtkSmartVolumeMapper; nothing is animated.
                    Console.WriteLine("⚠️ Cropping requested but mapper isn’t vtkSmartVolumeMapper.");
                    return;
                }

                // bounds are ordered Xmin, Xmax, Ymin, Ymax, Zmin, Zmax; c is the box centre, and
                // the camera orbits at dist from it.
                var cam = renderer.GetActiveCamera();
                var bounds = volume.GetBounds();
                var c = new double[] {
                    (bounds[0] + bounds[1]) * 0.5,
                    (bounds[2] + bounds[3]) * 0.5,
                    (bounds[4] + bounds[5]) * 0.5
                };
                double sizeX = bounds[1] - bounds[0];
                double sizeY = bounds[3] - bounds[2];
                double sizeZ = bounds[5] - bounds[4];
                // dist is the largest extent times paddingFactor, e.g. a 200 x 100 x 50 volume
                // with the default 1.25 puts the camera 250 units from the centre.
                double maxSize = Math.Max(sizeX, Math.Max(sizeY, sizeZ));
                double dist = maxSize * paddingFactor;

                // Saved so the user's view comes back after the scenes; it is restored once all
                // four scene blocks have run.
                var savedPos = cam.GetPosition();
                var savedFp = cam.GetFocalPoint();
                var savedUp = cam.GetViewUp();
                // ---- Output folder for frames ----
                if (saveFrames)
                {
                    // With no folder given, output goes to a VTK_Frames folder on the desktop;
                    // CreateDirectory does nothing if it already exists.
                    if (string.IsNullOrEmpty(outputFolder))
                        outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "VTK_Frames");
                    Directory.CreateDirectory(outputFolder);
                }

                // ---- State ----
                int frameIndex = 0;
                // Filled in by the first WriteVideoFrame call through the ref parameters, so the
                // video size matches the window at the first captured frame.
                vtkWindowToImageFilter w2i = null;
                VideoWriter videoWriter = null;
                bool videoInitialized = false;
                string videoPath = null;

                // Ensure cropping off at start if supported
                if (vmapper != null)
                    vmapper.CroppingOff();

                // ========= Scene 1: Rotate around Z axis =========
                if (doRotateZ)
                {
                    Console.WriteLine($"🎥 Rotate Z: {numRotationsZ} × {framesPerRotation} frames");
                    // rotationDirection is fixed at true, which makes up_vector -1 and the step
                    // negative: the camera orbits clockwise seen from +Z with view-up (0,0,-1), so
                    // +Z points down on screen.
                    bool rotationDirection = true; // always rotate in the same direction
                    double DirectionMultiplier = rotationDirection ? -1.0 : 1.0;
                    double up_vector = DirectionMultiplier > 0 ? 1.0 : -1.0;

                    double direction = rotationDirection ? -1 : 1; // direction for clockwise rotation

                    // One orbit split into framesPerRotation steps, e.g. 180 frames gives -2π/180,
                    // i.e. -2 degrees per frame.
                    double stepAngle = direction * (2 * Math.PI / framesPerRotation); // negative for clockwise rotation
                    // Initial camera
                    cam.SetPosition(c[0] + dist, c[1], c[2]); // camera on +X side
                    cam.SetFocalPoint(c[0], c[1], c[2]);
                    cam.SetViewUp(0, 0, up_vector);
                    renderer.ResetCameraClippingRange();
                    // The starting view is captured before the loop, which starts at i = 1 so the
                    // first step is not a duplicate of it.
                    CaptureFrameIfNeeded();

                    for (int rot = 0; rot < numRotationsZ; rot++)
                    {
                        // The last step of each orbit (i = framesPerRotation) lands on angle -2π,
                        // back at the start, so each orbit adds framesPerRotation frames.
                        for (int i = 1; i <= framesPerRotation; i++)
                        {
                            double angle = i * stepAngle;
                            // The camera stays in the plane z = c[2] on a circle of radius dist;
                            // e.g. with 180 frames, i = 45 gives angle -π/2 and puts the camera at
                            // (cx, cy - dist).
                            double x = c[0] + dist * Math.Cos(angle);
                            double y = c[1] + dist * Math.Sin(angle);

                            cam.SetPosition(x, y, c[2]);
                            cam.SetFocalPoint(c[0], c[1], c[2]);
                            cam.SetViewUp(0, 0, up_vector);
                            renderer.ResetCameraClippingRange();

                            CaptureFrameIfNeeded();
                        }
                    }

                    // Returns to the +X start and captures it once more, so the orbit closes on
                    // the same view the next scene leaves from.
                    cam.SetPosition(c[0] + dist, c[1], c[2]); // camera on +X side
                    cam.SetFocalPoint(c[0], c[1], c[2]);
                    cam.SetViewUp(0, 0, up_vector);
                    renderer.ResetCameraClippingRange();
                    CaptureFrameIfNeeded();

                    // A pause without any capture, so it adds wall-clock time but no frames to the
                    // video.
                    DelayFrames(400);
                }
            

                // ========= Scene 2: Rotate X-axis =========
                if (doRotateX)
                {
                    Console.WriteLine($"🎥 Rotate X: {numRotationsX} × {framesPerRotation} frames");

                    // Initial view: camera above Z looking down
                    SetTopView();
                    CaptureFrameIfNeeded();

                    // Elevation takes degrees, so the total orbit angle is spread evenly across
                    // framesPerRotation frames; e.g. a 360-degree total over 180 frames is 2
                    // degrees each.
                    double perFrameAngle = StampTotalOrbitAngle / framesPerRotation;
                    for (int rot = 0; rot < numRotationsX; rot++)
                    {
                        for (int i = 0; i < framesPerRotation; i++)
                        {
                            // Elevation swings the camera about the focal point without updating
                            // view-up, so OrthogonalizeViewUp re-squares it each step to keep the
                            // view from twisting as the camera passes over the poles.
                            cam.Elevation(perFrameAngle);
                            cam.OrthogonalizeViewUp();
                            renderer.ResetCameraClippingRange();

                            CaptureFrameIfNeeded();
                        }
                    }
                    SetTopView();
                    CaptureFrameIfNeeded();
                    DelayFrames(400);
                }
                // frameIndex counts every CaptureFrameIfNeeded call, including those made when
                // saveFrames is off and nothing is written.
                Console.WriteLine($"✅ Rotations complete. Frames: {frameIndex}");

                 // ========= Scene 3: Slice fly-through from SIDE (+X), numCropSideX times =========
                if (doCropSideX && vmapper != null)
                {
                    Console.WriteLine($"🎥 Scene 3: Fly-through from side (X) ({numCropSideX}×)");

                    // 1) Side camera — pick the sign for "looking from +X"
                    bool rotationDirection = true; // always rotate in the same direction
                    // Same fixed sign choice as the Z orbit, so this scene starts from the
                    // identical +X view with view-up (0,0,-1).
                    double directionMultiplier = rotationDirection ? -1.0 : 1.0; // use the one that gives +X view
                    double upVector = (directionMultiplier > 0) ? 1.0 : -1.0;  // pair with the same sign

                    double signedStep = (rotationDirection ? -1 : 1) * (2 * Math.PI / framesPerRotation);

                    cam.SetPosition(c[0] + dist, c[1], c[2]); // camera on +X side
                    cam.SetFocalPoint(c[0], c[1], c[2]);
                    cam.SetViewUp(0, 0, upVector);
                    renderer.ResetCameraClippingRange();
                    CaptureFrameIfNeeded();

                    // 2) Enable cropping ONCE (we'll drive it in the loop)
                    vmapper.CroppingOn();

                    for (int rep = 0; rep < numCropSideX; rep++)
                    {
                        // ---- Forward: Xmax -> Xmin (first slice at the max side) ----
                        for (int k = 0; k < framesPerSlice; k++)
                        {
                            // t runs from 0 to 1 across framesPerSlice frames; e.g. with 120
                            // frames and X bounds 0..100, k = 0 sets the upper X plane at 100
                            // (full extent) and k = 119 sets it at 0.
                            double t = (double)k / (framesPerSlice - 1);
                            double xmin = bounds[1] - t * (bounds[1] - bounds[0]); // Xmax - t*(Xmax - Xmin)

                            // Only the upper X plane moves; the lower X plane and the Y and Z
                            // planes stay on the volume's bounds.
                            vmapper.SetCroppingRegionPlanes(
                                bounds[0], xmin,  // X: [Xmin .. xmin]
                                bounds[2], bounds[3],  // Y: full
                                bounds[4], bounds[5]   // Z: full
                            );

                            CaptureFrameIfNeeded();
                        }

                        // ---- Backward: Xmin -> Xmax ----
                        for (int k = framesPerSlice - 1; k >= 0; k--)
                        {
                            double t = (double)k / (framesPerSlice - 1);
                            double xmin = bounds[1] - t * (bounds[1] - bounds[0]);

                            vmapper.SetCroppingRegionPlanes(
                                bounds[0], xmin,
                                bounds[2], bounds[3],
                                bounds[4], bounds[5]
                            );

                            CaptureFrameIfNeeded();
                        }
                    }

                    // 3) Turn cropping off
                    vmapper.CroppingOff();

                    DelayFrames(400);
                }

                // ========= Scene 4: Slice fly-through from TOP (+Z) =========
                if (doCropTopZ && vmapper != null)
                {
                    Console.WriteLine($"🎥 Scene 4: Fly-through from top (Z) ({numCropTopZ}×)");
                    cam.SetPosition(c[0], c[1], c[2] + dist);
                    cam.SetFocalPoint(c[0], c[1], c[2]);
                    cam.SetViewUp(0, 1, 0);
                    renderer.ResetCameraClippingRange();
                    // Renders the top view without capturing it, unlike the side sweep, which
                    // captures its starting view.
                    renderWindow.Render();

                    vmapper.CroppingOn();
                    for (int rep = 0; rep < numCropTopZ; rep++)
                    {
                        for (int k = 0; k < framesPerSlice; k++)
                        {
                            double t = (double)k / (framesPerSlice - 1);
                            // Same sweep on Z: the upper Z plane falls from Zmax to Zmin, e.g. Z
                            // bounds 0..50 with 120 frames give, at k = 60, t = 60/119 ≈ 0.504 and
                            // a plane at about 24.8.
                            double zmin = bounds[5] - t * (bounds[5] - bounds[4]);
                            vmapper.SetCroppingRegionPlanes(bounds[0], bounds[1], bounds[2], bounds[3], bounds[4], zmin);
                            CaptureFrameIfNeeded();
                        }
                        for (int k = framesPerSlice - 1; k >= 0; k--)
                        {
                            double t = (double)k / (framesPerSlice - 1);
                            double zmin = bounds[5] - t * (bounds[5] - bounds[4]);
                            vmapper.SetCroppingRegionPlanes(bounds[0], bounds[1], bounds[2], bounds[3], bounds[4], zmin);
                            CaptureFrameIfNeeded();
                        }
                    }
                    vmapper.CroppingOff();
                    DelayFrames(400);
                }

                // ---- Restore camera ----
                cam.SetPosition(savedPos[0], savedPos[1], savedPos[2]);
                cam.SetFocalPoint(savedFp[0], savedFp[1], savedFp[2]);
                cam.SetViewUp(savedUp[0], savedUp[1], savedUp[2]);
                renderer.ResetCameraClippingRange();
                renderWindow.Render();

                // Does nothing when no frame was written, e.g. with saveFrames off.
                FinalizeVideoWriter(ref videoWriter, ref videoPath, ref videoInitialized, ref w2i);

                Console.WriteLine($"✅ Animation complete. {frameIndex} frames captured.");
                if (saveFrames)
                    Console.WriteLine("📁 Saved to: " + outputFolder);

                // ================= Helpers =================

                void CaptureFrameIfNeeded()
                {
                    // Passes the outer locals by ref so the writer opened on the first call stays
                    // in them for later frames and for FinalizeVideoWriter.
                    WriteVideoFrame(ref w2i, ref renderWindow, ref videoWriter, ref videoPath, ref videoInitialized, saveFrames, outputFolder);

                    frameIndex++;
                    // Each frame costs at least frameDelayMs on top of the render and write, e.g.
                    // 10 ms x 600 frames adds six seconds.
                    Thread.Sleep(frameDelayMs);
                }

                // VTK helper methods
                void DelayFrames(int ms = 400) => Thread.Sleep(ms);

                // Looks straight down -Z from above the centre with +Y up on screen; used at both
                // the start and the end of the elevation scene.
                void SetTopView()
                { 
                    cam.SetPosition(c[0], c[1], c[2] + dist);
                    cam.SetFocalPoint(c[0], c[1], c[2]);
                    cam.SetViewUp(0, 1, 0);
                    renderer.ResetCameraClippingRange();
                }

                // Places the camera on the -X side with +Z up on screen.
                void SetSideView()
                {
                    cam.SetPosition(c[0] - dist, c[1], c[2]);
                    cam.SetFocalPoint(c[0], c[1], c[2]);
                    cam.SetViewUp(0, 0, 1);
                    renderer.ResetCameraClippingRange();
                }    
            }

            /// <summary>
            /// Tries H.264 and MP4V into .mp4, then MJPG into .avi, taking the first writer that
            /// opens; a constructor exception or an unopened writer moves on to the next. Throws if
            /// none opens.
            /// </summary>
            static VideoWriter CreateVideoWriter(string preferredPath, int w, int h, int fps, out string actualPath)
            {
                var size = new System.Drawing.Size(w, h);

                // Try MSMF/H264 via EmguCV first
                try
                {
                    // ChangeExtension keeps the folder and base name, so ".../animation.mp4"
                    // becomes ".../animation.avi" if only the MJPG fallback opens.
                    actualPath = Path.ChangeExtension(preferredPath, ".mp4");
                    var vw = new VideoWriter(actualPath, VideoWriter.Fourcc('H', '2', '6', '4'), fps, size, isColor: true);
                    if (vw.IsOpened) { Console.WriteLine("🎬 Using MSMF H.264"); return vw; }
                    vw.Dispose();
                }
                catch { }

                // Fallback: MP4V
                try
                {
                    actualPath = Path.ChangeExtension(preferredPath, ".mp4");
                    var vw = new VideoWriter(actualPath, VideoWriter.Fourcc('m', 'p', '4', 'v'), fps, size, isColor: true);
                    if (vw.IsOpened) { Console.WriteLine("🎬 Using MP4V"); return vw; }
                    vw.Dispose();
                }
                catch { }

                // Fallback: MJPG AVI (very compatible)
                try
                {
                    actualPath = Path.ChangeExtension(preferredPath, ".avi");
                    var vw = new VideoWriter(actualPath, VideoWriter.Fourcc('M', 'J', 'P', 'G'), fps, size, isColor: true);
                    if (vw.IsOpened) { Console.WriteLine("🎬 Using MJPG AVI"); return vw; }
                    vw.Dispose();
                }
                catch { }

                // The out parameter has to be assigned on every path, including the one that
                // throws.
                actualPath = preferredPath;
                throw new Exception("No suitable video codec available via EmguCV on this system.");
            }


            // Initialize the writer based on current VTK render window size
            static void InitVideoWriter(
                string basePath,
                ref vtkWindowToImageFilter w2i,
                ref vtkRenderWindow renderWindow,
                ref VideoWriter videoWriter,
                ref string videoPath,
                ref bool videoInitialized,
                int fps = 30)
            {
                // The filter reads the back buffer as RGB, and the first Update primes it before
                // the window size is read.
                w2i = vtkWindowToImageFilter.New();
                w2i.SetInput(renderWindow);
                w2i.SetInputBufferTypeToRGB();
                w2i.ReadFrontBufferOff();
                w2i.Update();

                // GetSize returns width then height; the writer's frame size is fixed here at the
                // window size of the first captured frame.
                int[] ws = renderWindow.GetSize(); // [width, height]
                videoWriter = CreateVideoWriter(basePath, ws[0], ws[1], fps, out videoPath);
                videoInitialized = true;

                Console.WriteLine("🎥 Video recording started: " + videoPath);
            }

            // Called after each captured frame to write video
            static void WriteVideoFrame(
                ref vtkWindowToImageFilter w2i,
                ref vtkRenderWindow renderWindow,
                ref VideoWriter videoWriter,
                ref string videoPath,
                ref bool videoInitialized,
                bool saveFrames,
                string outputFolder)

            {
                // Rendering and readback happen only past this check, so with saveFrames false the
                // window is not redrawn by this method.
                if (!saveFrames) return;

                if (!videoInitialized)
                {
                    // outputFolder is a value parameter here, so this repeats the caller's desktop
                    // default for a direct call made with an empty folder.
                    if (string.IsNullOrEmpty(outputFolder))
                        outputFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "VTK_Frames");
                    Directory.CreateDirectory(outputFolder);

                    // The .mp4 name is a base; CreateVideoWriter may swap the extension, and the
                    // real path comes back in videoPath.
                    string basePath = Path.Combine(outputFolder, "animation.mp4");
                    // The cast truncates, so a fractional rate such as 29.97 becomes 29.
                    int fps_local = (int)StampVideoFps;
                    InitVideoWriter(basePath, ref w2i, ref renderWindow, ref videoWriter, ref videoPath, ref videoInitialized, fps: fps_local);
                }

                // Renders first so the read-back image holds the current camera and cropping
                // state.
                renderWindow.Render();

                // Modified marks the filter out of date; without it Update could treat the output
                // as current and return the earlier frame again.
                w2i.Modified();
                w2i.Update();

                vtkImageData img = w2i.GetOutput();
                int[] dims = img.GetDimensions();
                int w = dims[0], h = dims[1];

                int comps = img.GetNumberOfScalarComponents();
                IntPtr ptr = img.GetScalarPointer();

                // The Mat wraps the VTK scalar buffer using a row step of width x components,
                // which takes rows as tightly packed bytes; it is disposed before the next frame
                // changes that buffer.
                using (var mat = new Mat(
                    rows: h,
                    cols: w,
                    type: Emgu.CV.CvEnum.DepthType.Cv8U,
                    channels: comps,
                    data: ptr,
                    step: w * comps))
                {
                    // VTK gives RGB; OpenCV expects BGR
                    using (var bgr = new Mat())
                    {
                        CvInvoke.CvtColor(mat, bgr, Emgu.CV.CvEnum.ColorConversion.Rgb2Bgr);
                        // VTK image rows run bottom to top, while OpenCV frames run top to bottom,
                        // so the frame is flipped vertically before writing.
                        CvInvoke.Flip(bgr, bgr, Emgu.CV.CvEnum.FlipType.Vertical);
                        videoWriter.Write(bgr);
                    }
                }
            }

            /// <summary>
            /// Disposing the writer closes the video file; resetting videoInitialized turns a
            /// second call into a no-op, since the ref variables themselves are not set to null.
            /// </summary>
            static void FinalizeVideoWriter(
                 ref VideoWriter videoWriter,
                ref string videoPath,
                 ref bool videoInitialized,
                 ref vtkWindowToImageFilter w2i)
            {
                if (!videoInitialized) return;
                videoWriter?.Dispose();
                w2i?.Dispose();
                videoInitialized = false;
                Console.WriteLine("✅ Video saved: " + videoPath);
            }
        }   
        /// <summary>
        /// Result of building one volume: the unprocessed and pipeline-processed images, the voxel
        /// spacing to use with them, and the source the volume came from.
        /// </summary>
        private class VolumeBuildResult
        {
            public vtkImageData Base;               // uint16 (unprocessed)
            public vtkImageData Processed;          // uint16 (processed by pipeline)
            public double AdjustedVoxelX;
            public double AdjustedVoxelY;
            public double AdjustedVoxelZ;
            public string Source;                   // the stack the volume stands for (a layer's source path)
        }

        /// <summary>
        /// Named camera preset: a direction and an up vector, with DistanceFactor defaulting to 1.5
        /// when the source leaves it unset.
        /// </summary>
        private class CameraPreset
        {
            public string Id { get; set; }
            public double[] Direction { get; set; }
            public double[] Up { get; set; }
            public double DistanceFactor { get; set; } = 1.5;
        }


        /// <summary>
        /// Maps true to "Hide" and anything else, including null or a non-bool, to "Show".
        /// </summary>
        public class BoolToShowHideConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter,
                                  System.Globalization.CultureInfo culture)
            {
                return value is bool b && b ? "Hide" : "Show";
            }
            /// <summary>
            /// Returns Binding.DoNothing so a two-way binding never writes back to its source.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter,
                                      System.Globalization.CultureInfo culture)
                => System.Windows.Data.Binding.DoNothing;
        }

        internal sealed partial class SlicePreviewController : IDisposable
        {
            /// <summary>
            /// The slider picks a position, the image shows the rendered slice, the label shows
            /// "position/count", and the optional busy label shows loading state.
            /// </summary>
            private readonly System.Windows.Controls.Slider _slider;
            private readonly System.Windows.Controls.Image _image;
            private readonly System.Windows.Controls.Label _label;
            private readonly System.Windows.Controls.Label _busy;

            /// <summary>
            /// Every matching image file in the folder, in natural order; _logical indexes into it.
            /// </summary>
            private readonly List<string> _allFiles = new List<string>();
            /// <summary>
            /// Slider value minus 1 indexes this list; e.g. 10 files with min 3, max 9 and skip 2
            /// give raw indices 2, 4, 6, 8, i.e. slider values 1 to 4.
            /// </summary>
            private readonly List<int> _logical = new List<int>(); // logical → raw

            /// <summary>
            /// Settings are read through delegates each time the list is built, so they reflect the
            /// UI at that moment rather than at construction.
            /// </summary>
            private readonly Func<int> _getMedianK;
            private readonly Func<double> _getSigma;
            private readonly Func<double> _getScaleXY;
            private readonly Func<int> _getSkipImages;
            private readonly Func<int> _getMinSlice;   // 1-based
            private readonly Func<int> _getMaxSlice;   // 1-based, inclusive
            private readonly Func<bool> _doMedian, _doGaussian, _doSharpen, _doInvert, _doNormalize;
            private readonly DecodeDelegate _decode;

            /// <summary>
            /// Set while code changes slider bounds or value so Slider_ValueChanged ignores those
            /// changes.
            /// </summary>
            private bool _suppress;
            /// <summary>
            /// True between the thumb's drag-start and drag-completed events; while set, value
            /// changes only update the label.
            /// </summary>
            private bool _dragging;

            /// <summary>
            /// -1 means no position yet; _pendingLogicalIndex holds the latest slider choice, which
            /// mouse-up or drag-completed renders.
            /// </summary>
            private int _currentLogicalIndex = -1;
            private int _pendingLogicalIndex = -1;

            /// <summary>
            /// Token source for the render in flight; CancelRender cancels and drops it.
            /// </summary>
            private CancellationTokenSource _renderCts;

            private vtkTransform _baseTransform;
            private double[] _volumeCenter;

            // --------------- orientation state for preview ---------------
            // degrees, persistent between slice changes
            private double _rotX = 0.0;   // roll around X
            private double _rotY = 0.0;   // pitch around Y
            private double _rotZ = 0.0;   // yaw around Z

            public SlicePreviewController(
                System.Windows.Controls.Slider slider,
                System.Windows.Controls.Image image,
                System.Windows.Controls.Label label,
                System.Windows.Controls.Label busyText,
                DecodeDelegate decode,
                Func<double> getScaleXY,
                Func<int> getSkipImages,
                Func<int> getMinSlice,
                Func<int> getMaxSlice,
                Func<bool> doMedian,
                Func<int> getMedianK,
                Func<bool> doGaussian,
                Func<double> getSigma,
                Func<bool> doSharpen,
                Func<bool> doInvert,
                Func<bool> doNormalize)
            {
                // The slider, image, label, decode delegate and the scale, skip, min and max
                // getters must be non-null; the busy label may be null, and SetBusy then does
                // nothing.
                _slider = slider ?? throw new ArgumentNullException(nameof(slider));
                _image = image ?? throw new ArgumentNullException(nameof(image));
                _label = label ?? throw new ArgumentNullException(nameof(label));
                _busy = busyText;
                _decode = decode ?? throw new ArgumentNullException(nameof(decode));
                _getScaleXY = getScaleXY ?? throw new ArgumentNullException(nameof(getScaleXY));
                _getSkipImages = getSkipImages ?? throw new ArgumentNullException(nameof(getSkipImages));
                _getMinSlice = getMinSlice ?? throw new ArgumentNullException(nameof(getMinSlice));
                _getMaxSlice = getMaxSlice ?? throw new ArgumentNullException(nameof(getMaxSlice));
                _doMedian = doMedian;
                _getMedianK = getMedianK;
                _doGaussian = doGaussian;
                _getSigma = getSigma;
                _doSharpen = doSharpen;
                _doInvert = doInvert;
                _doNormalize = doNormalize;

                // The slider stays disabled and pinned at 1 until a folder produces at least one
                // file.
                _slider.Minimum = 1;
                _slider.Maximum = 1;       // real max set after filtering
                _slider.Value = 1;
                _slider.IsEnabled = false;

                _slider.ValueChanged += Slider_ValueChanged;
                // handledEventsToo lets these handlers run even when the thumb's drag events were
                // already marked handled by the slider.
                _slider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                                   new DragStartedEventHandler(Slider_DragStarted), handledEventsToo: true);
                _slider.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                                   new DragCompletedEventHandler(Slider_DragCompleted), handledEventsToo: true);
                // The tunnelling mouse-up catches clicks on the track that move the value without
                // any drag.
                _slider.PreviewMouseLeftButtonUp += Slider_MouseUp;

                SetBusy(false);
            }

            public void Dispose()
            {
                // Delegates compare equal by target and method, so the new handler instances
                // passed to RemoveHandler match the ones added in the constructor.
                _slider.ValueChanged -= Slider_ValueChanged;
                _slider.RemoveHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent,
                      new DragStartedEventHandler(Slider_DragStarted));
                _slider.RemoveHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent,
                    new DragCompletedEventHandler(Slider_DragCompleted));
                _slider.PreviewMouseLeftButtonUp -= Slider_MouseUp;
                CancelRender();
            }

            /// <summary>Called when the folder changes.</summary>
            public void SetFolder(string folder)
            {
                // An empty or missing folder returns early without clearing, so the previous list
                // and image stay.
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

                // On Windows a three-letter pattern such as *.tif also matches .tiff, so a path
                // can be returned twice; Distinct drops such repeats, ignoring case.
                string[] patterns = { "*.tif", "*.tiff", "*.png", "*.jpg", "*.jpeg" };
                _allFiles.Clear();
                _allFiles.AddRange(
                    patterns.SelectMany(ext => Directory.GetFiles(folder, ext))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(f => f, new NaturalStringComparer())
                );

                // _currentLogicalIndex is not reset, so the slider keeps its position in the new
                // folder when it is still in range.
                BuildLogicalListFromSettings();
                ApplySliderBoundsAndRenderFirst();
            }

            /// <summary>Call when Load Settings (min/max/skip) change, without reloading folder.</summary>
            public void RefreshSliceListAndReload()
            {
                if (_allFiles.Count == 0) return;
                BuildLogicalListFromSettings();
                ApplySliderBoundsAndRenderFirst();
            }

            /// <summary>Render the current position again.</summary>
            public void ReloadCurrent()
            {
                // Falls back to the first position when nothing has been shown yet.
                if (_logical.Count == 0) return;
                int pos = (_currentLogicalIndex >= 0) ? _currentLogicalIndex : 0;
                _pendingLogicalIndex = pos;
                UpdateLabel(pos);
                RenderLogicalIndexAsync(pos);
            }

            /// <summary>Build logical mapping applying Skip (every Nth) then Min/Max slice bounds (1-based).</summary>
            private void BuildLogicalListFromSettings()
            {
                _logical.Clear();
                if (_allFiles.Count == 0) return;

                int skip = SafeInt(_getSkipImages, 1);
                // A skip below 1 is raised to 1 so the build loop always advances.
                if (skip < 1) skip = 1;

                int minSlice = SafeInt(_getMinSlice, 1);
                if (minSlice < 1) minSlice = 1;

                int maxSlice = SafeInt(_getMaxSlice, _allFiles.Count);
                if (maxSlice < 1) maxSlice = 1;

                // Converts the 1-based settings to 0-based indices; e.g. 10 files with min 3, max
                // 20 and skip 4 give minIndex 2, maxIndex clamped to 9, and raw indices 2 and 6.
                int minIndex = minSlice - 1;
                int maxIndex = maxSlice - 1;

                if (minIndex < 0) minIndex = 0;
                // A minimum beyond the file count (a setting kept from a larger folder) is held to
                // the last file, so the list holds that one slice and every index stays in range.
                if (minIndex >= _allFiles.Count) minIndex = _allFiles.Count - 1;
                if (maxIndex >= _allFiles.Count) maxIndex = _allFiles.Count - 1;
                // A maximum below the minimum leaves a single slice at the minimum.
                if (maxIndex < minIndex) maxIndex = minIndex;

                for (int raw = minIndex; raw <= maxIndex; raw += skip)
                    _logical.Add(raw);
            }


            private void ApplySliderBoundsAndRenderFirst()
            {
                // Holds off Slider_ValueChanged while Maximum and Value change, so the single
                // explicit render at the end is the only one issued.
                _suppress = true;
                if (_logical.Count == 0)
                {
                    _slider.IsEnabled = false;
                    _slider.Minimum = 1; _slider.Maximum = 1; _slider.Value = 1;
                    _label.Content = "0/0";
                    _image.Source = null;
                    _suppress = false;
                    return;
                }
                _slider.IsEnabled = true;
                _slider.Minimum = 1;
                _slider.Maximum = _logical.Count;
                // Keeps the previous position when the new list still reaches it, otherwise starts
                // at the first slice.
                if (_currentLogicalIndex < 0 || _currentLogicalIndex >= _logical.Count)
                    _currentLogicalIndex = 0;
                _pendingLogicalIndex = _currentLogicalIndex;
                _slider.Value = _currentLogicalIndex + 1;
                UpdateLabel(_currentLogicalIndex);
                _suppress = false;

                RenderLogicalIndexAsync(_currentLogicalIndex);
            }

            private void Slider_DragStarted(object sender, DragStartedEventArgs e) => _dragging = true;

            /// <summary>
            /// A drag renders only once, at release, using the last position the drag produced.
            /// </summary>
            private void Slider_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
            {
                _dragging = false;
                if (_pendingLogicalIndex >= 0)
                    RenderLogicalIndexAsync(_pendingLogicalIndex);
            }

            private void Slider_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // During a drag the tunnelling mouse-up arrives before the thumb raises
                // DragCompleted, so _dragging is still true and the render is left to
                // Slider_DragCompleted.
                if (!_dragging && _pendingLogicalIndex >= 0)
                    RenderLogicalIndexAsync(_pendingLogicalIndex);
            }

            private void Slider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
            {
                if (_suppress || _logical.Count == 0) return;
                // The value is rounded and shifted to a 0-based index, e.g. 3.6 becomes 4 and then
                // index 3, and clamped to the list.
                int logicalIdx = (int)Math.Round(_slider.Value) - 1;
                if (logicalIdx < 0) logicalIdx = 0;
                if (logicalIdx >= _logical.Count) logicalIdx = _logical.Count - 1;

                _pendingLogicalIndex = logicalIdx;
                UpdateLabel(logicalIdx);
                // A change made with the keyboard has no drag or mouse-up to follow, so it is
                // rendered here; mouse changes are still rendered when the button comes up.
                if (!_dragging && Mouse.LeftButton != MouseButtonState.Pressed)
                    RenderLogicalIndexAsync(logicalIdx);
            }

            private void UpdateLabel(int logicalIndex)
            {
                if (_logical.Count == 0) { _label.Content = "0/0"; return; }
                // Shows the 1-based position over the count, e.g. index 0 of 4 reads "1/4".
                _label.Content = $"{(logicalIndex + 1)}/{_logical.Count}";
            }

            private void CancelRender()
            {
                // Exceptions from cancelling or disposing are swallowed, and clearing the field
                // makes later calls do nothing until a new source is set.
                try { if (_renderCts != null) { _renderCts.Cancel(); _renderCts.Dispose(); _renderCts = null; } } catch { }
            }

            private void SetBusy(bool isBusy)
            {
                if (_busy == null) return;
                // Invoke runs synchronously on the label's dispatcher, so a background thread can
                // call this and waits until the change is applied; the text is always "Loading…"
                // and only the visibility changes.
                _busy.Dispatcher.Invoke(() =>
                {
                    _busy.Content = "Loading…";
                    _busy.Visibility = isBusy ? Visibility.Visible : Visibility.Collapsed;
                }, DispatcherPriority.Render);
            }
        }


    }
}
