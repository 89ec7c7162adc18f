/*
 * Sets up the window's view models, VTK picker and stamp preview timer, and ties the 2D slice
 * preview to the image-processing controls. It also handles the buttons that choose a slice
 * window, cancel running work and open files. The preview controller gets a decoder and a set of
 * lambdas that read the current control values each time they are called, each clamped to a
 * positive minimum. Every filter checkbox and spinner then asks the controller to reload the
 * current slice. The slice-window handler writes its computed range into the slice spinners, saves
 * settings and reloads the stack from the same path.
 */
using Kitware.VTK;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace _3D_Viewer_V2
{
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();

            // The orientation matrix starts as identity, so the volume is unrotated until
            // something writes to it.
            _volumeOrientationMatrix = vtkMatrix4x4.New();
            _volumeOrientationMatrix.Identity();

            _volumeMetadata = new VolumeMetadataViewModel();
            MeasurementsVM = new MeasurementsViewModel();
            // This replaces the instance made by the MeasurementsVM property initializer, and
            // links it to the metadata view model that becomes the DataContext.
            _volumeMetadata.Measurements = MeasurementsVM;
            DataContext = _volumeMetadata;
            lstStamps.ItemsSource = _volumeMetadata.Stamps;
            grpSampleInfo.DataContext = _volumeMetadata;
            lstMeasurements.ItemsSource = MeasurementsVM.Items;

            _picker = vtkCellPicker.New();
            // With pick-from-list on, the picker only hits props that are explicitly added to its
            // pick list.
            _picker.PickFromListOn();

            _stampPreviewTimer = new DispatcherTimer();
            // The interval is 1000/30 ≈ 33.3 ms, so the timer fires about 30 times a second.
            _stampPreviewTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / 30.0);
            _stampPreviewTimer.Tick += StampPreviewTimer_Tick;

            // The lambdas are evaluated on every call, so the preview always sees live values. For
            // example, a 2D scale of 50 gives 0.5, and anything below 1 gives 0.01. `.Value.Value`
            // throws if a spinner holds no value.
            _slicePreview = new SlicePreviewController(
                sldPreview,
                imgPreview,
                txtPreviewIndex,
                txtPreviewBusy,
                DecodeAndScaleToGray8,
                () => Math.Max(0.01, updn2DScale.Value.Value / 100.0),
                () => Math.Max(1, (int)updnSkipImages.Value.Value),
                () => Math.Max(1, (int)updnSliceMin.Value.Value),
                () => Math.Max(1, (int)updnSliceMax.Value.Value),
                () => chkMedian.IsChecked == true,
                () => Math.Max(1, (int)updnMedianKernel.Value.Value),
                () => chkGaussian.IsChecked == true,
                () => Math.Max(0.0001, updnGaussianSigma.Value.Value),
                () => chkSharpen.IsChecked == true,
                () => chkInvert.IsChecked == true,
                () => chkNormalize.IsChecked == true);

            // Log output goes only to the debugger's output window.
            Log = msg => Debug.WriteLine(msg);

            // Every filter toggle and parameter change re-renders the current preview slice with
            // the new settings.
            chkMedian.Checked += (_, __) => _slicePreview.ReloadCurrent();
            chkMedian.Unchecked += (_, __) => _slicePreview.ReloadCurrent();
            updnMedianKernel.ValueChanged += (_, __) => _slicePreview.ReloadCurrent();
            chkGaussian.Checked += (_, __) => _slicePreview.ReloadCurrent();
            chkGaussian.Unchecked += (_, __) => _slicePreview.ReloadCurrent();
            updnGaussianSigma.ValueChanged += (_, __) => _slicePreview.ReloadCurrent();
            chkSharpen.Checked += (_, __) => _slicePreview.ReloadCurrent();
            chkSharpen.Unchecked += (_, __) => _slicePreview.ReloadCurrent();
            chkInvert.Checked += (_, __) => _slicePreview.ReloadCurrent();
            chkInvert.Unchecked += (_, __) => _slicePreview.ReloadCurrent();
            chkNormalize.Checked += (_, __) => _slicePreview.ReloadCurrent();
            chkNormalize.Unchecked += (_, __) => _slicePreview.ReloadCurrent();
        }

        private void BtnLoadROI_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This needs an existing file from an earlier load, because its folder is the one
                // that gets scanned.
                if (string.IsNullOrWhiteSpace(currentLoadedPath) || !File.Exists(currentLoadedPath))
                {
                    MessageBox.Show("Load a dataset first so I know which folder to use.");
                    return;
                }

                var folder = Path.GetDirectoryName(currentLoadedPath);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;

                // Extensions are matched after lower-casing. Names are sorted ordinally without
                // regard to case, so "img10" sorts before "img2".
                var files = Directory.GetFiles(folder, "*.*")
                    .Where(f =>
                    {
                        var ext = Path.GetExtension(f).ToLowerInvariant();
                        return ext == ".tif" || ext == ".tiff" || ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".bmp";
                    })
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                int total = files.Length;
                if (total <= 0) return;

                // start is a 1-based slice number, taken from the preview slider and clamped to
                // 1..total.
                int start = 1;
                if (sldPreview != null)
                    start = Math.Max(1, Math.Min(total, (int)Math.Round(sldPreview.Value)));

                // The percent is clamped to 1..100, and the rounded slice count is clamped to
                // 1..total.
                double percent = Math.Max(1.0, Math.Min(100.0, sldRoiPercent.Value));
                int count = (int)Math.Round(total * (percent / 100.0));
                count = Math.Max(1, Math.Min(total, count));

                // The window is centred on start and shifted to stay inside 1..total. Example:
                // total 200, start 190, 20% gives count 40, half 20, min 170 and max 209. The
                // shift of 9 makes it 161..200. With start 5, min is -15 and max 24, which moves
                // to 1..40.
                int half = count / 2;
                int minSlice = start - half;
                int maxSlice = minSlice + count - 1;

                if (minSlice < 1)
                {
                    maxSlice += (1 - minSlice);
                    minSlice = 1;
                }
                if (maxSlice > total)
                {
                    int shift = maxSlice - total;
                    minSlice -= shift;
                    maxSlice = total;
                    if (minSlice < 1) minSlice = 1;
                }

                // Both spinners are bounded to 1..total before they receive the computed values.
                updnSliceMin.MinValue = 1;
                updnSliceMin.MaxValue = total;
                updnSliceMin.Value = minSlice;

                updnSliceMax.MinValue = 1;
                updnSliceMax.MaxValue = total;
                updnSliceMax.Value = maxSlice;

                // Settings are saved first, and then the stack is reloaded from the current path.
                SaveSettings();
                LoadAndRenderTiffStack(currentLoadedPath);
            }
            catch (Exception ex)
            {
                // Any failure while scanning or reloading is shown in an error box instead of
                // being thrown.
                MessageBox.Show(ex.Message, "Load ROI failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Dispatcher.Invoke runs Cancel on the UI thread. When called from this click handler,
            // it runs synchronously.
            Dispatcher.Invoke(() => Cancel());
        }

        /// <summary>
        /// This signals both the load and export tokens when they exist, sets the flag that export
        /// code can poll, and shows a status in the export window if one is open.
        /// </summary>
        private void Cancel()
        {
            _loadCts?.Cancel();
            _exportCts?.Cancel();
            _exportCancelRequested = true;
            if (_exportWindow != null) _exportWindow.UpdateStatus("Cancelling…");
        }

        /// <summary>
        /// The result is a linear opacity ramp: 0 at Minimum and 1 at Maximum. For example, with
        /// Minimum 20 and Maximum 220, a value of 120 maps to 0.5. Values outside the range take
        /// the nearest end value when the function's clamping is on.
        /// </summary>
        public Kitware.VTK.vtkPiecewiseFunction GetOpacityFromMaxMin(double Minimum, double Maximum)
        {
            Kitware.VTK.vtkPiecewiseFunction p = new Kitware.VTK.vtkPiecewiseFunction();

            p.AddPoint(Minimum, 0);
            p.AddPoint(Maximum, 1);

            return p;
        }

        private void BtnOpen_Click(object sender, RoutedEventArgs e)
        {
            LoadFiles();
        }
    }
}
