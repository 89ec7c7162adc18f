/*
 * Constructs the wizard window and holds the shared state the build code uses: the slice file
 * list, the two single-entry gates and the result volume. The main constructor requires a decoder,
 * and the folder-only constructor supplies DecodeGrayscaleSlice. The VTK renderer and actor are
 * created only when the window's Loaded event fires, and _vtkReady records that. The mesh helpers
 * look up VTK filter types by reflection and call them dynamically; when a type is missing or a
 * call throws they return -1 or the input mesh instead of failing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Kitware.VTK;

namespace _3D_Viewer_V2
{
    public partial class StlExportWizardWindow : Window
    {
        public event Action<vtkPolyData> MeshPreviewReady;

        public vtkImageData ResultVolume { get; private set; }

        private string[] _files = new string[0];
        private readonly SemaphoreSlim _renderGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Taken with a zero wait by each build entry point, so only one build runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _buildGate = new SemaphoreSlim(1, 1);

        public StlExportWizardWindow(string datasetPath, vtkImageData volumeForSpacing, double opacityLow, double opacityHigh, bool enableThresh, double surfaceDetail01, double spacingX, double spacingY, double spacingZ, Func<string, double, (byte[], int, int)> decode)
        {
            // Controls must exist before the VTK host, the debounce timer and UI hooks are set up.
            InitializeComponent();

            _datasetPath = datasetPath;
            _volumeForSpacing = volumeForSpacing;
            _decode = decode ?? throw new ArgumentNullException(nameof(decode));

            InitVtk();

            _debounce = new DispatcherTimer();
            _debounce.Interval = TimeSpan.FromMilliseconds(80);
            _debounce.Tick += async (_, __) =>
            {
                // The timer is stopped first, so one tick triggers one slice render.
                _debounce.Stop();
                await RenderSlicePreviewAsync();
            };

            HookUi();
            LoadDefaults();
            LoadSliceFiles(false);
            PrefillVoxelSizeFromDatasetIfAvailable(spacingX, spacingY, spacingZ);

            // A supplied viewer threshold replaces automatic Otsu thresholding.
            if (enableThresh)
            {
                sldThresh.Value = opacityLow;
                chkOtsu.IsChecked = false;
            }

            QueuePreview();
        }

        /// <summary>
        /// With no volume for spacing, the voxel-size prefill does nothing.
        /// </summary>
        public StlExportWizardWindow(string folderPath)
            : this(folderPath, null, 0, 255, false, 0, 1, 1, 1, DecodeGrayscaleSlice)
        {
        }

        // Loads a slice as 8-bit grayscale, optionally downscaled, and returns its tightly packed pixels.
        private static (byte[], int, int) DecodeGrayscaleSlice(string path, double scale)
        {
            // Accepts a fraction or a percentage: 50 becomes 0.5, 1.2 is capped at 1.0, and zero
            // or a negative value means full size.
            if (scale > 1.5) scale /= 100.0;
            if (scale <= 0) scale = 1.0;
            if (scale > 1.0) scale = 1.0;

            using (Mat source = CvInvoke.Imread(path, ImreadModes.Grayscale))
            {
                if (source == null || source.IsEmpty)
                    return (null, 0, 0);

                Mat image = source;
                try
                {
                    if (scale < 0.999)
                    {
                        image = new Mat();
                        // Unlike the OpenCV fallback, this path resizes with linear interpolation.
                        CvInvoke.Resize(source, image, System.Drawing.Size.Empty, scale, scale, Inter.Linear);
                    }

                    int width = image.Cols;
                    int height = image.Rows;
                    byte[] pixels = new byte[width * height];
                    // Rows are copied one by one using Step, so any row padding is dropped and the
                    // pixels are tightly packed.
                    int step = image.Step;
                    IntPtr data = image.DataPointer;

                    for (int row = 0; row < height; row++)
                    {
                        IntPtr rowPtr = IntPtr.Add(data, row * step);
                        Marshal.Copy(rowPtr, pixels, row * width, width);
                    }

                    return (pixels, width, height);
                }
                finally
                {
                    // Only a resized copy is disposed here; the using statement disposes source.
                    if (image != null && !ReferenceEquals(image, source))
                        image.Dispose();
                }
            }
        }

        private void PrefillVoxelSizeFromDatasetIfAvailable(double spacingX, double spacingY, double spacingZ)
        {
            try
            {
                if (_volumeForSpacing == null) return;

                // The invariant culture always writes a period as the decimal separator, with up
                // to eight decimals; for example 0.0125 becomes "0.0125".
                txtSpacingX.Text = spacingX.ToString("0.########", CultureInfo.InvariantCulture);
                txtSpacingY.Text = spacingY.ToString("0.########", CultureInfo.InvariantCulture);
                txtSpacingZ.Text = spacingZ.ToString("0.########", CultureInfo.InvariantCulture);
            }
            catch
            {
            }
        }

        private void InitVtk()
        {
            _vtkCtrl = new RenderWindowControl();
            vtkHost.Child = _vtkCtrl;

            // The render window is read only after the control has loaded.
            Loaded += (_, __) =>
            {
                try
                {
                    _rw = _vtkCtrl.RenderWindow;
                    if (_rw == null)
                    {
                        txtStatus.Text = "VTK RenderWindow not ready (null).";
                        return;
                    }

                    _renderer = vtkRenderer.New();
                    _renderer.SetBackground(0.12, 0.12, 0.12);
                    _rw.AddRenderer(_renderer);

                    _actor = vtkActor.New();
                    _renderer.AddActor(_actor);

                    // Set only after the renderer and actor exist.
                    _vtkReady = true;
                    _rw.Render();
                }
                catch (Exception ex)
                {
                    txtStatus.Text = "VTK init failed: " + ex.Message;
                }
            };
        }

        // ---------------- Busy state ----------------

        private void SetBusy(bool busy, string message = null)
        {
            // The flag is set before the control updates, so it holds even if an update throws.
            _isBusy = busy;
            try
            {
                if (lblBusy != null)
                    lblBusy.Content = busy ? (message ?? "Working…") : "";

                if (btnBuildPreview != null) btnBuildPreview.IsEnabled = !busy;
                if (btnExportStl != null) btnExportStl.IsEnabled = !busy;
                if (btnReloadFolder != null) btnReloadFolder.IsEnabled = !busy;
                if (btnBrowseFolder != null) btnBrowseFolder.IsEnabled = !busy;
                if (btnDetailPresetPress != null) btnDetailPresetPress.IsEnabled = !busy;
                if (btnLoadSettings != null) btnLoadSettings.IsEnabled = !busy;
                if (btnSaveSettings != null) btnSaveSettings.IsEnabled = !busy;
            }
            catch
            {
            }
        }

        public vtkActor GetFirstActorOrNull()
        {
            if (_renderer == null) return null;

            vtkActorCollection actors = _renderer.GetActors();
            if (actors == null || actors.GetNumberOfItems() == 0) return null;

            actors.InitTraversal();
            return actors.GetNextActor();
        }

        // ---------------- Mesh safety helpers ----------------

        private long CountMeshEdges(vtkPolyData mesh, bool boundaryEdges, bool nonManifoldEdges)
        {
            try
            {
                // -1 means "could not count", which callers can tell apart from a count of zero.
                Type filterType = Type.GetType("Kitware.VTK.vtkFeatureEdges, Kitware.VTK", false);
                if (filterType == null) return -1;

                var factory = filterType.GetMethod("New", Type.EmptyTypes);
                if (factory == null) return -1;

                dynamic edges = factory.Invoke(null, null);
                edges.SetInput(mesh);
                // Every edge class is switched off first, so the output holds only the selected
                // classes; with both flags set, the count is boundary plus non-manifold edges.
                edges.BoundaryEdgesOff();
                edges.FeatureEdgesOff();
                edges.ManifoldEdgesOff();
                edges.NonManifoldEdgesOff();
                if (boundaryEdges) edges.BoundaryEdgesOn();
                if (nonManifoldEdges) edges.NonManifoldEdgesOn();
                edges.Update();

                vtkPolyData output = (vtkPolyData)edges.GetOutput();
                return output == null ? -1 : output.GetNumberOfCells();
            }
            catch
            {
                return -1;
            }
        }

        private vtkPolyData TryFillBoundaryHoles(vtkPolyData mesh)
        {
            try
            {
                Type filterType = Type.GetType("Kitware.VTK.vtkFillHolesFilter, Kitware.VTK", false);
                if (filterType == null) return mesh;

                var factory = filterType.GetMethod("New", Type.EmptyTypes);
                if (factory == null) return mesh;

                dynamic filler = factory.Invoke(null, null);
                filler.SetInput(mesh);
                // A very large hole size lets the filter close every boundary loop regardless of
                // its size.
                filler.SetHoleSize(1e12);
                filler.Update();

                vtkPolyData output = (vtkPolyData)filler.GetOutput();
                return output ?? mesh;
            }
            catch
            {
                return mesh;
            }
        }

        private vtkPolyData TryCleanPolyData(vtkPolyData mesh)
        {
            try
            {
                Type filterType = Type.GetType("Kitware.VTK.vtkCleanPolyData, Kitware.VTK", false);
                if (filterType == null) return mesh;

                var factory = filterType.GetMethod("New", Type.EmptyTypes);
                if (factory == null) return mesh;

                dynamic cleaner = factory.Invoke(null, null);
                cleaner.SetInput(mesh);
                cleaner.Update();

                vtkPolyData output = (vtkPolyData)cleaner.GetOutput();
                return output ?? mesh;
            }
            catch
            {
                return mesh;
            }
        }

        private vtkPolyData RebuildMeshNormals(vtkPolyData mesh)
        {
            try
            {
                vtkPolyDataNormals normals = vtkPolyDataNormals.New();
                normals.SetInput(mesh);
                // Splitting off keeps shared points intact, and consistency with auto-orientation
                // makes the polygon ordering agree and point the normals outward.
                normals.SplittingOff();
                normals.ConsistencyOn();
                normals.AutoOrientNormalsOn();
                normals.Update();
                return normals.GetOutput();
            }
            catch
            {
                return mesh;
            }
        }

        private void UpdateMeshSafetyUi(bool safe, string message)
        {
            if (txtSafetyStatus != null)
            {
                txtSafetyStatus.Text = message;
                // Green marks a safe mesh and orange an unsafe one; the message is also copied
                // into the main status line.
                txtSafetyStatus.Foreground = safe
                    ? new SolidColorBrush(Color.FromRgb(116, 205, 122))
                    : new SolidColorBrush(Color.FromRgb(245, 176, 80));
            }

            if (txtStatus != null)
                txtStatus.Text = message;
        }
    }
}
