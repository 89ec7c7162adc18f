using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Microsoft.Win32;
using Syncfusion.Windows.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using WpfImage = System.Windows.Controls.Image;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace _3D_Viewer_V2
{
    public partial class SegmentationWizardWindow : ChromelessWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// The open stack, or null before the first successful load; most handlers return early
        /// while it is null.
        /// </summary>
        private IImageStackSource _source;
        /// <summary>
        /// One byte per voxel, where 0 means unlabelled. Each load replaces it with a new all-zero
        /// volume sized to the stack.
        /// </summary>
        private LabelVolume _labels;

        /// <summary>
        /// The 0/255 mask of the current slice from the last RecomputeMaskForCurrentSlice. It is
        /// replaced together with _ccLabels, _ccStats and _ccCount so that the four always describe
        /// the same mask.
        /// </summary>
        private Mat _mask;
        /// <summary>
        /// Int32 component id per pixel, where 0 is background. The ids in _selectedComponents
        /// index into this Mat.
        /// </summary>
        private Mat _ccLabels;
        /// <summary>
        /// One Int32 row per component id in the layout [x, y, w, h, area]. Several methods read
        /// these rows through raw pointers.
        /// </summary>
        private Mat _ccStats;
        /// <summary>
        /// The component count as returned by OpenCV, which includes the background id 0. Real
        /// components are therefore 1..count-1, and a value of 1 means nothing was found.
        /// </summary>
        private int _ccCount;

        /// <summary>
        /// Counts FitToViewer retries while the viewer has no size yet. It is reset to 0 after a
        /// successful fit and on each load.
        /// </summary>
        private int _fitRetry;
        private bool _isPanning;
        /// <summary>
        /// The mouse position and pan values captured when the middle button goes down. Each move
        /// sets the pan from these values plus the total drag, so rounding does not accumulate.
        /// </summary>
        private Point _panStartMouse;
        private double _panStartX;
        private double _panStartY;
        private bool _didInitialFit;

        private string _lastOpenDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        /// <summary>
        /// The largest distance, in pixels, that RunSeededStructureGrow accepts between
        /// bounding-box centers on neighbouring slices. It is exposed through SeedGrowMaxJump,
        /// which keeps it in 1..2000.
        /// </summary>
        private int _seedGrowMaxJump = 120;
        /// <summary>
        /// Voxel size per axis. BtnComputeVolume_Click multiplies the three values, and each setter
        /// keeps its value at or above 1e-9.
        /// </summary>
        private double _spacingX = 0.01;
        private double _spacingY = 0.01;
        private double _spacingZ = 0.01;

        /// <summary>
        /// Holds the id-to-color map. SetLabelColors is called again before every render and
        /// export, so color or label edits take effect there.
        /// </summary>
        private readonly LabelOverlayRenderer _overlayRenderer = new LabelOverlayRenderer();

        public ObservableCollection<LabelDefinition> Labels { get; } = new();
        /// <summary>
        /// When true, FollowSelectedComponentsInZ fills holes in the label's whole mask on each
        /// slice it reaches, after the chosen components have been written.
        /// </summary>
        public bool PropagateFillHoles { get => _propagateFillHoles; set { _propagateFillHoles = value; On(nameof(PropagateFillHoles)); } }
        private bool _propagateFillHoles = true;

        /// <summary>
        /// Each keyframe owns its Mask Mat. Every path that removes or replaces a keyframe disposes
        /// that Mat first.
        /// </summary>
        public ObservableCollection<Keyframe> Keyframes { get; } = new();

        // UI binding
        private LabelDefinition _selectedLabel;
        /// <summary>
        /// Changing the label re-renders the overlay, because the active label is drawn with a
        /// stronger alpha. Null is allowed, and commit handlers return early while it is null.
        /// </summary>
        public LabelDefinition SelectedLabel
        {
            get => _selectedLabel;
            set { _selectedLabel = value; On(nameof(SelectedLabel)); RefreshOverlay(); }
        }

        private int _currentSlice = 0;
        /// <summary>
        /// Setting this only updates the binding and does not load anything. LoadSlice clamps the
        /// value and sets it, and the slider and text box call LoadSlice(CurrentSlice) when the
        /// mouse is released or focus leaves.
        /// </summary>
        public int CurrentSlice
        {
            get => _currentSlice;
            set { _currentSlice = value; On(nameof(CurrentSlice)); }
        }

        private int _maxSlice = 0;
        /// <summary>
        /// Set to Count - 1 on load, or 0 for an empty range. It is the upper bound for the slice
        /// slider.
        /// </summary>
        public int MaxSlice
        {
            get => _maxSlice;
            set { _maxSlice = value; On(nameof(MaxSlice)); }
        }
        public ObservableCollection<ComponentItem> Components { get; } = new();
        /// <summary>
        /// One row of the component list, built by BuildComponentList from _ccStats and _ccLabels.
        /// Id is the connected-component id in the current _ccLabels.
        /// </summary>
        public sealed class ComponentItem
        {
            public int Id { get; set; }              // CC label id (1..N)
            public int Area { get; set; }            // pixels
            public Int32Rect Bounds { get; set; }    // x,y,w,h in image coords
            public WriteableBitmap Thumbnail { get; set; } // small preview
            public string Title { get; set; }
            public string Details { get; set; }
        }

        /// <summary>
        /// Component ids of the current slice that are chosen for commit or follow. It is cleared
        /// on slice load, and also whenever KeepLargestN relabels the mask, because the ids then
        /// change meaning. The list box selection mirrors it through SyncListSelectionFromHashSet
        /// and LbComponents_SelectionChanged.
        /// </summary>
        private readonly HashSet<int> _selectedComponents = new();

        private double _panX = 0;
        /// <summary>
        /// The offset in viewerHost pixels of the image's top-left corner. ClampPanToViewport keeps
        /// it inside the range that leaves no empty gap, or centers the image when it fits.
        /// </summary>
        public double PanX { get => _panX; set { _panX = value; On(nameof(PanX)); } }

        private double _panY = 0;
        public double PanY { get => _panY; set { _panY = value; On(nameof(PanY)); } }

        private string _datasetInfo = "No dataset loaded.";
        public string DatasetInfo { get => _datasetInfo; set { _datasetInfo = value; On(nameof(DatasetInfo)); } }

        private string _sliceInfo = "";
        public string SliceInfo { get => _sliceInfo; set { _sliceInfo = value; On(nameof(SliceInfo)); } }


        private int _brushSize = 12;
        /// <summary>
        /// A circle radius in pixels, not a diameter; ApplyBrushStroke uses it directly as r. It is
        /// clamped to 1..200.
        /// </summary>
        public int BrushSize { get => _brushSize; set { _brushSize = Math.Max(1, Math.Min(200, value)); On(nameof(BrushSize)); } }
        /// <summary>
        /// Inverts the thresholded mask before morphology and hole filling, so those steps act on
        /// the inverted foreground.
        /// </summary>
        public bool InvertMask
        {
            get => _invertMask;
            set
            {
                _invertMask = value;
                On(nameof(InvertMask));
                ScheduleMaskRecompute();
            }
        }
        private int _thresholdLow = 10;
        /// <summary>
        /// Used only by the manual range mode. It is clamped to 0..255, and a low value above the
        /// high value is swapped at the point of use rather than rejected.
        /// </summary>
        public int ThresholdLow { get => _thresholdLow; set { _thresholdLow = Clamp255(value); On(nameof(ThresholdLow)); UpdateThresholdInfo(); ScheduleMaskRecompute(); } }

        private int _thresholdHigh = 200;
        public int ThresholdHigh { get => _thresholdHigh; set { _thresholdHigh = Clamp255(value); On(nameof(ThresholdHigh)); UpdateThresholdInfo(); ScheduleMaskRecompute(); } }

        private bool _showThresholdPreview = true;
        /// <summary>
        /// Turning the preview off clears the preview bitmap right away. Turning it on makes the
        /// scheduled recompute render it again.
        /// </summary>
        public bool ShowThresholdPreview
        {
            get => _showThresholdPreview;
            set
            {
                _showThresholdPreview = value;
                On(nameof(ShowThresholdPreview));
                UpdateThresholdPreviewVisibility();
                ScheduleMaskRecompute();
            }
        }

        private bool _fillHoles = true;
        private bool _doOpen = false;
        private bool _doClose = true;
        private int _kernelSize = 5;
        private int _keepLargestN = 8;
        private bool _invertMask = false;

        public bool FillHoles { get => _fillHoles; set { _fillHoles = value; On(nameof(FillHoles)); ScheduleMaskRecompute(); } }
        public bool DoOpen { get => _doOpen; set { _doOpen = value; On(nameof(DoOpen)); ScheduleMaskRecompute(); } }
        public bool DoClose { get => _doClose; set { _doClose = value; On(nameof(DoClose)); ScheduleMaskRecompute(); } }

        /// <summary>
        /// Clamped to 1..51. MakeOdd raises an even value to the next odd size for the structuring
        /// element, and adaptive modes use 2*KernelSize+1 as the block size.
        /// </summary>
        public int KernelSize { get => _kernelSize; set { _kernelSize = Math.Max(1, Math.Min(51, value)); On(nameof(KernelSize)); ScheduleMaskRecompute(); } }
        /// <summary>
        /// Clamped to 0..20. A value of 0 turns the largest-N filter off in
        /// RecomputeMaskForCurrentSlice.
        /// </summary>
        public int KeepLargestN { get => _keepLargestN; set { _keepLargestN = Math.Max(0, Math.Min(20, value)); On(nameof(KeepLargestN)); ScheduleMaskRecompute(); } }

        private bool _useOverlapGating = true;
        private int _minOverlapPercent = 10;

        /// <summary>
        /// Both settings are read by ChooseBestComponentsByOverlap on each slice the follow task
        /// reaches. Changing them during a running follow affects the slices processed after the
        /// change.
        /// </summary>
        public bool UseOverlapGating { get => _useOverlapGating; set { _useOverlapGating = value; On(nameof(UseOverlapGating)); } }
        public int MinOverlapPercent { get => _minOverlapPercent; set { _minOverlapPercent = Math.Max(0, Math.Min(100, value)); On(nameof(MinOverlapPercent)); } }
        private string _thresholdMode = "Otsu"; // "Otsu" | "Manual (Low/High)" | "Adaptive (Mean)" | "Adaptive (Gaussian)"

        /// <summary>
        /// Modes are matched with Contains, so a value that names neither Otsu nor one of the
        /// adaptive modes runs the manual low/high range, and null is stored as the manual mode.
        /// </summary>
        public string ThresholdMode { get => _thresholdMode; set { _thresholdMode = value ?? "Manual (Low/High)"; On(nameof(ThresholdMode)); ScheduleMaskRecompute(); } }

        // Gate growth
        private int _seedGrowMaxComponents = 1;     // only allow 1..N components in the grown region
        private int _seedGrowMaxCentroidJump = 120; // reject if centroid jumps too far (pixels)
        private int _seedGrowRoundRadius = 2;       // morphological rounding radius
        private int _seedGrowMinArea = 0;           // remove tiny leftover components
        private bool _seedGrowFillHoles = true;     // fill holes after rounding
        private bool _seedGrowPreferNearest = true; // choose nearest component instead of most-overlap

        /// <summary>
        /// Each setter clamps its value before notifying: components 1..4, centroid jump 0..5000,
        /// rounding radius 0..25 and minimum area 0..100000.
        /// </summary>
        public int SeedGrowMaxComponents { get => _seedGrowMaxComponents; set { _seedGrowMaxComponents = Math.Max(1, Math.Min(4, value)); On(nameof(SeedGrowMaxComponents)); } }
        public int SeedGrowMaxCentroidJump { get => _seedGrowMaxCentroidJump; set { _seedGrowMaxCentroidJump = Math.Max(0, Math.Min(5000, value)); On(nameof(SeedGrowMaxCentroidJump)); } }
        public int SeedGrowRoundRadius { get => _seedGrowRoundRadius; set { _seedGrowRoundRadius = Math.Max(0, Math.Min(25, value)); On(nameof(SeedGrowRoundRadius)); } }
        public int SeedGrowMinArea { get => _seedGrowMinArea; set { _seedGrowMinArea = Math.Max(0, Math.Min(100000, value)); On(nameof(SeedGrowMinArea)); } }
        public bool SeedGrowFillHoles { get => _seedGrowFillHoles; set { _seedGrowFillHoles = value; On(nameof(SeedGrowFillHoles)); } }
        public bool SeedGrowPreferNearest { get => _seedGrowPreferNearest; set { _seedGrowPreferNearest = value; On(nameof(SeedGrowPreferNearest)); } }
        

        // Stats/diagnostics
        private string _thresholdInfo = "";
        public string ThresholdInfo { get => _thresholdInfo; set { _thresholdInfo = value; On(nameof(ThresholdInfo)); } }

        private string _componentInfo = "";
        public string ComponentInfo { get => _componentInfo; set { _componentInfo = value; On(nameof(ComponentInfo)); } }

        private double _zoom = 1.0;
        /// <summary>
        /// This range is applied last. FitToViewer and the wheel handler first clamp with their own
        /// limits, and any result above 20 or below 0.05 is cut back here.
        /// </summary>
        public double Zoom { get => _zoom; set { _zoom = Math.Max(0.05, Math.Min(20.0, value)); On(nameof(Zoom)); } }

        private int _progress = 0;
        /// <summary>
        /// Clamped to 0..100, so callers can pass raw percentages without checking them.
        /// </summary>
        public int Progress { get => _progress; set { _progress = Math.Max(0, Math.Min(100, value)); On(nameof(Progress)); } }

        private string _progressText = "";
        public string ProgressText { get => _progressText; set { _progressText = value ?? ""; On(nameof(ProgressText)); } }

        /// <summary>
        /// A Gray8 copy of the current slice. Its pixel size sets the canvas size and drives
        /// fitting and pan clamping.
        /// </summary>
        private WriteableBitmap _baseBitmap;
        public WriteableBitmap BaseBitmap { get => _baseBitmap; set { _baseBitmap = value; On(nameof(BaseBitmap)); } }

        /// <summary>
        /// The BGRA rendering of the current slice's labels, rebuilt in full on each
        /// RefreshOverlay.
        /// </summary>
        private WriteableBitmap _overlayBitmap;
        public WriteableBitmap OverlayBitmap { get => _overlayBitmap; set { _overlayBitmap = value; On(nameof(OverlayBitmap)); } }

        /// <summary>
        /// The BGRA preview of the working mask: cyan for mask pixels and yellow for pixels of
        /// selected components. It is null while the preview is off.
        /// </summary>
        private WriteableBitmap _thresholdPreviewBitmap;
        public WriteableBitmap ThresholdPreviewBitmap { get => _thresholdPreviewBitmap; set { _thresholdPreviewBitmap = value; On(nameof(ThresholdPreviewBitmap)); } }

        /// <summary>
        /// An LRU cache of 32 decoded slices. It is disposed and recreated on each load so that
        /// images from a previous stack are released. The follow task reads it only through
        /// Dispatcher.Invoke.
        /// </summary>
        private SliceCache _cache = new SliceCache(32);

        private Keyframe _selectedKeyframe;
        public Keyframe SelectedKeyframe { get => _selectedKeyframe; set { _selectedKeyframe = value; On(nameof(SelectedKeyframe)); } }


        // Mouse painting state
        private bool _isPainting = false;
        /// <summary>
        /// Kept in viewerHost coordinates. Both ends of each stroke segment are then mapped by the
        /// same TryMapViewToPixel call, using the transform in force at that moment.
        /// </summary>
        private Point _lastPaintPoint;

        // Cancellation for background job
        private CancellationTokenSource _cts;

        private enum ToolMode { Brush, Eraser, ComponentSelect }
        private ToolMode _mode = ToolMode.Brush;


        private DispatcherTimer _recomputeTimer;
        /// <summary>
        /// Set by ScheduleMaskRecompute and consumed by the timer tick, so a tick with nothing
        /// pending does no work.
        /// </summary>
        private bool _maskDirty;

        public SegmentationWizardWindow()
        {
            InitializeComponent();
            DataContext = this;

            // Three default labels with ids 1..3. Ids are bytes and become the voxel values
            // written into the volume.
            Labels.Add(new LabelDefinition(1, "Label 1", Colors.Lime));
            Labels.Add(new LabelDefinition(2, "Label 2", Colors.Orange));
            Labels.Add(new LabelDefinition(3, "Label 3", Colors.Cyan));
            SelectedLabel = Labels[0];
            // Renderer colors are set here because RefreshOverlay needs them. The RefreshOverlay
            // triggered by the SelectedLabel setter on the line above returns early while no stack
            // is loaded.
            _overlayRenderer.SetLabelColors(Labels);

            UpdateThresholdInfo();
            UpdateThresholdPreviewVisibility();

            // timer setup
            _recomputeTimer = new DispatcherTimer();
            // A 120 ms debounce. Each ScheduleMaskRecompute call stops and restarts the timer, so
            // a burst of slider changes produces one recompute 120 ms after the last change.
            _recomputeTimer.Interval = TimeSpan.FromMilliseconds(120);
            _recomputeTimer.Tick += (s, e) =>
            {
                // Stopping the timer first makes it one-shot; otherwise it would tick every 120
                // ms.
                _recomputeTimer.Stop();
                if (_maskDirty)
                {
                    _maskDirty = false;
                    RecomputeMaskForCurrentSlice();
                }
            };

            // Enter must be caught on the window (Preview)
            this.PreviewKeyDown += SegmentationWizardWindow_PreviewKeyDown;
            // The three PreviewKeyDown handlers run in the order they were added. Each reacts to
            // its own keys and returns on the others.
            this.PreviewKeyDown += SegmentationWizardWindow_PreviewKeyDownNav;
            this.PreviewKeyDown += SegmentationWizardWindow_KeyShortcuts;
        }

        /// <summary>
        /// Left and Right step one slice. LoadSlice clamps the index, so pressing past either end
        /// reloads the end slice.
        /// </summary>
        private void SegmentationWizardWindow_PreviewKeyDownNav(object sender, KeyEventArgs e)
        {
            if (_source == null) return;

            // don’t hijack arrow keys while typing in the slice textbox
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;

            if (e.Key == Key.Left)
            {
                LoadSlice(CurrentSlice - 1);
                e.Handled = true;
            }
            else if (e.Key == Key.Right)
            {
                LoadSlice(CurrentSlice + 1);
                e.Handled = true;
            }
        }
        /// <summary>
        /// Single-key tool, brush size and label shortcuts. Each matched key sets Handled so that
        /// focused controls do not also react to it.
        /// </summary>
        private void SegmentationWizardWindow_KeyShortcuts(object sender, KeyEventArgs e)
        {
            // don’t interfere while typing inside TextBox (slice number, HU, size, etc.)
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox)
                return;

            // Tool shortcuts
            if (e.Key == Key.B)
            {
                _mode = ToolMode.Brush;
                e.Handled = true;
                return;
            }
            if (e.Key == Key.E)
            {
                _mode = ToolMode.Eraser;
                e.Handled = true;
                return;
            }
            if (e.Key == Key.C)
            {
                _mode = ToolMode.ComponentSelect;
                e.Handled = true;
                return;
            }

            // Brush size: [ and ]
            if (e.Key == Key.Oem4) // "["
            {
                // The BrushSize setter clamps as well; this clamp only keeps the value readable
                // here.
                BrushSize = Math.Max(1, BrushSize - 1);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Oem6) // "]"
            {
                BrushSize = Math.Min(200, BrushSize + 1);
                e.Handled = true;
                return;
            }

            // Labels: D1..D9 => Alt not required
            if (e.Key >= Key.D1 && e.Key <= Key.D9)
            {
                // The digit picks a position in Labels, not a label id. For example, after Label 2
                // is removed the list holds ids 1 and 3, so pressing 2 selects Label 3.
                int idx = (int)e.Key - (int)Key.D1; // D1 => 0
                if (idx >= 0 && idx < Labels.Count)
                {
                    SelectedLabel = Labels[idx];
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Enter commits the selected components if there are any, otherwise the whole mask. This
        /// handler is on the window, but Enter typed into a TextBox (slice number, spacing) is
        /// left to the TextBox.
        /// </summary>
        private void SegmentationWizardWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return) return;
            if (Keyboard.FocusedElement is System.Windows.Controls.TextBox) return;

            // The recompute below needs a loaded stack through _labels, and the commit needs a
            // target label id.
            if (_labels == null || SelectedLabel == null) return;

            // Ensure mask is current
            if (_mask == null || _ccLabels == null)
                RecomputeMaskForCurrentSlice();

            // Selected components take priority over the whole mask. For example, with two of five
            // components selected, only those two are written, and the other three stay as they
            // are in the volume.
            if (_selectedComponents.Count > 0 && _ccLabels != null)
                ApplySelectedComponentsToLabelVolume(_ccLabels, _selectedComponents, CurrentSlice, SelectedLabel.Id);
            else if (_mask != null)
                ApplyBinaryMaskToLabelVolume(_mask, CurrentSlice, SelectedLabel.Id);

            RefreshOverlay();
            e.Handled = true;
        }

        /// <summary>
        /// The user picks a single image; every image with a supported extension in its folder
        /// becomes the stack, ordered by file name, and the picked file becomes the start slice.
        /// </summary>
        private void BtnLoadFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Open image stack",
                Filter = "Image files|*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.bmp|PNG|*.png|JPEG|*.jpg;*.jpeg|TIFF|*.tif;*.tiff|Bitmap|*.bmp|All files|*.*",
                CheckFileExists = true,
                Multiselect = false,
                InitialDirectory = Directory.Exists(_lastOpenDirectory)
                                     ? _lastOpenDirectory
                                     : Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
            };

            if (dlg.ShowDialog(this) != true) return;

            try
            {
                // The folder is remembered even if loading fails below, so the next dialog opens
                // in the same place.
                _lastOpenDirectory = Path.GetDirectoryName(dlg.FileName) ?? _lastOpenDirectory;

                // The source is built before any state is touched. If the folder has no images or
                // the first one cannot be read, the catch shows the error and the previous stack
                // stays loaded.
                var source = new FileListStackSource(dlg.FileName);
                // A running follow or interpolation belongs to the previous stack and would go on
                // writing into the new volume, so it is cancelled before the stack is replaced.
                _cts?.Cancel();
                _source = source;

                // A new zero-filled volume means all labels of the previous stack are discarded.
                _labels = new LabelVolume(_source.Width, _source.Height, _source.Count);
                // The cache holds images keyed only by slice index, so it must be replaced with
                // the stack to avoid serving slices of the old stack.
                _cache.Dispose(); _cache = new SliceCache(32);

                // Zoom and pan are reset, and LoadSlice later schedules FitToViewer to set the
                // real fit.
                Zoom = 1.0;
                PanX = 0;
                PanY = 0;
                _fitRetry = 0;

                DatasetInfo = _source.Describe();
                // MaxSlice must be set before CurrentSlice so that the bound slider accepts the
                // start index.
                MaxSlice = Math.Max(0, _source.Count - 1);

                // IMPORTANT: start at the slice user selected
                CurrentSlice = Math.Max(0, Math.Min(_source.Count - 1, source.StartIndex));

                // Keyframe masks belong to the old volume and may have a different size, so they
                // are disposed and dropped.
                foreach (var k in Keyframes) k.Mask.Dispose();
                Keyframes.Clear();
                _selectedComponents.Clear();
                // Releases the old mask and component Mats and clears their info and preview,
                // since they describe a slice of the old stack.
                ClearMaskState();

                Progress = 0;
                ProgressText = "";
                // LoadSlice draws the slice, renders the empty overlay and schedules the first
                // mask recompute.
                LoadSlice(CurrentSlice);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Load failed");
            }
        }

        /// <summary>
        /// Ctrl+wheel zooms around the cursor. The wheel without Ctrl is left to other handlers.
        /// </summary>
        private void ViewerHost_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                return;

            if (BaseBitmap == null)
                return;

            var mouse = e.GetPosition(viewerHost);   // mouse in viewerHost coords

            // Worked example: mouse at x=300, PanX=100, zoom 2 gives image x = 100. Zooming in to
            // 2.2 gives PanX = 300 - 220 = 80, so image pixel 100 stays under the cursor.
            double oldZoom = Zoom;
            // Each notch scales by 10%, and zooming out divides by 1.1 so that in and out steps
            // cancel exactly.
            double factor = e.Delta > 0 ? 1.1 : 1.0 / 1.1;

            double newZoom = oldZoom * factor;

            // Clamp zoom
            double minZoom = GetMinZoom();
            double maxZoom = GetMaxZoom();
            // The lower limit follows the fit zoom (see GetMinZoom) rather than a constant, so
            // large images can still be shrunk to a quarter of the fitted size.
            newZoom = Math.Max(minZoom, Math.Min(maxZoom, newZoom));

            // Compute image coords under the mouse BEFORE zoom
            double imgX = (mouse.X - PanX) / oldZoom;
            double imgY = (mouse.Y - PanY) / oldZoom;

            // Apply zoom
            Zoom = newZoom;

            // Adjust pan so the same image pixel stays under the mouse
            PanX = mouse.X - imgX * Zoom;
            PanY = mouse.Y - imgY * Zoom;

            // Clamping can move the image away from the cursor anchor near the edges, or center it
            // when it becomes smaller than the viewer.
            ClampPanToViewport();
            e.Handled = true;
        }

        /// <summary>
        /// Both handlers discard the returned task; its progress and errors appear through Progress
        /// and ProgressText.
        /// </summary>
        private void BtnFollowForward_Click(object sender, RoutedEventArgs e) => FollowSelectedComponentsInZ(+1);
        private void BtnFollowBackward_Click(object sender, RoutedEventArgs e) => FollowSelectedComponentsInZ(-1);
        private async void BtnFollowBoth_Click(object sender, RoutedEventArgs e)
        {
            // The -1 pass starts once the +1 pass has ended, unless a job started meanwhile has
            // replaced _cts and so cancelled this one. WhenAny waits without rethrowing a
            // cancelled pass.
            Task forward = FollowSelectedComponentsInZ(+1);
            // The source of the forward pass, captured before the wait so that a replacement made
            // later by another job can be detected.
            var cts = _cts;
            await Task.WhenAny(forward);
            // The backward pass starts from the same slice the forward pass started from, because
            // CurrentSlice does not change during the follow.
            if (_cts == cts) FollowSelectedComponentsInZ(-1);
        }
        private void BtnSeedGrowForward_Click(object sender, RoutedEventArgs e) => RunSeededStructureGrow(+1);
        private void BtnSeedGrowBackward_Click(object sender, RoutedEventArgs e) => RunSeededStructureGrow(-1);
        /// <summary>
        /// Both walks run to completion on the UI thread one after the other, and both start from
        /// CurrentSlice and the selection of that slice.
        /// </summary>
        private void BtnSeedGrowBoth_Click(object sender, RoutedEventArgs e)
        {
            RunSeededStructureGrow(+1);
            RunSeededStructureGrow(-1);
        }
        /// <summary>
        /// Walks slice by slice from the current slice in one direction on the UI thread. On each
        /// slice it picks the one component whose bounding-box center lies nearest to the tracked
        /// component's center, within SeedGrowMaxJump, and writes it with the selected label. It
        /// stops at the stack end or at the first slice with no component in range. Masks come from
        /// ComputeMaskAndCCForSlice, which does not apply KeepLargestN.
        /// </summary>
        private void RunSeededStructureGrow(int direction)
        {
            // Needs a loaded stack, a volume and a target label.
            if (!(_source != null && _labels != null) || SelectedLabel == null) return;
            // The seed ids refer to _ccStats of the current slice, so a recompute must have run
            // and at least one component must be selected.
            if (_ccStats == null || _selectedComponents.Count == 0) return;

            int z0 = CurrentSlice;
            int z1 = z0 + direction;
            if (z1 < 0 || z1 >= _source.Count) return;

            // A copy, so that the walk can narrow the tracked ids without changing the user's
            // selection.
            var trackedIds = new HashSet<int>(_selectedComponents);

            // stats of the slice the tracked ids refer to
            Mat trackedStats = _ccStats.Clone();

            // Each pass owns the three Mats it computes and disposes them on both the break and
            // the continue path.
            while (z1 >= 0 && z1 < _source.Count)
            {
                ComputeMaskAndCCForSlice(z1, out var mask, out var ccLabels, out var stats, out int ccCount);

                // 1) choose nearest component by centroid jump
                int bestComp = -1;
                double bestDist = double.MaxValue;

                // Over all seeds, the single closest candidate wins. For example, if seed A has a
                // candidate at distance 30 and seed B one at 50, only the candidate at 30 is kept.
                foreach (int seedId in trackedIds)
                {
                    System.Drawing.Point seedC = GetComponentCenter(trackedStats, seedId);
                    for (int cid = 1; cid < ccCount; cid++)
                    {
                        System.Drawing.Point c = GetComponentCenter(stats, cid);
                        double dx = seedC.X - c.X, dy = seedC.Y - c.Y;
                        double d = Math.Sqrt(dx * dx + dy * dy);
                        // The strict comparison keeps the first candidate found when distances
                        // tie, and a candidate exactly at SeedGrowMaxJump is still accepted.
                        if (d < bestDist && d <= SeedGrowMaxJump)
                        {
                            bestDist = d;
                            bestComp = cid;
                        }
                    }
                }

                // No candidate lies within SeedGrowMaxJump of any seed, so the walk ends here and
                // earlier slices keep what was written.
                if (bestComp < 0)
                {
                    mask.Dispose(); ccLabels.Dispose(); stats.Dispose();
                    break; // structure disappeared / moved too far
                }

                var chosen = new HashSet<int> { bestComp };

                // 2) apply chosen grown region to label volume
                ApplySelectedComponentsToLabelVolume(ccLabels, chosen, z1, SelectedLabel.Id);

                // 3) carry forward tracked id as the region we used
                trackedIds.Clear();
                // From the second slice on, exactly one id is tracked: the component just written.
                trackedIds.Add(bestComp);

                // keep the tracking stats in step with the slice just processed
                trackedStats.Dispose();
                // A clone is needed because stats is disposed two lines below, while the next
                // slice compares against these centers.
                trackedStats = stats.Clone();

                mask.Dispose(); ccLabels.Dispose(); stats.Dispose();

                // Advances in the walk direction; the loop condition ends the walk at either end
                // of the stack.
                z1 += direction;
            }

            trackedStats.Dispose();
            // The overlay shows the current slice only, so labels written on other slices appear
            // when those slices are loaded.
            RefreshOverlay();
        }
        // ----- Helpers -----

        private unsafe System.Drawing.Point GetComponentCenter(Emgu.CV.Mat stats, int id)
        {
            byte* basePtr = (byte*)stats.DataPointer.ToPointer();
            int step = stats.Step;
            int* row = (int*)(basePtr + id * step);

            int x = row[0], y = row[1], w = row[2], h = row[3];
            return new System.Drawing.Point(x + w / 2, y + h / 2);
        }

        /// <summary>
        /// The setter refreshes ThresholdInfo because the jump value is shown in that text.
        /// </summary>
        public int SeedGrowMaxJump
        {
            get => _seedGrowMaxJump;
            set { _seedGrowMaxJump = Math.Max(1, Math.Min(2000, value)); On(nameof(SeedGrowMaxJump)); UpdateThresholdInfo(); }
        }


        /// <summary>
        /// The same bounding-box center as GetComponentCenter, but in doubles without integer
        /// division. For example, x=10, w=5 gives 12.5.
        /// </summary>
        private unsafe Point GetCentroid(Emgu.CV.Mat stats, int id)
        {
            byte* basePtr = (byte*)stats.DataPointer.ToPointer();
            int step = stats.Step;
            int* row = (int*)(basePtr + id * step);
            int x = row[0], y = row[1], w = row[2], h = row[3];
            return new Point(x + w / 2.0, y + h / 2.0);
        }

        /// <summary>
        /// The middle button starts a pan. It also ends any brush stroke, so that a pan in the
        /// middle of a stroke does not paint a line across the jump.
        /// </summary>
        private void ViewerHost_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle) return;

            _isPainting = false;

            _isPanning = true;
            _panStartMouse = e.GetPosition(viewerHost);

            _panStartX = PanX;
            _panStartY = PanY;

            // Capturing the mouse keeps move and up events coming while the cursor leaves the
            // viewer during the drag.
            viewerHost.CaptureMouse();
            viewerHost.Focus(); // ensure wheel events go here
            e.Handled = true;
        }

        /// <summary>
        /// Only pans while a middle-button drag is active; painting is handled by the Paint_*
        /// handlers.
        /// </summary>
        private void ViewerHost_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPanning)
                return;

            Point mouse = e.GetPosition(viewerHost);
            // The pan is the offset at the press plus the total drag, applied absolutely, so
            // repeated clamping cannot drift the image.
            Vector delta = mouse - _panStartMouse;

            PanX = _panStartX + delta.X;
            PanY = _panStartY + delta.Y;

            ClampPanToViewport();
            e.Handled = true;
        }

        /// <summary>
        /// Ends the pan only for the middle button that started it, so left-button events are left
        /// to painting.
        /// </summary>
        private void ViewerHost_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle && _isPanning)
            {
                _isPanning = false;
                viewerHost.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Releasing here ends a pan when capture is lost, since a later MouseUp would otherwise
        /// never arrive.
        /// </summary>
        private void ViewerHost_MouseLeave(object sender, MouseEventArgs e)
        {
            // If you ever pop a capture context menu etc.
            if (_isPanning)
            {
                _isPanning = false;
                viewerHost.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Biomedical-style tracking: starts from selected components and walks slices in +Z or -Z.
        /// It only applies a component if it has overlap with the previous tracked component
        /// (optional gating). This prevents accidentally jumping to the next structure.
        /// </summary>
        private Task FollowSelectedComponentsInZ(int direction)
        {
            // Returns a completed task when a precondition fails, so that BtnFollowBoth can still
            // await it.
            if (_source == null || _labels == null || SelectedLabel == null) return Task.CompletedTask;

            if (_selectedComponents.Count == 0)
            {
                MessageBox.Show("Select one or more components first (from the component list).");
                return Task.CompletedTask;
            }

            // Ensure seed slice has CC stats
            if (_mask == null || _ccLabels == null || _ccStats == null)
                RecomputeMaskForCurrentSlice();

            // The recompute can leave _ccLabels null only if no stack is loaded; in that case
            // nothing is followed.
            if (_ccLabels == null) return Task.CompletedTask;

            // The start slice and label id are captured on the UI thread before Task.Run, so slice
            // or label changes during the run do not affect it.
            int startZ = CurrentSlice;
            byte labelId = SelectedLabel.Id;

            // Build a seed mask (binary) from the currently selected components
            Mat seed = BuildSeedMaskFromSelected(_ccLabels, _selectedComponents);

            // Cancels any running follow or interpolation and installs a new source that the later
            // button handlers compare against.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Progress = 0;
            ProgressText = direction > 0 ? "Following components forward..." : "Following components backward...";

            // The seed Mat is owned by the task body, which disposes it on every exit path it
            // reaches, and each iteration replaces it with the newest seed.
            return Task.Run(() =>
            {
                try
                {
                    int z = startZ;

                    // iterate until boundary
                    int totalSlices = direction > 0 ? (_source.Count - 1 - startZ) : startZ;
                    // The progress denominator. For example, Count=50 and startZ=10 forward gives
                    // 39 slices. Starting at the last slice forward gives 0, which is raised to 1
                    // to avoid dividing by zero.
                    totalSlices = Math.Max(1, totalSlices);
                    int processed = 0;

                    while (true)
                    {
                        // The loop checks the token of its own start, which a later job cancels
                        // when it replaces _cts.
                        token.ThrowIfCancellationRequested();

                        // The loop ends cleanly when the next slice would fall outside the stack.
                        int z2 = z + direction;
                        if (z2 < 0 || z2 >= _source.Count)
                            break;

                        // The slice cache is not thread-safe and the UI thread uses it too, so the
                        // slice is loaded and thresholded on the UI thread.
                        Mat mask2 = null, cc2 = null, stats2 = null;
                        int count2 = 0;
                        Dispatcher.Invoke(() => ComputeMaskAndCCForSlice(z2, out mask2, out cc2, out stats2, out count2));

                        // The new slice's components are matched against the seed of the previous
                        // slice by pixel overlap, not by center distance as in
                        // RunSeededStructureGrow.
                        var chosen = ChooseBestComponentsByOverlap(mask2, cc2, stats2, count2, seed);

                        // With or without gating, a slice that yields no chosen component ends the
                        // follow, so an empty slice always stops the walk.
                        if (chosen.Count == 0)
                        {
                            mask2.Dispose(); cc2.Dispose(); stats2.Dispose();
                            if (UseOverlapGating)
                            {
                                // no continuation found => stop
                                break;
                            }
                            // gating off: stop by default (avoid random jumps)
                            break;
                        }

                        // Apply chosen components to labels
                        ApplySelectedComponentsToLabelVolume(cc2, chosen, z2, labelId);

                        // Next iteration uses the chosen components as the new seed
                        seed.Dispose();
                        // The chosen components become the seed for the next slice, so the follow
                        // tracks the shape as it moves gradually through the stack.
                        seed = BuildSeedMaskFromSelected(cc2, chosen);

                        // Holes are filled on what the label volume now holds for this label on
                        // z2, which includes any earlier paint of the same label, not only the
                        // components just applied. The read and write back run on the UI thread,
                        // so a paint or erase made in between is not overwritten.
                        if (PropagateFillHoles)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                var ex = ExtractBinaryMask(z2, labelId);
                                FillHolesInPlace(ex);
                                ApplyBinaryMaskToLabelVolume(ex, z2, labelId);
                                ex.Dispose();
                            });
                        }

                        // Disposal happens after the seed has been rebuilt from cc2, because
                        // BuildSeedMaskFromSelected reads cc2.
                        mask2.Dispose(); cc2.Dispose(); stats2.Dispose();
                        z = z2;

                        processed++;
                        // Min keeps the percentage at or below 100. For example, 39 slices with 20
                        // processed gives 51%.
                        int pct = (int)Math.Round(100.0 * Math.Min(totalSlices, processed) / totalSlices);
                        Dispatcher.Invoke(() =>
                        {
                            Progress = pct;
                            ProgressText = string.Format("Following... z={0} ({1}%)", z, pct);
                        });
                    }

                    // Disposed here only on the normal exit; the catch blocks dispose it on the
                    // other exits.
                    seed.Dispose();

                    Dispatcher.Invoke(() =>
                    {
                        Progress = 100;
                        ProgressText = "Follow complete.";
                        RefreshOverlay();
                    });
                }
                catch (OperationCanceledException)
                {
                    seed.Dispose();
                    Dispatcher.Invoke(() => ProgressText = "Follow cancelled.");
                }
                catch (Exception ex)
                {
                    seed.Dispose();
                    Dispatcher.Invoke(() => ProgressText = "Follow error: " + ex.Message);
                }
            }, _cts.Token);
        }

        /// <summary>
        /// Counts, for each component of the new slice, how many of its pixels lie inside the
        /// previous seed, and keeps the one with the most overlap. The overlap is then gated as a
        /// percentage of the smaller of the seed area and that component's area. Returns an empty
        /// set or exactly one id.
        /// </summary>
        private unsafe HashSet<int> ChooseBestComponentsByOverlap(Mat mask, Mat ccLabels, Mat stats, int ccCount, Mat prevSeed)
        {
            // gating threshold (100% == same)
            int needPct = Math.Max(0, Math.Min(100, MinOverlapPercent));

            // Keyed by component id; every id 1..ccCount-1 starts at 0 so that the increments
            // below never miss a key.
            var overlap = new Dictionary<int, int>();
            var area = new Dictionary<int, int>();

            // Areas come from column 4 of each stats row.
            for (int id = 1; id < ccCount; id++)
            {
                byte* basePtr = (byte*)stats.DataPointer.ToPointer();
                int step = stats.Step;
                int* row = (int*)(basePtr + id * step);
                area[id] = row[4];
                overlap[id] = 0;
            }

            byte* ccBase = (byte*)ccLabels.DataPointer.ToPointer();
            int ccStep = ccLabels.Step;

            byte* prevBase = (byte*)prevSeed.DataPointer.ToPointer();
            int prevStep = prevSeed.Step;

            int cols = ccLabels.Cols;
            int rows = ccLabels.Rows;

            for (int y = 0; y < rows; y++)
            {
                int* ccRow = (int*)(ccBase + y * ccStep);
                byte* prevRow = prevBase + y * prevStep;

                for (int x = 0; x < cols; x++)
                {
                    // Only pixels inside the previous seed are counted; background pixels (cid 0)
                    // are skipped next.
                    if (prevRow[x] == 0) continue;
                    int cid = ccRow[x];
                    if (cid <= 0) continue;
                    overlap[cid] += 1;
                }
            }

            // choose the component(s) with max overlap
            int best = -1;
            int bestOv = 0;
            // The strict comparison keeps the earlier entry when two components tie on overlap.
            foreach (var kv in overlap)
            {
                if (kv.Value > bestOv)
                {
                    bestOv = kv.Value;
                    best = kv.Key;
                }
            }

            var chosen = new HashSet<int>();
            // No pixel of the new slice's components falls inside the seed, so nothing continues
            // the structure.
            if (best <= 0 || bestOv <= 0) return chosen;

            // gating using prev area (so percentage is stable)
            int prevArea = CountNonZero(prevSeed);
            // Worked example: seed 400 px, best component 1000 px, overlap 60 px gives a
            // denominator of 400 and 15%, which passes the default 10%. Using the smaller area
            // means a small component lying fully inside a large seed scores 100%.
            int denom = Math.Max(1, Math.Min(prevArea, area[best]));
            int pct = (int)Math.Round(100.0 * bestOv / denom);

            // With gating off, any positive overlap is accepted regardless of percentage.
            if (UseOverlapGating && pct < needPct)
                return chosen; // reject => stop following

            chosen.Add(best);
            return chosen;
        }

        private int CountNonZero(Mat bin255)
        {
            return CvInvoke.CountNonZero(bin255);
        }

        /// <summary>
        /// Builds a 0/255 mask holding the pixels of the given component ids, from a CV_32S label
        /// Mat. Every pixel is written explicitly, so the earlier SetTo(0) is not relied on.
        /// </summary>
        private unsafe Mat BuildSeedMaskFromSelected(Mat ccLabels, IEnumerable<int> ids)
        {
            var set = new HashSet<int>(ids);
            // The seed has the label Mat's size and one byte per pixel, the format that
            // ChooseBestComponentsByOverlap and CountNonZero read.
            Mat seed = new Mat(ccLabels.Rows, ccLabels.Cols, DepthType.Cv8U, 1);
            seed.SetTo(new MCvScalar(0));

            byte* ccBase = (byte*)ccLabels.DataPointer.ToPointer();
            int ccStep = ccLabels.Step;

            byte* sBase = (byte*)seed.DataPointer.ToPointer();
            int sStep = seed.Step;

            int cols = ccLabels.Cols;
            int rows = ccLabels.Rows;

            for (int y = 0; y < rows; y++)
            {
                int* ccRow = (int*)(ccBase + y * ccStep);
                byte* sRow = sBase + y * sStep;

                for (int x = 0; x < cols; x++)
                {
                    int cid = ccRow[x];
                    if (cid > 0 && set.Contains(cid))
                        sRow[x] = 255;
                    else
                        sRow[x] = 0;
                }
            }

            return seed;
        }
        public double SpacingX
        {
            get => _spacingX;
            set { _spacingX = Math.Max(1e-9, value); On(nameof(SpacingX)); }
        }

        public double SpacingY
        {
            get => _spacingY;
            set { _spacingY = Math.Max(1e-9, value); On(nameof(SpacingY)); }
        }

        public double SpacingZ
        {
            get => _spacingZ;
            set { _spacingZ = Math.Max(1e-9, value); On(nameof(SpacingZ)); }
        }


        /// <summary>
        /// Counts voxels of the selected label over all slices and multiplies the count by the
        /// product of the three spacings.
        /// </summary>
        private void BtnComputeVolume_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || SelectedLabel == null) return;

            // Count labeled voxels in the entire stack
            long voxels = 0;
            byte target = SelectedLabel.Id;

            // Each slice is a packed run of Width*Height bytes starting at the offset that
            // GetSlice returns.
            int planePixels = _labels.Width * _labels.Height;

            for (int z = 0; z < _labels.Depth; z++)
            {
                _labels.GetSlice(z, out byte[] data, out int off, out int _);

                for (int i = 0; i < planePixels; i++)
                    if (data[off + i] == target)
                        voxels++;
            }

            double voxVol = SpacingX * SpacingY * SpacingZ; // mm^3 assuming dims are mm
            // Worked example: 1,000 voxels at 0.01 per axis gives 1,000 × 1e-6 = 0.001 mm³.
            double volMm3 = voxels * voxVol;

            MessageBox.Show(
                $"Label {target} voxels: {voxels:N0}\n" +
                $"Volume: {volMm3:N4} mm³",
                "Volume");
        }
        /// <summary>
        /// Runs the same threshold, invert, open, close and fill pipeline as
        /// RecomputeMaskForCurrentSlice for any slice, without touching the shared mask fields or
        /// the selection. The caller owns and must dispose the three Mats it returns. It does not
        /// apply KeepLargestN, so its component ids can differ from those on screen for the same
        /// slice. Both pipelines must be changed together to stay consistent.
        /// </summary>
        private void ComputeMaskAndCCForSlice(
    int z,
    out Mat mask,
    out Mat ccLabels,
    out Mat stats,
    out int ccCount)
        {
            // Load slice (grayscale)
            Image<Gray, byte> img = GetSlice8(z);

            // Clamp threshold values
            int low = Clamp255(ThresholdLow);
            // The low/high pair is normalized so that a reversed pair still forms a valid range
            // for InRange.
            int high = Clamp255(ThresholdHigh);

            if (high < low)
            {
                int tmp = low;
                low = high;
                high = tmp;
            }

            // Create mask Mat of correct size
            mask = new Mat(img.Height, img.Width, DepthType.Cv8U, 1);

            string mode = ThresholdMode ?? "Manual (Low/High)";

            // Otsu picks the threshold from the slice histogram, and the combined Binary type
            // gives a 0/255 mask.
            if (mode.Contains("Otsu"))
            {
                // Otsu ignores low/high
                CvInvoke.Threshold(
                    img,
                    mask,
                    0,
                    255,
                    ThresholdType.Otsu
                );
            }
            else if (mode.Contains("Adaptive (Mean)"))
            {
                // Adaptive ignores low/high
                int block = MakeOdd(
                    Math.Max(3, KernelSize * 2 + 1)
                );

                // Worked example: KernelSize 5 gives block 11. A pixel becomes 255 when it exceeds
                // the mean of its 11×11 neighbourhood minus 2.
                CvInvoke.AdaptiveThreshold(
                    img,
                    mask,
                    255,
                    AdaptiveThresholdType.MeanC,
                    ThresholdType.Binary,
                    block,
                    2
                );
            }
            else if (mode.Contains("Adaptive (Gaussian)"))
            {
                // Adaptive ignores low/high
                int block = MakeOdd(
                    Math.Max(3, KernelSize * 2 + 1)
                );

                CvInvoke.AdaptiveThreshold(
                    img,
                    mask,
                    255,
                    AdaptiveThresholdType.GaussianC,
                    ThresholdType.Binary,
                    block,
                    2
                );
            }
            else // "Manual (Low/High)"
            {
                // InRange is inclusive at both ends, so pixels from low to high become 255 and all
                // others 0.
                using (var ranged =
                       img.InRange(
                           new Gray(low),
                           new Gray(high)
                       ))
                {
                    ranged.Mat.CopyTo(mask);
                }
            }

            // ---------------------------------------
            // Invert
            // ---------------------------------------

            if (InvertMask)
            {
                // Inverting in place turns the mask's background into foreground before morphology
                // and hole filling run.
                CvInvoke.BitwiseNot(
                    mask,
                    mask
                );
            }

            // ---------------------------------------
            // Kernel must be odd
            // ---------------------------------------

            int k = MakeOdd(Math.Max(1, KernelSize));

            // An elliptical element with a centered anchor and reflected borders, so that edge
            // pixels are not eroded against an artificial dark border. Open removes specks smaller
            // than the element, and close then bridges gaps.
            using (Mat structElem =
                   CvInvoke.GetStructuringElement(
                       MorphShapes.Ellipse,
                       new System.Drawing.Size(k, k),
                       new System.Drawing.Point(-1, -1)
                   ))
            {
                // Morph open
                if (DoOpen)
                {
                    CvInvoke.MorphologyEx(
                        mask,
                        mask,
                        MorphOp.Open,
                        structElem,
                        new System.Drawing.Point(-1, -1),
                        1,
                        BorderType.Reflect,
                        new MCvScalar()
                    );
                }

                // Morph close
                if (DoClose)
                {
                    CvInvoke.MorphologyEx(
                        mask,
                        mask,
                        MorphOp.Close,
                        structElem,
                        new System.Drawing.Point(-1, -1),
                        1,
                        BorderType.Reflect,
                        new MCvScalar()
                    );
                }
            }

            // ---------------------------------------
            // Fill holes
            // ---------------------------------------

            if (FillHoles)
                FillHolesInPlace(mask);

            // ---------------------------------------
            // Connected components
            // ---------------------------------------

            ccLabels = new Mat();
            stats = new Mat();

            // The centroids output is required by the call but not used here, so it is disposed at
            // once.
            using (var centroids = new Mat())
            {
                // The count includes background id 0, and component ids in ccLabels run from 0 to
                // count-1 with 8-connectivity.
                ccCount =
                    CvInvoke.ConnectedComponentsWithStats(
                        mask,
                        ccLabels,
                        stats,
                        centroids,
                        Emgu.CV.CvEnum.LineType.EightConnected,
                        DepthType.Cv32S,
                        Emgu.CV.CvEnum.ConnectedComponentsAlgorithmsTypes.Default
                    );
            }
        }

        /// <summary>
        /// Sets the zoom so that the whole slice fits the viewer and re-clamps the pan, which
        /// centers the image on the axis where it is smaller than the viewer.
        /// </summary>
        private void FitToViewer(bool resetPan = true)
        {
            if (BaseBitmap == null) return;

            // Use full available area (do NOT rely on contentCanvas size)
            double vw = viewerHost.ActualWidth;
            double vh = viewerHost.ActualHeight;

            // If layout hasn't applied yet, retry shortly
            if (vw < 10 || vh < 10)
            {
                // Retries at most 10 times at Loaded priority. If the viewer still has no size
                // after that, the current zoom is kept.
                if (_fitRetry++ < 10)
                {
                    Dispatcher.BeginInvoke(new Action(() => FitToViewer(resetPan)),
                                           System.Windows.Threading.DispatcherPriority.Loaded);
                }
                return;
            }

            _fitRetry = 0;

            // Worked example: viewer 800×600 and image 512×512 give min(1.5625, 1.1719), so zoom
            // 1.17 fits the height.
            double fit = Math.Min(vw / BaseBitmap.PixelWidth, vh / BaseBitmap.PixelHeight);

            // keep zoom within bounds used by the clamp logic
            Zoom = Math.Max(0.01, Math.Min(GetMaxZoom(), fit));

            // Reset the pan; the clamp below centers the image when it fits
            if (resetPan)
            {
                PanX = 0;
                PanY = 0;
            }

            // Even with resetPan false, the pan is clamped against the new zoom.
            ClampPanToViewport();
        }

        /// <summary>
        /// The smallest wheel zoom is a quarter of the fit zoom, but not below 0.02. For example, a
        /// fit of 0.05 gives 0.02 rather than 0.0125.
        /// </summary>
        private double GetMinZoom()
        {
            double fit = GetFitZoom();
            return Math.Max(0.02, fit * 0.25);
        }

        private double GetMaxZoom() => 40.0;

        /// <summary>
        /// Returns 1.0 when there is no image or the viewer has no layout yet, so the limits stay
        /// usable before the first layout.
        /// </summary>
        private double GetFitZoom()
        {
            if (BaseBitmap == null) return 1.0;

            double vw = viewerHost.ActualWidth;
            double vh = viewerHost.ActualHeight;
            if (vw < 10 || vh < 10) return 1.0;

            double fx = vw / BaseBitmap.PixelWidth;
            double fy = vh / BaseBitmap.PixelHeight;
            return Math.Min(fx, fy);
        }


        /// <summary>
        /// Keeps the image edges from leaving gaps. For example, an 800-wide viewer with content
        /// 1000 wide keeps PanX in [-200, 0], while content 600 wide is centered at PanX = 100.
        /// </summary>
        private void ClampPanToViewport()
        {
            if (BaseBitmap == null) return;

            double vw = viewerHost.ActualWidth;
            double vh = viewerHost.ActualHeight;
            if (vw < 10 || vh < 10) return;

            double contentW = BaseBitmap.PixelWidth * Zoom;
            double contentH = BaseBitmap.PixelHeight * Zoom;

            // If smaller than viewport -> center it
            if (contentW <= vw) PanX = (vw - contentW) * 0.5;
            else PanX = Math.Max(vw - contentW, Math.Min(0, PanX));

            if (contentH <= vh) PanY = (vh - contentH) * 0.5;
            else PanY = Math.Max(vh - contentH, Math.Min(0, PanY));
        }

        private void BtnPrev_Click(object sender, RoutedEventArgs e) => LoadSlice(CurrentSlice - 1);
        private void BtnNext_Click(object sender, RoutedEventArgs e) => LoadSlice(CurrentSlice + 1);
        /// <summary>
        /// Loading on mouse up rather than on every value change avoids decoding each slice the
        /// slider passes over.
        /// </summary>
        private void SliceSlider_MouseUp(object sender, MouseButtonEventArgs e) => LoadSlice(CurrentSlice);
        private void SliceText_LostFocus(object sender, RoutedEventArgs e) => LoadSlice(CurrentSlice);

        /// <summary>
        /// Clamps the index, shows the slice, resets the view fit and schedules a mask recompute.
        /// The stack and volume must be loaded first.
        /// </summary>
        private void LoadSlice(int z)
        {
            if (_source == null || _labels == null) return;
            z = Math.Max(0, Math.Min(_source.Count - 1, z));
            CurrentSlice = z;

            var img = GetSlice8(z); // Image<Gray,byte>
            // A copy is made from the cached image, so later eviction from the cache does not
            // affect the displayed bitmap.
            BaseBitmap = WpfBitmap.ToWriteableBitmap(img);

            // Both surfaces are sized in image pixels, so pointer positions map one to one onto
            // image pixels through the canvas transform.
            contentCanvas.Width = BaseBitmap.PixelWidth;
            contentCanvas.Height = BaseBitmap.PixelHeight;

            paintSurface.Width = BaseBitmap.PixelWidth;
            paintSurface.Height = BaseBitmap.PixelHeight;

            SliceInfo = $"Slice {z + 1}/{_source.Count}  ({_source.Width}x{_source.Height})";

            RefreshOverlay();
            // Component ids belong to the previous slice's labelling, so the selection is dropped
            // before the next recompute.
            _selectedComponents.Clear();

            ScheduleMaskRecompute();
            // Fitting runs at Loaded priority, after the new canvas size has gone through layout.
            Dispatcher.BeginInvoke(new Action(() => FitToViewer(resetPan: true)),
                       System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void BtnToolBrush_Click(object sender, RoutedEventArgs e) => _mode = ToolMode.Brush;
        private void BtnToolEraser_Click(object sender, RoutedEventArgs e) => _mode = ToolMode.Eraser;
        private void BtnToolComponentSelect_Click(object sender, RoutedEventArgs e) => _mode = ToolMode.ComponentSelect;

        /// <summary>
        /// Left button only. Ctrl+click or the component tool toggles a component; otherwise a
        /// brush or eraser stroke starts at the clicked pixel.
        /// </summary>
        private void Paint_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_source == null || _labels == null || SelectedLabel == null) return;

            // Only left button paints (middle is used for panning)
            if (e.ChangedButton != MouseButton.Left) return;

            // Work in viewerHost space, not paintSurface
            Point pView = e.GetPosition(viewerHost);

            // Map to content pixels
            if (!TryMapViewToPixel(pView, out int x, out int y)) return;

            // Ctrl toggles components in any tool mode, so selecting does not require switching
            // away from the brush.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                ToggleComponentAt(x, y);
            }
            else if (_mode == ToolMode.ComponentSelect)
            {
                ToggleComponentAt(x, y);
            }
            else
            {
                // The first stamp is applied on press, so a click without movement still paints
                // one circle.
                _isPainting = true;
                _lastPaintPoint = pView; // keep in viewerHost space for Line() start
                ApplyBrushStroke(x, y);
                RefreshOverlay();
                e.Handled = true;
            }
        }

        private void Paint_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPainting) return;
            if (!(_source != null && _labels != null) || SelectedLabel == null) return;

            // The button can be released outside the window without a MouseUp here, so a move with
            // the button up ends the stroke.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _isPainting = false;
                return;
            }

            // viewerHost space
            Point pView = e.GetPosition(viewerHost);

            // Map both ends with the same mapper to keep them consistent
            ApplyLineView(_lastPaintPoint, pView);

            _lastPaintPoint = pView;
            RefreshOverlay();
            e.Handled = true;
        }


        /// <summary>
        /// Maps a viewer point to an image pixel through the inverse of the canvas-to-viewer
        /// transform, which already includes zoom and pan. Returns false when there is no image,
        /// the canvas is hidden or the point falls outside the image.
        /// </summary>
        private bool TryMapViewToPixel(Point pView, out int x, out int y)
        {
            x = y = 0;
            if (_source == null || BaseBitmap == null) return false;
            if (!contentCanvas.IsVisible) return false;

            // The transform is read at call time, so it follows any zoom or pan applied since the
            // previous event.
            var t = contentCanvas.TransformToVisual(viewerHost); // model -> view
            var inv = t.Inverse;                                 // view -> model
            if (inv == null) return false;

            Point mp = inv.Transform(pView);

            // Floor rather than truncation, so that -0.5 maps to -1 and is rejected instead of
            // becoming pixel 0.
            x = (int)Math.Floor(mp.X);
            y = (int)Math.Floor(mp.Y);

            if (x < 0 || y < 0 || x >= _source.Width || y >= _source.Height) return false;
            return true;
        }

        private void Paint_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                _isPainting = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stamps the brush at evenly spaced integer points between two viewer positions, so fast
        /// mouse moves leave an unbroken line. If either end falls outside the image, the whole
        /// segment is skipped.
        /// </summary>
        private void ApplyLineView(Point aView, Point bView)
        {
            if (!TryMapViewToPixel(aView, out int ax, out int ay)) return;
            if (!TryMapViewToPixel(bView, out int bx, out int by)) return;

            int dx = bx - ax;
            int dy = by - ay;
            // One step per pixel along the longer axis, so consecutive stamps are at most one
            // pixel apart.
            int steps = Math.Max(Math.Abs(dx), Math.Abs(dy));

            if (steps == 0)
            {
                ApplyBrushStroke(ax, ay);
                return;
            }

            // Worked example: from (0,0) to (4,2) there are 4 steps, giving stamps at (0,0),
            // (1,0), (2,1), (3,1), (4,2).
            for (int i = 0; i <= steps; i++)
            {
                int x = ax + dx * i / steps;
                int y = ay + dy * i / steps;
                ApplyBrushStroke(x, y);
            }
        }

        /// <summary>
        /// Stamps a filled circle of radius BrushSize into the current slice of the volume. The
        /// eraser writes 0 regardless of which label was there, while the brush overwrites any
        /// label with the selected one.
        /// </summary>
        private void ApplyBrushStroke(int cx, int cy)
        {
            byte value = _mode == ToolMode.Eraser ? (byte)0 : SelectedLabel.Id;

            int w = _labels.Width;
            int r = BrushSize;
            // Squared radius, so that the inside test avoids a square root.
            int r2 = r * r;

            // The bounding square is clipped to the image, so stamps near an edge write only their
            // visible part.
            int x0 = Math.Max(0, cx - r);
            int x1 = Math.Min(_labels.Width - 1, cx + r);
            int y0 = Math.Max(0, cy - r);
            int y1 = Math.Min(_labels.Height - 1, cy + r);

            _labels.GetSlice(CurrentSlice, out byte[] data, out int off, out int _);

            // Simple circle brush stamp
            for (int y = y0; y <= y1; y++)
            {
                int dy = y - cy;
                int rowOff = y * w;
                for (int x = x0; x <= x1; x++)
                {
                    int dx = x - cx;
                    // Keeps points whose squared distance is at most r². For example, r=2 keeps
                    // (2,0) but rejects (2,1), since 5 > 4.
                    if (dx * dx + dy * dy > r2) continue;

                    data[off + rowOff + x] = value;
                }
            }
        }

        private void Commit_MouseUp(object sender, MouseButtonEventArgs e)
        {
        }

        private void Threshold_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            => ScheduleMaskRecompute();

        private void BtnRecomputeMask_Click(object sender, RoutedEventArgs e)
            => RecomputeMaskForCurrentSlice();
        /// <summary>
        /// Marks the mask dirty and restarts the debounce timer. It does nothing before a stack is
        /// loaded, so property setters can call it at any time.
        /// </summary>
        private void ScheduleMaskRecompute()
        {
            if (_source == null) return;
            _maskDirty = true;
            _recomputeTimer.Stop();
            _recomputeTimer.Start();
        }
        private void UpdateThresholdPreviewVisibility()
        {
            if (!ShowThresholdPreview)
                ThresholdPreviewBitmap = null;
        }

        /// <summary>
        /// Rebuilds the settings summary from the current values, showing low and high in the order
        /// they are applied.
        /// </summary>
        private void UpdateThresholdInfo()
        {
            int low = Clamp255(ThresholdLow);
            int high = Clamp255(ThresholdHigh);
            if (high < low) (low, high) = (high, low);

            ThresholdInfo =
                $"Mode: {ThresholdMode} | Low={low}, High={high} | Kernel={KernelSize} | KeepLargestN={KeepLargestN} | " +
                $"SeedGrow: max={SeedGrowMaxComponents}, jump={SeedGrowMaxJump}px, round={SeedGrowRoundRadius}, minArea={SeedGrowMinArea} | Ctrl+Wheel zoom";
        }
        /// <summary>
        /// Releases the working mask and component Mats and clears the text and preview derived
        /// from them. Callers then need a recompute before committing.
        /// </summary>
        private void ClearMaskState()
        {
            _mask?.Dispose();
            _mask = null;

            _ccLabels?.Dispose();
            _ccLabels = null;

            _ccStats?.Dispose();
            _ccStats = null;

            _ccCount = 0;

            ThresholdPreviewBitmap = null;
            ComponentInfo = "";
        }
        /// <summary>
        /// Rebuilds the current slice's mask and components and publishes them to the shared
        /// fields, the component list and the preview. The pipeline matches
        /// ComputeMaskAndCCForSlice except that KeepLargestN is applied here.
        /// </summary>
        private void RecomputeMaskForCurrentSlice()
        {
            if (_source == null) return;
            UpdateThresholdInfo();

            // The image is owned by the slice cache, so it is not disposed here.
            var img = GetSlice8(CurrentSlice);

            int low = Clamp255(ThresholdLow);
            int high = Clamp255(ThresholdHigh);
            if (high < low) (low, high) = (high, low);
            var mask = new Mat(img.Height, img.Width, DepthType.Cv8U, 1);

            string mode = ThresholdMode ?? "Manual (Low/High)";

            if (mode.Contains("Otsu"))
            {
                // Otsu picks its own threshold (ignores low/high)
                CvInvoke.Threshold(img, mask, 0, 255, ThresholdType.Otsu);
            }
            else if (mode.Contains("Adaptive (Mean)"))
            {
                int block = MakeOdd(Math.Max(3, KernelSize * 2 + 1));
                CvInvoke.AdaptiveThreshold(
                    img, mask, 255,
                    AdaptiveThresholdType.MeanC,
                    ThresholdType.Binary,
                    block,
                    2);
            }
            else if (mode.Contains("Adaptive (Gaussian)"))
            {
                int block = MakeOdd(Math.Max(3, KernelSize * 2 + 1));
                CvInvoke.AdaptiveThreshold(
                    img, mask, 255,
                    AdaptiveThresholdType.GaussianC,
                    ThresholdType.Binary,
                    block,
                    2);
            }
            else
            {
                using var ranged = img.InRange(new Gray(low), new Gray(high));
                ranged.Mat.CopyTo(mask);
            }
            if (InvertMask)
                CvInvoke.BitwiseNot(mask, mask);

            // Morph open/close
            int k = Math.Max(1, KernelSize);
            k = MakeOdd(k);  // kernel must be odd

            using (var se = CvInvoke.GetStructuringElement(
                       MorphShapes.Ellipse,
                       new System.Drawing.Size(k, k),
                       new System.Drawing.Point(-1, -1)))
            {
                if (DoOpen)
                {
                    CvInvoke.MorphologyEx(
                        mask,
                        mask,
                        MorphOp.Open,
                        se,
                        new System.Drawing.Point(-1, -1),
                        1,
                        BorderType.Reflect,
                        default(MCvScalar));
                }

                if (DoClose)
                {
                    CvInvoke.MorphologyEx(
                        mask,
                        mask,
                        MorphOp.Close,
                        se,
                        new System.Drawing.Point(-1, -1),
                        1,
                        BorderType.Reflect,
                        default(MCvScalar));
                }
            }

            if (FillHoles)
                FillHolesInPlace(mask);

            // Connected components + stats
            Mat ccLabels = new Mat();
            Mat ccStats = new Mat();
            Mat ccCentroids = new Mat();
            int n = CvInvoke.ConnectedComponentsWithStats(mask, ccLabels, ccStats, ccCentroids, Emgu.CV.CvEnum.LineType.EightConnected, DepthType.Cv32S);

            // Keep largest components optionally
            if (KeepLargestN > 0 && n > 1)
            {
                // Pixels of components outside the N largest are cleared from the mask. For
                // example, N=2 with areas 500, 300 and 40 keeps only the first two.
                KeepLargestComponentsInPlace(mask, ccLabels, ccStats, KeepLargestN);

                // Recompute ccLabels/ccStats to match the modified mask
                ccLabels.Dispose(); ccStats.Dispose(); ccCentroids.Dispose();
                ccLabels = new Mat();
                ccStats = new Mat();
                ccCentroids = new Mat();

                // Labelling again gives the kept components compact ids 1..N, matching the new
                // mask.
                n = CvInvoke.ConnectedComponentsWithStats(mask, ccLabels, ccStats, ccCentroids, Emgu.CV.CvEnum.LineType.EightConnected, DepthType.Cv32S);

                // IMPORTANT: any old selection IDs are invalid now
                _selectedComponents.Clear();
            }

            // Old Mats are disposed only after the new ones are ready, so the shared fields never
            // refer to a disposed Mat.
            _mask?.Dispose();
            _mask = mask;

            _ccLabels?.Dispose();
            _ccLabels = ccLabels;

            _ccStats?.Dispose();
            _ccStats = ccStats;

            _ccCount = n;

            ccCentroids.Dispose();

            ComponentInfo = $"Components: {Math.Max(0, n - 1)} | Selected: {_selectedComponents.Count} | Mode: Component Select to click-toggle components";

            // Render preview overlay
            if (ShowThresholdPreview)
            {
                // The preview is drawn from the new mask and ids, with selected components
                // highlighted, so an emptied selection shows everything in cyan.
                ThresholdPreviewBitmap = ThresholdPreviewRenderer.ToOverlay(
                    mask,
                    _ccLabels,
                    _selectedComponents,
                    alphaMask: 110,
                    alphaSelected: 180);
            }
            else
            {
                ThresholdPreviewBitmap = null;
            }
            // The list is rebuilt first so that SyncListSelectionFromHashSet can find items for
            // the surviving selection.
            BuildComponentList();
            SyncListSelectionFromHashSet();
        }

        /// <summary>
        /// Makes the list box selection match _selectedComponents. The change handler is detached
        /// during the update, since it would otherwise rebuild the set from a half-updated list.
        /// </summary>
        private void SyncListSelectionFromHashSet()
        {
            if (lbComponents == null) return;

            lbComponents.SelectionChanged -= LbComponents_SelectionChanged;
            try
            {
                lbComponents.SelectedItems.Clear();
                foreach (var it in Components)
                {
                    if (_selectedComponents.Contains(it.Id))
                        lbComponents.SelectedItems.Add(it);
                }
            }
            finally
            {
                lbComponents.SelectionChanged += LbComponents_SelectionChanged;
            }
        }
        /// <summary>
        /// Rebuilds the selection from the list box. Ids of components hidden from the list (area
        /// below 20) are dropped from the selection here.
        /// </summary>
        private void LbComponents_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            _selectedComponents.Clear();
            foreach (var item in lbComponents.SelectedItems)
            {
                if (item is ComponentItem ci) _selectedComponents.Add(ci.Id);
            }

            ComponentInfo = $"Components: {Math.Max(0, _ccCount - 1)} | Selected: {_selectedComponents.Count}";

            // Update preview overlay so you SEE what will be applied
            if (ShowThresholdPreview && _mask != null && _ccLabels != null)
            {
                ThresholdPreviewBitmap = ThresholdPreviewRenderer.ToOverlay(
                    _mask, _ccLabels, _selectedComponents, alphaMask: 110, alphaSelected: 180);
            }
        }

        /// <summary>
        /// Components is sorted by area in descending order, so the first two items are the two
        /// largest listed components.
        /// </summary>
        private void BtnSelectTop2_Click(object sender, RoutedEventArgs e)
        {
            if (Components.Count == 0) return;
            _selectedComponents.Clear();

            foreach (var c in Components.Take(2))
                _selectedComponents.Add(c.Id);

            ComponentInfo = $"Components: {Math.Max(0, _ccCount - 1)} | Selected: {_selectedComponents.Count} (top 2)";
            SyncListSelectionFromHashSet();

            if (ShowThresholdPreview && _mask != null && _ccLabels != null)
            {
                ThresholdPreviewBitmap = ThresholdPreviewRenderer.ToOverlay(_mask, _ccLabels, _selectedComponents, 110, 180);
            }
        }

        /// <summary>
        /// Fills Components from the stats of the current labelling, one item per component with a
        /// thumbnail, then reorders the items by area from largest to smallest.
        /// </summary>
        private unsafe void BuildComponentList()
        {
            Components.Clear();
            if (_mask == null || _ccLabels == null || _ccStats == null || _ccCount <= 1) return;

            // Skip background id=0
            for (int id = 1; id < _ccCount; id++)
            {
                // Pull stats row bytes: [x,y,w,h,area] each int32
                byte* basePtr = (byte*)_ccStats.DataPointer.ToPointer();
                int step = _ccStats.Step;
                int* row = (int*)(basePtr + (id * step));

                int x = row[0], y = row[1], w = row[2], h = row[3], area = row[4];
                // Components smaller than 20 pixels are left out of the list only; they stay in
                // the mask and can still be clicked.
                if (area < 20) continue; // optional tiny filter

                var bounds = new Int32Rect(x, y, w, h);
                // Each thumbnail is 54×54, whatever the component's aspect ratio.
                var thumb = RenderComponentThumbnail(id, bounds, 54, 54);

                Components.Add(new ComponentItem
                {
                    Id = id,
                    Area = area,
                    Bounds = bounds,
                    Thumbnail = thumb,
                    Title = $"Component #{id}",
                    Details = $"Area: {area}   Bounds: {x},{y} {w}x{h}"
                });
            }

            // Sort by area desc (makes “main/top components” easier)
            var sorted = Components.OrderByDescending(c => c.Area).ToList();
            // The collection is refilled in sorted order rather than replaced, because the list
            // binds to this instance.
            Components.Clear();
            foreach (var c in sorted) Components.Add(c);
        }

        /// <summary>
        /// Samples the component's bounding box with nearest neighbour into a thumbnail, drawing
        /// white where the pixel belongs to the component and transparent elsewhere. A box taller
        /// or wider than the thumbnail is squeezed to fit.
        /// </summary>
        private unsafe WriteableBitmap RenderComponentThumbnail(int componentId, Int32Rect bounds, int thumbW, int thumbH)
        {
            var wb = new WriteableBitmap(thumbW, thumbH, 96, 96, PixelFormats.Bgra32, null);

            if (bounds.Width <= 0 || bounds.Height <= 0)
                return wb;

            wb.Lock();
            try
            {
                byte* basePtr = (byte*)wb.BackBuffer.ToPointer();
                int stride = wb.BackBufferStride;

                byte* ccBase = (byte*)_ccLabels.DataPointer.ToPointer();
                int ccStep = _ccLabels.Step;

                // Nearest-neighbor downsample from bounds
                for (int ty = 0; ty < thumbH; ty++)
                {
                    byte* row = basePtr + ty * stride;

                    // Worked example: a box 108 pixels high and ty=10 give sy = Y + 20, so every
                    // second source row is sampled.
                    int sy = bounds.Y + (int)((double)ty / thumbH * bounds.Height);
                    sy = Math.Max(0, Math.Min(_source.Height - 1, sy));

                    int* ccRow = (int*)(ccBase + sy * ccStep);

                    for (int tx = 0; tx < thumbW; tx++)
                    {
                        int sx = bounds.X + (int)((double)tx / thumbW * bounds.Width);
                        sx = Math.Max(0, Math.Min(_source.Width - 1, sx));

                        bool isComp = (ccRow[sx] == componentId);

                        // BGRA
                        int off = tx * 4;
                        if (!isComp)
                        {
                            // fully transparent
                            row[off + 3] = 0;
                        }
                        else
                        {
                            // solid white
                            row[off + 0] = 255;
                            row[off + 1] = 255;
                            row[off + 2] = 255;
                            row[off + 3] = 255;
                        }
                    }
                }

                wb.AddDirtyRect(new Int32Rect(0, 0, thumbW, thumbH));
            }
            finally
            {
                wb.Unlock();
            }

            return wb;
        }
        /// <summary>
        /// Toggles the component under an image pixel in the selection. It first recomputes the
        /// mask when no labelling with at least one component exists, so the first click after a
        /// change still works.
        /// </summary>
        private void ToggleComponentAt(int x, int y)
        {
            if (_mask == null || _ccLabels == null || _ccCount <= 1)
            {
                RecomputeMaskForCurrentSlice();
                if (_ccLabels == null) return;
            }

            // Coordinates come from TryMapViewToPixel, so they are within the slice bounds that
            // GetLabelAt relies on.
            int id = GetLabelAt(_ccLabels, x, y);
            if (id <= 0) return; // background

            if (_selectedComponents.Contains(id))
                _selectedComponents.Remove(id);
            else
                _selectedComponents.Add(id);

            ComponentInfo = $"Components: {Math.Max(0, _ccCount - 1)} | Selected: {_selectedComponents.Count}";

            // Update preview overlay so you SEE what will be applied
            if (ShowThresholdPreview)
                ThresholdPreviewBitmap = ThresholdPreviewRenderer.ToOverlay(_mask, _ccLabels, _selectedComponents, alphaMask: 110, alphaSelected: 180);
            SyncListSelectionFromHashSet();
        }

        private void BtnClearComponentSelection_Click(object sender, RoutedEventArgs e)
        {
            _selectedComponents.Clear();
            ComponentInfo = $"Components: {Math.Max(0, _ccCount - 1)} | Selected: 0";
            SyncListSelectionFromHashSet();
            if (ShowThresholdPreview && _mask != null && _ccLabels != null)
                ThresholdPreviewBitmap = ThresholdPreviewRenderer.ToOverlay(_mask, _ccLabels, _selectedComponents, 110, 180);
        }

        /// <summary>
        /// Selects only the component with the greatest area. It reads the stats of all components,
        /// including those hidden from the list, and replaces any earlier selection.
        /// </summary>
        private unsafe void BtnSelectLargest_Click(object sender, RoutedEventArgs e)
        {
            if (_ccStats == null || _ccCount <= 1)
            {
                // Ensure CC exists
                RecomputeMaskForCurrentSlice();
            }
            if (_ccStats == null || _ccCount <= 1) return;

            int best = -1;
            int bestArea = -1;

            // Stats row layout: [x,y,w,h,area]
            byte* basePtr = (byte*)_ccStats.DataPointer.ToPointer();
            int step = _ccStats.Step;

            for (int id = 1; id < _ccCount; id++) // skip background 0
            {
                int* row = (int*)(basePtr + id * step);
                int area = row[4];
                if (area > bestArea)
                {
                    bestArea = area;
                    best = id;
                }
            }

            _selectedComponents.Clear();
            if (best > 0) _selectedComponents.Add(best);

            ComponentInfo = $"Components: {Math.Max(0, _ccCount - 1)} | Selected: {_selectedComponents.Count} (largest area={bestArea})";
            SyncListSelectionFromHashSet();

            if (ShowThresholdPreview && _mask != null && _ccLabels != null)
                ThresholdPreviewBitmap = ThresholdPreviewRenderer.ToOverlay(_mask, _ccLabels, _selectedComponents, 110, 180);
        }

        /// <summary>
        /// Writes every mask pixel into the current slice with the selected label, replacing
        /// whatever label those voxels held.
        /// </summary>
        private void BtnApplyMaskAll_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || SelectedLabel == null) return;
            if (_mask == null) RecomputeMaskForCurrentSlice();
            if (_mask == null) return;

            ApplyBinaryMaskToLabelVolume(_mask, CurrentSlice, SelectedLabel.Id);
            RefreshOverlay();
        }

        /// <summary>
        /// Writes only the selected components, replacing the label of those voxels. Other mask
        /// pixels are left unchanged.
        /// </summary>
        private void BtnApplySelectedComponents_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || SelectedLabel == null) return;
            if (_mask == null || _ccLabels == null) RecomputeMaskForCurrentSlice();
            if (_ccLabels == null || _ccCount <= 1) return;

            if (_selectedComponents.Count == 0)
            {
                MessageBox.Show("No components selected. Switch to Component Select and click components, or use Select Largest.");
                return;
            }

            ApplySelectedComponentsToLabelVolume(_ccLabels, _selectedComponents, CurrentSlice, SelectedLabel.Id);
            RefreshOverlay();
        }

        /// <summary>
        /// Stores a snapshot of the selected label's voxels on this slice as a 0/255 mask. An
        /// existing keyframe for the same slice and label is replaced, and its mask is disposed.
        /// </summary>
        private void BtnAddKeyframe_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || SelectedLabel == null) return;

            Mat binary = ExtractBinaryMask(CurrentSlice, SelectedLabel.Id);
            var existing = Keyframes.FirstOrDefault(k => k.Slice == CurrentSlice && k.LabelId == SelectedLabel.Id);
            if (existing != null)
            {
                Keyframes.Remove(existing);
                existing.Mask.Dispose();
            }

            Keyframes.Add(new Keyframe(CurrentSlice, SelectedLabel.Id, SelectedLabel.Name, binary));
            SortKeyframes();
        }
        /// <summary>
        /// Clears pixels under the mask that currently hold this label; voxels of other labels
        /// under the mask are kept.
        /// </summary>
        private unsafe void RemoveBinaryMaskFromLabelVolume(Mat mask255, int z, byte labelId)
        {
            _labels.GetSlice(z, out byte[] data, out int off, out int _);

            byte* mBase = (byte*)mask255.DataPointer.ToPointer();
            int mStep = mask255.Step;

            for (int y = 0; y < _labels.Height; y++)
            {
                byte* mRow = mBase + (y * mStep);
                int rowOff = y * _labels.Width;

                for (int x = 0; x < _labels.Width; x++)
                {
                    if (mRow[x] == 0) continue;

                    int dst = off + rowOff + x;

                    // ONLY erase if the selected label currently occupies this voxel
                    if (data[dst] == labelId)
                        data[dst] = 0;
                }
            }
        }
        /// <summary>
        /// Removes the selected label only where the current mask is set, using the same
        /// recompute-if-missing rule as the apply handlers.
        /// </summary>
        private void BtnRemoveMaskAll_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || SelectedLabel == null) return;

            if (_mask == null) RecomputeMaskForCurrentSlice();
            if (_mask == null) return;

            RemoveBinaryMaskFromLabelVolume(_mask, CurrentSlice, SelectedLabel.Id);
            RefreshOverlay();
        }
        /// <summary>
        /// Sets every voxel with this id to 0 in all slices, drops that label's keyframes and
        /// clears the component selection.
        /// </summary>
        private void ClearLabelEverywhere(byte labelId)
        {
            if (_labels == null) return;

            // Wipe voxels for this label id across whole stack
            var all = _labels.Data;
            for (int i = 0; i < all.Length; i++)
                if (all[i] == labelId) all[i] = 0;

            // Remove keyframes bound to this label id
            var kfs = Keyframes.Where(k => k.LabelId == labelId).ToList();
            foreach (var k in kfs)
            {
                k.Mask.Dispose();
                Keyframes.Remove(k);
            }

            // Clear selection because it refers to CC ids from the *current* slice/mask; the list
            // and the preview follow, as with Clear Selection.
            BtnClearComponentSelection_Click(this, null);
        }
        /// <summary>
        /// Erases the selected label inside the selected components of the current slice, without
        /// touching voxels of other labels.
        /// </summary>
        private void BtnRemoveSelectedComponents_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || SelectedLabel == null) return;

            if (_mask == null || _ccLabels == null) RecomputeMaskForCurrentSlice();
            if (_ccLabels == null || _ccCount <= 1) return;

            if (_selectedComponents.Count == 0)
            {
                MessageBox.Show("No components selected. Hold Ctrl and click components, or select from the list.");
                return;
            }

            RemoveSelectedComponentsFromLabelVolume(_ccLabels, _selectedComponents, CurrentSlice, SelectedLabel.Id);
            RefreshOverlay();
        }

        /// <summary>
        /// Same raster walk as ApplySelectedComponentsToLabelVolume, but it resets matching voxels
        /// to 0, and only where they hold labelId.
        /// </summary>
        private unsafe void RemoveSelectedComponentsFromLabelVolume(Mat ccLabels, HashSet<int> selected, int z, byte labelId)
        {
            _labels.GetSlice(z, out byte[] data, out int off, out int _);

            byte* cBase = (byte*)ccLabels.DataPointer.ToPointer();
            int cStep = ccLabels.Step;

            for (int y = 0; y < _labels.Height; y++)
            {
                int* cRow = (int*)(cBase + (y * cStep));
                int rowOff = y * _labels.Width;

                for (int x = 0; x < _labels.Width; x++)
                {
                    int id = cRow[x];
                    if (id <= 0) continue;
                    if (!selected.Contains(id)) continue;

                    int dst = off + rowOff + x;

                    // ONLY erase if the selected label currently occupies this voxel
                    if (data[dst] == labelId)
                        data[dst] = 0;
                }
            }
        }
        /// <summary>
        /// The mask is disposed before removal, since the keyframe owns it.
        /// </summary>
        private void BtnRemoveKeyframe_Click(object sender, RoutedEventArgs e)
        {   
            if (SelectedKeyframe == null) return;
            SelectedKeyframe.Mask.Dispose();
            Keyframes.Remove(SelectedKeyframe);
        }

        /// <summary>
        /// Interpolates between the selected keyframe and the nearest other keyframe of the same
        /// label.
        /// </summary>
        private void BtnInterpolateSelected_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedKeyframe == null) return;

            var same = Keyframes.Where(k => k.LabelId == SelectedKeyframe.LabelId)
                                .OrderBy(k => k.Slice)
                                .ToList();

            if (same.Count < 2)
            {
                MessageBox.Show("Need at least two keyframes for this label.");
                return;
            }

            // Pick nearest neighbor of current selection.
            var a = SelectedKeyframe;
            // The list is ordered by slice and OrderBy is stable, so on equal distance the lower
            // slice wins. For example, with a keyframe at 10 and others at 5 and 15, slice 5 is
            // chosen.
            var b = same.OrderBy(k => Math.Abs(k.Slice - a.Slice)).FirstOrDefault(k => k != a);
            if (b == null) return;

            InterpolateBetween(a, b);
        }

        /// <summary>
        /// Interpolates every consecutive pair of keyframes for each label. For example, keyframes
        /// at 10, 20 and 30 give the passes 10→20 and 20→30.
        /// </summary>
        private async void BtnInterpolateAll_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null) return;


            var groups = Keyframes.GroupBy(k => k.LabelId).ToList();
            if (groups.Count == 0) return;

            // Each pair of neighbouring keyframes per label is interpolated in turn, each to its end
            // before the next starts. A job started meanwhile replaces _cts, which cancels the
            // rest. WhenAny waits without rethrowing a cancelled pass.
            foreach (var g in groups)
            {
                var ks = g.OrderBy(k => k.Slice).ToList();
                // Only neighbouring pairs are used, so each slice strictly between two keyframes
                // is written by one pass.
                for (int i = 0; i < ks.Count - 1; i++)
                {
                    Task pass = InterpolateBetween(ks[i], ks[i + 1]);
                    var cts = _cts;
                    // A replaced _cts means another job cancelled this run, so the remaining pairs
                    // are skipped.
                    await Task.WhenAny(pass);
                    if (_cts != cts) return;
                }
            }
        }

        // ----------------------------
        // Signed Distance Transform interpolation
        // ----------------------------
        private Task InterpolateBetween(Keyframe a, Keyframe b)
        {
            // Fills the slices strictly between two keyframes of the same label by blending their
            // signed distance maps and keeping the positive part. Keyframe slices are not
            // rewritten.
            if (_labels == null) return Task.CompletedTask;

            if (a.LabelId != b.LabelId) return Task.CompletedTask; // keep it simple: same label only

            int z0 = Math.Min(a.Slice, b.Slice);
            int z1 = Math.Max(a.Slice, b.Slice);
            // Keyframes on the same slice or on adjacent slices leave no slice in between.
            if (z1 - z0 < 2) return Task.CompletedTask;

            // Ensure A-before-B
            Keyframe A = a.Slice <= b.Slice ? a : b;
            Keyframe B = a.Slice <= b.Slice ? b : a;

            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            Progress = 0;
            ProgressText = $"Interpolating label {A.LabelId} from slice {A.Slice} → {B.Slice} ...";

            return Task.Run(() =>
            {
                try
                {
                    // The signed distances are positive inside and negative outside each keyframe
                    // mask, so their zero level follows each outline.
                    using var dA = ComputeSignedDistance(A.Mask);
                    using var dB = ComputeSignedDistance(B.Mask);

                    // The number of slices strictly between the two keyframes, which is also the
                    // progress denominator.
                    int total = B.Slice - A.Slice - 1; // slices strictly between A and B
                    using var blended = new Mat(dA.Rows, dA.Cols, DepthType.Cv32F, 1);
                    using var bin = new Mat(dA.Rows, dA.Cols, DepthType.Cv8U, 1);

                    for (int step = 1; step <= total; step++)
                    {
                        token.ThrowIfCancellationRequested();

                        // Worked example: keyframes at 10 and 14 give total 3, and slices 11, 12
                        // and 13 get weights 0.25, 0.5 and 0.75 toward B.
                        double w = step / (double)(total + 1);

                        // blend = (1-w)*dA + w*dB  => vectorized AddWeighted
                        CvInvoke.AddWeighted(dA, 1.0 - w, dB, w, 0.0, blended);


                        // threshold at 0 => mask
                        CvInvoke.Compare(blended, new ScalarArray(0.0), bin, CmpType.GreaterThan);

                        // Pixels where the blend is above zero become 255, so the shape moves
                        // gradually from A's outline to B's. Pixels outside the shape keep their
                        // old label.
                        int z = A.Slice + step;

                        // Apply to label volume
                        ApplyBinaryMaskToLabelVolume(bin, z, A.LabelId);

                        int pct = (int)Math.Round(100.0 * step / total);
                        Dispatcher.Invoke(() =>
                        {
                            Progress = pct;
                            ProgressText = $"Interpolating... {pct}%";
                        });
                    }

                    Dispatcher.Invoke(() =>
                    {
                        Progress = 100;
                        ProgressText = "Interpolation complete.";
                        RefreshOverlay();
                    });
                }
                catch (OperationCanceledException)
                {
                    Dispatcher.Invoke(() => ProgressText = "Interpolation cancelled.");
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => ProgressText = "Interpolation error: " + ex.Message);
                }
            }, _cts.Token);
        }

        /// <summary>
        /// Orders keyframes by label and then by slice. The collection is refilled rather than
        /// replaced, because the list binds to this instance.
        /// </summary>
        private void SortKeyframes()
        {
            var sorted = Keyframes.OrderBy(k => k.LabelId).ThenBy(k => k.Slice).ToList();
            Keyframes.Clear();
            foreach (var k in sorted) Keyframes.Add(k);
        }

        /// <summary>
        /// Writes one PNG per slice with 255 where the voxel holds the selected label and 0
        /// elsewhere, using the label id captured before the task starts.
        /// </summary>
        private async void BtnExportIndexed_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || _source == null || SelectedLabel == null) return;

            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            string outDir = dlg.SelectedPath;
            // Creating the folder is a no-op if it already exists; files with the same names are
            // overwritten.
            Directory.CreateDirectory(outDir);


            int w = _labels.Width, h = _labels.Height;

            byte labelId = SelectedLabel.Id;

            Progress = 0;
            ProgressText = $"Exporting label {labelId} mask (B/W) in background...";

            try
            {
                await Task.Run(() =>
                {
                    for (int z = 0; z < _source.Count; z++)
                    {
                        _labels.GetSlice(z, out var lab, out int off, out int _);

                        // Four-digit slice numbers keep files in slice order when sorted by name,
                        // up to 10,000 slices.
                        string outFile = Path.Combine(outDir, $"label_{labelId}_mask_{z:0000}.png");
                        WriteSelectedLabelMaskPng(outFile, lab, off, w, h, labelId);

                        int pct = (int)Math.Round(100.0 * (z + 1) / _source.Count);

                        Dispatcher.Invoke(() =>
                        {
                            Progress = pct;
                            ProgressText = $"Exporting label {labelId} mask... {pct}% ({z + 1}/{_source.Count})";
                        });
                    }
                });

                Progress = 100;
                ProgressText = "Selected label mask export complete.";
                MessageBox.Show($"Exported B/W mask for selected label {labelId}.");
            }
            catch (Exception ex)
            {
                ProgressText = "Export failed: " + ex.Message;
                MessageBox.Show(ex.Message, "Export failed");
            }
        }

        /// <summary>
        /// Writes two images per slice: the raw label ids, and a view scaled so that the largest
        /// label id maps to 255. Progress covers 0..50, the first half of a two-part export whose
        /// second half ExportColorToFolder reports as 50..100.
        /// </summary>
        private Task ExportIndexedToFolder(string outDir)
        {
            int w = _labels.Width, h = _labels.Height;
            // The scale is taken from the defined labels, not from the voxel data.
            int maxId = GetMaxLabelId();

            return Task.Run(() =>
            {
                for (int z = 0; z < _source.Count; z++)
                {
                    _labels.GetSlice(z, out var lab, out int off, out int _);

                    // Export indexed (true label IDs)
                    using (var gray = new Image<Gray, byte>(w, h))
                    {
                        CopyLabelSliceToGrayImage(lab, off, w, h, gray);

                        string outFile = Path.Combine(outDir, $"labels_{z:0000}.png");
                        gray.Save(outFile);
                    }

                    // Export scaled 0..255 view (mask1 -> ~42, mask2 -> ~85, etc.)
                    using (var view = new Image<Gray, byte>(w, h))
                    {
                        CopyLabelSliceToScaledView(lab, off, w, h, maxId, view);

                        string outView = Path.Combine(outDir, $"labels_view_{z:0000}.png");
                        view.Save(outView);
                    }

                    // Progress update to UI
                    int pct = (int)Math.Round(50.0 * (z + 1) / _source.Count);
                    Dispatcher.Invoke(() =>
                    {
                        Progress = pct;
                        ProgressText = $"Exporting indexed... {pct}%";
                    });
                }
            });
        }

        /// <summary>
        /// Renders each slice's labels through the overlay renderer and saves them as colored PNGs,
        /// reporting progress from 50 to 100.
        /// </summary>
        private Task ExportColorToFolder(string outDir)
        {
            int w = _labels.Width, h = _labels.Height;

            // Apply latest colors to renderer
            _overlayRenderer.SetLabelColors(Labels);

            return Task.Run(() =>
            {
                for (int z = 0; z < _source.Count; z++)
                {
                    _labels.GetSlice(z, out var lab, out int off, out int len);
                    // Copy the slice once into a compact buffer for the renderer
                    byte[] sliceData = new byte[len];
                    // A compact copy of the slice, so that the renderer can read the labels from
                    // index 0.
                    Buffer.BlockCopy(lab, off, sliceData, 0, len);

                    // Build the WriteableBitmap and encode on the UI thread for safety.
                    Dispatcher.Invoke(() =>
                    {
                        // Active label 255 matches no label unless one has that id, so all labels
                        // are drawn with the same alpha of 160.
                        var overlay = _overlayRenderer.RenderOverlay(sliceData, w, h, activeLabel: 255, alpha: 160);

                        // Encode to PNG on the UI thread (safe)
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(overlay));

                        string outFile = Path.Combine(outDir, $"labels_color_{z:0000}.png");
                        using var fs = File.Create(outFile);
                        encoder.Save(fs);
                    });

                    int pct = 50 + (int)Math.Round(50.0 * (z + 1) / _source.Count);
                    Dispatcher.Invoke(() =>
                    {
                        Progress = pct;
                        ProgressText = $"Exporting color... {pct}%";
                    });
                }
            });
        }
        /// <summary>
        /// Writes the selected label's black/white masks and the colored overlay of all labels for
        /// every slice into two subfolders, in one background pass.
        /// </summary>
        private async void BtnExportAll_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || _source == null || SelectedLabel == null) return;

            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            string root = dlg.SelectedPath;
            Directory.CreateDirectory(root);

            string bwDir = Path.Combine(root, "selected_label_bw");
            string colorDir = Path.Combine(root, "all_labels_color");

            Directory.CreateDirectory(bwDir);
            Directory.CreateDirectory(colorDir);

            int w = _labels.Width;
            int h = _labels.Height;

            byte labelId = SelectedLabel.Id;

            _overlayRenderer.SetLabelColors(Labels);

            Progress = 0;
            ProgressText = "Export ALL started...";

            try
            {
                await Task.Run(() =>
                {
                    for (int z = 0; z < _source.Count; z++)
                    {
                        // Both exports read the same slice, so the two images of a slice describe
                        // the same labels.
                        _labels.GetSlice(z, out var lab, out int off, out int len);

                        // Export selected-label BW mask
                        string bwFile = Path.Combine(bwDir, $"label_{labelId}_mask_{z:0000}.png");
                        WriteSelectedLabelMaskPng(bwFile, lab, off, w, h, labelId);

                        // Export all-label color overlay
                        byte[] sliceData = new byte[len];
                        Buffer.BlockCopy(lab, off, sliceData, 0, len);

                        Dispatcher.Invoke(() =>
                        {
                            var overlay = _overlayRenderer.RenderOverlay(
                                sliceData, w, h,
                                activeLabel: 255,
                                alpha: 160);

                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(overlay));

                            string colorFile = Path.Combine(colorDir, $"labels_color_{z:0000}.png");
                            using var fs = File.Create(colorFile);
                            encoder.Save(fs);
                        });

                        int pct = (int)Math.Round(100.0 * (z + 1) / _source.Count);

                        Dispatcher.Invoke(() =>
                        {
                            Progress = pct;
                            ProgressText = $"Export ALL... {pct}% ({z + 1}/{_source.Count})";
                        });
                    }
                });

                Progress = 100;
                ProgressText = "Export ALL complete.";
                MessageBox.Show(
                    $"Exported:\n" +
                    $"- Selected label {labelId} B/W masks (selected_label_bw)\n" +
                    $"- All labels in color (all_labels_color)");
            }
            catch (Exception ex)
            {
                ProgressText = "Export failed: " + ex.Message;
                MessageBox.Show(ex.Message, "Export failed");
            }
        }

        /// <summary>
        /// Writes the colored overlay of all labels for every slice. The WPF encoding runs on the
        /// UI thread, and only the loop and the slice copy run in the background.
        /// </summary>
        private async void BtnExportColor_Click(object sender, RoutedEventArgs e)
        {
            if (_labels == null || _source == null) return;

            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            string outDir = dlg.SelectedPath;
            Directory.CreateDirectory(outDir);

            int w = _labels.Width, h = _labels.Height;

            _overlayRenderer.SetLabelColors(Labels);

            Progress = 0;
            ProgressText = "Exporting colored preview (background)...";

            try
            {
                await Task.Run(() =>
                {
                    for (int z = 0; z < _source.Count; z++)
                    {
                        _labels.GetSlice(z, out var lab, out int off, out int len);

                        byte[] sliceData = new byte[len];
                        Buffer.BlockCopy(lab, off, sliceData, 0, len);

                        Dispatcher.Invoke(() =>
                        {
                            var overlay = _overlayRenderer.RenderOverlay(sliceData, w, h, 255, 160);
                            var encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(overlay));

                            string outFile = Path.Combine(outDir, $"labels_color_{z:0000}.png");
                            using var fs = File.Create(outFile);
                            encoder.Save(fs);
                        });

                        int pct = (int)Math.Round(100.0 * (z + 1) / _source.Count);
                        Dispatcher.Invoke(() =>
                        {
                            Progress = pct;
                            ProgressText = $"Exporting color... {pct}% ({z + 1}/{_source.Count})";
                        });
                    }
                });

                Progress = 100;
                ProgressText = "Color export complete.";
                MessageBox.Show("Exported colored preview stack.");
            }
            catch (Exception ex)
            {
                ProgressText = "Export failed: " + ex.Message;
                MessageBox.Show(ex.Message, "Export failed");
            }
        }
        /// <summary>
        /// Returns the largest defined label id, and never less than 1, so a divisor built from it
        /// is never zero.
        /// </summary>
        private int GetMaxLabelId()
        {
            if (Labels == null || Labels.Count == 0) return 1;
            int max = Labels.Max(l => l.Id);
            return Math.Max(1, max);
        }

        /// <summary>
        /// Copies a packed label slice row by row into the image, whose rows may be padded to
        /// WidthStep bytes.
        /// </summary>
        private static unsafe void CopyLabelSliceToGrayImage(byte[] lab, int off, int w, int h, Image<Gray, byte> img)
        {
            // Write directly into the image MIplImage
            byte* basePtr = (byte*)img.MIplImage.ImageData.ToPointer();
            int step = img.MIplImage.WidthStep;

            for (int y = 0; y < h; y++)
            {
                byte* row = basePtr + (y * step);
                int rowOff = y * w;

                for (int x = 0; x < w; x++)
                    row[x] = lab[off + rowOff + x];
            }
        }

        private static unsafe void CopyLabelSliceToScaledView(byte[] lab, int off, int w, int h, int maxId, Image<Gray, byte> img)
        {
            // Worked example: maxId 6 gives scale 42.5, so label 2 becomes 85 and label 6 becomes
            // 255; values above maxId are capped at 255.
            double scale = (maxId <= 0) ? 1.0 : (255.0 / maxId);

            byte* basePtr = (byte*)img.MIplImage.ImageData.ToPointer();
            int step = img.MIplImage.WidthStep;

            for (int y = 0; y < h; y++)
            {
                byte* row = basePtr + (y * step);
                int rowOff = y * w;

                for (int x = 0; x < w; x++)
                {
                    byte v = lab[off + rowOff + x];
                    int sv = (int)Math.Round(v * scale);
                    if (sv > 255) sv = 255;
                    row[x] = (byte)sv;
                }
            }
        }

        /// <summary>
        /// Creates a label with an id one above the highest existing id. For example, ids 1, 2 and
        /// 3 give 4, with color from palette index Labels.Count (Magenta for 3 labels).
        /// </summary>
        private void BtnAddLabel_Click(object sender, RoutedEventArgs e)
        {
            byte newId = 1;
            foreach (var l in Labels)
                if (l.Id >= newId) newId = (byte)(l.Id + 1);

            // Just cycle some colors
            var palette = new[] { Colors.Lime, Colors.Orange, Colors.Cyan, Colors.Magenta, Colors.Yellow, Colors.Red, Colors.DodgerBlue };
            var c = palette[(Labels.Count) % palette.Length];

            var def = new LabelDefinition(newId, $"Label {newId}", c);
            Labels.Add(def);
            SelectedLabel = def;
            _overlayRenderer.SetLabelColors(Labels);
            RefreshOverlay();
        }

        /// <summary>
        /// Deletes the selected label along with all its voxels and keyframes, and selects another
        /// label first. At least one label always remains.
        /// </summary>
        private void BtnRemoveLabel_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedLabel == null) return;
            if (Labels.Count <= 1) return; // keep at least one label

            var toRemove = SelectedLabel;

            // pick a fallback label first
            var fallback = Labels.FirstOrDefault(l => l != toRemove) ?? Labels[0];

            byte removedId = toRemove.Id;

            Labels.Remove(toRemove);
            SelectedLabel = fallback;

            // wipe existing voxels + keyframes for removed label
            ClearLabelEverywhere(removedId);

            _overlayRenderer.SetLabelColors(Labels);
            RefreshOverlay();
        }


        // ----------------------------
        // Overlay refresh
        // ----------------------------
        private void RefreshOverlay()
        {
            try
            {
                if (_source == null || _labels == null) return;

              
                _labels.GetSlice(CurrentSlice, out var baseLabels, out int off, out int len);

                byte[] sliceData = new byte[len];
                // A compact copy, because the renderer indexes the labels from 0 and not from an
                // offset.
                Buffer.BlockCopy(baseLabels, off, sliceData, 0, len);

                byte active = SelectedLabel != null ? SelectedLabel.Id : (byte)1;

                _overlayRenderer.SetLabelColors(Labels);

                OverlayBitmap = _overlayRenderer.RenderOverlay(
                    sliceData,
                    _source.Width,
                    _source.Height,
                    activeLabel: active,
                    alpha: 120);
            }
            catch
            {
                // keep UI alive
            }
        }

        // ----------------------------
        // Helpers
        // ----------------------------
        private Image<Gray, byte> GetSlice8(int z)
        {
            if (!_cache.TryGet(z, out var img))
            {
                img = _source.LoadSlice8(z);
                _cache.Put(z, img);
            }
            return img;
        }

        /// <summary>
        /// Raises even values by one. For example, 4 becomes 5 while 5 stays 5.
        /// </summary>
        private static int MakeOdd(int v) => (v % 2 == 0) ? v + 1 : v;
        private static int Clamp255(int v) => Math.Max(0, Math.Min(255, v));

        /// <summary>
        /// Fills enclosed background regions of a 0/255 mask in place. Background reachable from
        /// any border pixel counts as outside, and any inverted pixel still at 255 after the flood
        /// is a hole.
        /// </summary>
        private static void FillHolesInPlace(Mat mask255)
        {
            // --- 1) Invert foreground: holes become foreground candidates
            using var inv = new Mat();
            // The inverted mask turns background and holes into 255 and the shape into 0.
            CvInvoke.BitwiseNot(mask255, inv);

            // --- 2) Floodfill background from outside
            // ff is the inverse inside a one-pixel background frame, so the fill from its corner
            // reaches all background that touches any image border, even when (0,0) is foreground.
            using var ff = new Mat(mask255.Rows + 2, mask255.Cols + 2, DepthType.Cv8U, 1);
            ff.SetTo(new MCvScalar(255));
            // A view sharing ff's buffer, shifted by one row and one column, so that copying into
            // it fills the frame's interior.
            using var ffInner = new Mat(mask255.Rows, mask255.Cols, DepthType.Cv8U, 1, ff.DataPointer + ff.Step + 1, ff.Step);
            inv.CopyTo(ffInner); // must be 8-bit single channel

            // mask must be (rows+2, cols+2), 8-bit, zeros
            using var floodMask = new Mat(ff.Rows + 2, ff.Cols + 2, DepthType.Cv8U, 1);
            // FloodFill requires its mask to be two pixels larger than the image, here relative to
            // the framed Mat.
            floodMask.SetTo(new MCvScalar(0));

            CvInvoke.FloodFill(
                ff,
                floodMask,
                new System.Drawing.Point(0, 0),
                new MCvScalar(0),        // newVal
                out _,
                new MCvScalar(0),        // loDiff
                new MCvScalar(0),        // upDiff
                Emgu.CV.CvEnum.Connectivity.EightConnected,
                Emgu.CV.CvEnum.FloodFillType.Default
            );

            // --- 3) Extract holes: where ff is still 255 => holes
            using var holes = new Mat();
            // After the flood, reachable background is 0 and enclosed background is still 255, so
            // threshold 254 keeps only the holes.
            CvInvoke.Threshold(
                ffInner,
                holes,
                254,
                255,
                Emgu.CV.CvEnum.ThresholdType.Binary
            );

            // --- 4) Return holes to foreground (OR)
            CvInvoke.BitwiseOr(mask255, holes, mask255);
        }

        /// <summary>
        /// Keeps only the N largest connected components; sets everything else to 0.
        /// Uses a fixed stats Mat layout: each stat row is 5 ints.
        /// Index: [x,y,w,h,area]
        /// </summary>
        private static unsafe void KeepLargestComponentsInPlace(Mat mask255, Mat ccLabels, Mat stats, int keepN)
        {
            // Stats rows include background row 0, so a single row means no components.
            int n = stats.Rows;
            if (n <= 1) return;

            // Build list of (id, area) excluding background id=0
            var areas = new List<Tuple<int, int>>();

            byte* basePtr = (byte*)stats.DataPointer.ToPointer();
            int step = stats.Step;

            for (int id = 1; id < n; id++)
            {
                int* row = (int*)(basePtr + (id * step));
                int area = row[4];
                areas.Add(Tuple.Create(id, area));
            }

            // Select top keepN by area
            var keep = new HashSet<int>(
                areas.OrderByDescending(t => t.Item2)
                     .Take(keepN)
                     .Select(t => t.Item1)
            );

            // Raster pass: keep only labels in "keep"
            using (var newMask = new Mat(mask255.Size, DepthType.Cv8U, 1))
            {
                newMask.SetTo(new MCvScalar(0));

                byte* cBase = (byte*)ccLabels.DataPointer.ToPointer();
                int cStep = ccLabels.Step;

                byte* oBase = (byte*)newMask.DataPointer.ToPointer();
                int oStep = newMask.Step;

                int cols = mask255.Cols;
                int rows = mask255.Rows;

                for (int y = 0; y < rows; y++)
                {
                    int* cRow = (int*)(cBase + (y * cStep));
                    byte* oRow = oBase + (y * oStep);

                    for (int x = 0; x < cols; x++)
                    {
                        int id = cRow[x];
                        // Background id 0 is never kept, even if it somehow ends up in the keep
                        // set.
                        oRow[x] = (keep.Contains(id) && id > 0) ? (byte)255 : (byte)0;
                    }
                }

                newMask.CopyTo(mask255);
            }
        }

        /// <summary>
        /// Reads the Int32 component id at (x, y) without bounds checks, so the caller must pass
        /// coordinates inside the Mat.
        /// </summary>
        private static unsafe int GetLabelAt(Mat labelMat, int x, int y)
        {
            byte* basePtr = (byte*)labelMat.DataPointer.ToPointer();
            int step = labelMat.Step;
            int* row = (int*)(basePtr + y * step);
            return row[x];
        }

        // Applies a binary 255 mask into the shared label volume by writing the labelId.
        // This is fast enough for interactive use (per-slice), and your B/W exports will match this slice.
        private unsafe void ApplyBinaryMaskToLabelVolume(Mat mask255, int z, byte labelId)
        {
            // The mask must match the volume's width and height, because the loops run over the
            // volume size and step through mask rows by the Mat's stride.
            _labels.GetSlice(z, out byte[] data, out int off, out int _);

            byte* mBase = (byte*)mask255.DataPointer.ToPointer();
            int mStep = mask255.Step;

            for (int y = 0; y < _labels.Height; y++)
            {
                byte* mRow = mBase + (y * mStep);
                int rowOff = y * _labels.Width;

                for (int x = 0; x < _labels.Width; x++)
                {
                    // Only mask pixels write; zero pixels leave the voxel's existing label as it
                    // is.
                    if (mRow[x] != 0)
                        data[off + rowOff + x] = labelId;
                }
            }
        }

        /// <summary>
        /// Writes labelId into the voxels whose component id is in the selected set; the label Mat
        /// must be Int32 and of the volume's size.
        /// </summary>
        private unsafe void ApplySelectedComponentsToLabelVolume(Mat ccLabels, HashSet<int> selected, int z, byte labelId)
        {
            _labels.GetSlice(z, out byte[] data, out int off, out int _);

            byte* cBase = (byte*)ccLabels.DataPointer.ToPointer();
            int cStep = ccLabels.Step;

            // ccLabels is Int32 per pixel
            for (int y = 0; y < _labels.Height; y++)
            {
                int* cRow = (int*)(cBase + (y * cStep));
                int rowOff = y * _labels.Width;

                for (int x = 0; x < _labels.Width; x++)
                {
                    int id = cRow[x];
                    if (id <= 0) continue; // background
                    if (selected.Contains(id))
                        data[off + rowOff + x] = labelId;
                }
            }
        }

        /// <summary>
        /// Builds a new 0/255 mask of one label on one slice, which the caller owns and must
        /// dispose.
        /// </summary>
        private unsafe Mat ExtractBinaryMask(int z, byte labelId)
        {
            _labels.GetSlice(z, out byte[] data, out int off, out int _);

            Mat mask = new Mat(_labels.Height, _labels.Width, DepthType.Cv8U, 1);
            byte* mBase = (byte*)mask.DataPointer.ToPointer();
            int mStep = mask.Step;

            for (int y = 0; y < _labels.Height; y++)
            {
                byte* mRow = mBase + (y * mStep);
                int rowOff = y * _labels.Width;

                for (int x = 0; x < _labels.Width; x++)
                    mRow[x] = (data[off + rowOff + x] == labelId) ? (byte)255 : (byte)0;
            }

            return mask;
        }

        /// <summary>
        /// Returns a 32-bit float map that is positive inside the mask and negative outside, with
        /// the distance to the shape's boundary as its magnitude.
        /// </summary>
        private static Mat ComputeSignedDistance(Mat mask255)
        {
            using var dIn = new Mat();
            using var inv = new Mat();
            using var dOut = new Mat();

            // distance to background
            CvInvoke.DistanceTransform(mask255, dIn, null,
           Emgu.CV.CvEnum.DistType.L2,
           3,
           Emgu.CV.CvEnum.DistLabelType.CComp);

            // distance to foreground (invert)
            CvInvoke.BitwiseNot(mask255, inv);
            CvInvoke.DistanceTransform(inv, dOut, null,
          Emgu.CV.CvEnum.DistType.L2,
          3,
          Emgu.CV.CvEnum.DistLabelType.CComp);

            // signed = inside - outside
            Mat signed = new Mat(mask255.Rows, mask255.Cols, DepthType.Cv32F, 1);
            // Worked example: a pixel 3 px inside the shape has dIn 3 and dOut 0, giving +3; a
            // pixel 2 px outside gives 0 - 2 = -2.
            CvInvoke.Subtract(dIn, dOut, signed, null, Emgu.CV.CvEnum.DepthType.Default);
            return signed;
        }

        // -------- INotifyPropertyChanged --------
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged for the bindings; every notifying setter in the window calls it.
        /// </summary>
        private void On(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private void ChromelessWindow_Closing(object sender, CancelEventArgs e)
        {

        }

        // ----------------------------
        // Data model: label definition
        // ----------------------------
        public sealed class LabelDefinition : INotifyPropertyChanged
        {
            /// <summary>
            /// A byte id, because it is the value written into voxels; 0 is reserved for
            /// unlabelled.
            /// </summary>
            public byte Id { get; }
            private string _name;
            public string Name { get => _name; set { if (_name == value) return; _name = value; OnPropertyChanged(nameof(Name)); } }

            private Color _color;
            public Color Color
            {
                get => _color;
                // Changing the color also notifies Brush, because Brush is derived from it.
                set { if (_color == value) return; _color = value; OnPropertyChanged(nameof(Color)); OnPropertyChanged(nameof(Brush)); }
            }

            /// <summary>
            /// A new brush is created on each read, so bindings pick up color changes after the
            /// notification.
            /// </summary>
            public System.Windows.Media.Brush Brush => new System.Windows.Media.SolidColorBrush(Color);

            public LabelDefinition(byte id, string name, Color color)
            {
                Id = id;
                _name = name;
                _color = color;
            }

            public event PropertyChangedEventHandler PropertyChanged;
            private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        // ----------------------------
        // Data model: keyframe
        // ----------------------------
        public sealed class Keyframe
        {
            /// <summary>
            /// A label's mask on one slice, taken when the keyframe was added. Later edits to the
            /// volume do not change it.
            /// </summary>
            public int Slice { get; }
            public byte LabelId { get; }
            public string LabelName { get; }
            public Mat Mask { get; }

            public string Display => $"Label {LabelId} ({LabelName}) @ slice {Slice}";

            public Keyframe(int slice, byte labelId, string labelName, Mat mask)
            {
                Slice = slice;
                LabelId = labelId;
                LabelName = labelName;
                Mask = mask;
            }
        }

        // -------------------------
        // Image source abstraction
        // -------------------------
        private interface IImageStackSource
        {
            /// <summary>
            /// The stack as the window sees it: same-sized 8-bit grayscale slices addressed by
            /// index 0..Count-1.
            /// </summary>
            int Count { get; }
            int Width { get; }
            int Height { get; }
            Image<Gray, byte> LoadSlice8(int z);
            string Describe();
        }

        /// <summary>
        /// Treats every supported image in a folder, sorted by file name, as one slice of a stack,
        /// and records where the picked file falls.
        /// </summary>
        private sealed class FileListStackSource : IImageStackSource
        {
            private readonly string[] _files;
            public int Count => _files.Length;
            public int Width { get; }
            public int Height { get; }
            public string FolderPath { get; }

            public int StartIndex { get; }

            public FileListStackSource(string selectedFilePath)
            {
                if (string.IsNullOrWhiteSpace(selectedFilePath) || !File.Exists(selectedFilePath))
                    throw new FileNotFoundException("Selected image not found.", selectedFilePath);

                FolderPath = Path.GetDirectoryName(selectedFilePath) ?? "";
                var exts = new[] { ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp" };

                // Names are compared as plain text without case, so "img10" sorts before "img2"
                // unless numbers are zero-padded.
                _files = Directory.EnumerateFiles(FolderPath)
                                  .Where(f => exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
                                  .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                                  .ToArray();

                if (_files.Length == 0)
                    throw new InvalidOperationException("No images found in folder.");

                // Find the actual selected file within the folder list
                StartIndex = Array.FindIndex(_files, f => string.Equals(f, selectedFilePath, StringComparison.OrdinalIgnoreCase));
                // If the picked file is not found in the list, loading starts at slice 0.
                if (StartIndex < 0) StartIndex = 0;

                // Width and height come from the first file. LoadSlice8 rejects any later slice of
                // a different size.
                using (var img = new Image<Gray, byte>(_files[0]))
                {
                    Width = img.Width;
                    Height = img.Height;
                }
            }

            public Image<Gray, byte> LoadSlice8(int z)
            {
                if (z < 0 || z >= _files.Length) throw new ArgumentOutOfRangeException(nameof(z));
                var img = new Image<Gray, byte>(_files[z]);
                // A size mismatch throws when the slice is loaded; the error reaches whichever
                // handler loaded it.
                if (img.Width != Width || img.Height != Height)
                    throw new InvalidOperationException($"Slice size mismatch at z={z}: {img.Width}x{img.Height} expected {Width}x{Height}");
                return img;
            }

            public string Describe() => $"Image stack: {FolderPath} ({Count} slices, {Width}x{Height})";
        }

        // -------------------------
        // CPU label volume (byte labels)
        // -------------------------
        private  sealed class LabelVolume
        {
            /// <summary>
            /// A flat byte array in z-major then row-major order. For example, voxel (x=3, y=2,
            /// z=1) in a 10×10 volume is at index 100 + 20 + 3 = 123.
            /// </summary>
            public int Width { get; }
            public int Height { get; }
            public int Depth { get; }
            public byte[] Data { get; }

            public LabelVolume(int w, int h, int d)
            {
                Width = w; Height = h; Depth = d;
                Data = new byte[w * h * d];
            }

            /// <summary>
            /// Returns the whole shared array and the slice's offset and length rather than a copy,
            /// so writes through it change the volume directly.
            /// </summary>
            public void GetSlice(int z, out byte[] data, out int offset, out int length)
            {
                int pixels = Width * Height;
                data = Data;
                offset = z * pixels;
                length = pixels;
            }
        }

        // -------------------------
        // Cache for speed (LRU)
        // -------------------------
        private sealed class SliceCache : IDisposable
        {
            /// <summary>
            /// An LRU cache of decoded slices. It owns the images it holds and disposes them on
            /// eviction, replacement or Dispose.
            /// </summary>
            private readonly int _capacity;
            private readonly Dictionary<int, LinkedListNode<Tuple<int, Image<Gray, byte>>>> _map = new();
            private readonly LinkedList<Tuple<int, Image<Gray, byte>>> _lru = new();

            /// <summary>
            /// The capacity is at least 2, so that adding a slice never evicts the only entry.
            /// </summary>
            public SliceCache(int capacity) { _capacity = Math.Max(2, capacity); }

            public bool TryGet(int z, out Image<Gray, byte> img)
            {
                // A hit moves the entry to the front, so it becomes the last one to be evicted.
                if (_map.TryGetValue(z, out var node))
                {
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                    img = node.Value.Item2;
                    return true;
                }
                img = null; return false;
            }

            public void Put(int z, Image<Gray, byte> img)
            {
                if (_map.TryGetValue(z, out var node))
                {
                    // Replacing a slice disposes the image that was cached for it.
                    node.Value.Item2?.Dispose();
                    node.Value = Tuple.Create(z, img);
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                    return;
                }

                var newNode = new LinkedListNode<Tuple<int, Image<Gray, byte>>>(Tuple.Create(z, img));
                _lru.AddFirst(newNode);
                _map[z] = newNode;

                // Only one entry is evicted per Put, since each Put adds at most one entry.
                if (_map.Count > _capacity)
                {
                    var last = _lru.Last;
                    _lru.RemoveLast();
                    _map.Remove(last.Value.Item1);
                    last.Value.Item2?.Dispose();
                }
            }

            public void Dispose()
            {
                foreach (var n in _map.Values) n.Value.Item2?.Dispose();
                _map.Clear();
                _lru.Clear();
            }
        }

        // -------------------------
        // WPF conversions
        // -------------------------
        private static class WpfBitmap
        {
            /// <summary>
            /// Copies the image row by row into a Gray8 bitmap, because the image rows and the
            /// bitmap rows can be padded to different strides.
            /// </summary>
            public static unsafe WriteableBitmap ToWriteableBitmap(Image<Gray, byte> img)
            {
                int w = img.Width, h = img.Height;
                var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Gray8, null);
                wb.Lock();
                try
                {
                    byte* src = (byte*)img.MIplImage.ImageData.ToPointer();
                    int srcStep = img.MIplImage.WidthStep;

                    byte* dst = (byte*)wb.BackBuffer.ToPointer();
                    int dstStride = wb.BackBufferStride;

                    for (int y = 0; y < h; y++)
                        Buffer.MemoryCopy(src + y * srcStep, dst + y * dstStride, dstStride, w);

                    wb.AddDirtyRect(new Int32Rect(0, 0, w, h));
                }
                finally { wb.Unlock(); }

                return wb;
            }
        }

        // -------------------------
        // Color overlay renderer (indexed -> BGRA32)
        // -------------------------
        private sealed class LabelOverlayRenderer
        {
            private readonly Dictionary<byte, Color> _colors = new();

            /// <summary>
            /// Rebuilds the map from the given labels, so colors of removed labels are dropped.
            /// </summary>
            public void SetLabelColors(IEnumerable<LabelDefinition> defs)
            {
                _colors.Clear();
                foreach (var d in defs) _colors[d.Id] = d.Color;
            }

            /// <summary>
            /// Maps each label id to its color, making 0 transparent. Ids with no defined color are
            /// drawn magenta.
            /// </summary>
            public unsafe WriteableBitmap RenderOverlay(byte[] labels, int width, int height, byte activeLabel, byte alpha)
            {
                // alpha: 0..255 for non-active, active gets a little stronger
                var wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                wb.Lock();
                try
                {
                    byte* basePtr = (byte*)wb.BackBuffer.ToPointer();
                    int stride = wb.BackBufferStride;

                    int idx = 0;
                    for (int y = 0; y < height; y++)
                    {
                        byte* row = basePtr + y * stride;
                        for (int x = 0; x < width; x++)
                        {
                            byte id = labels[idx];

                            int o = x * 4;
                            if (id == 0)
                            {
                                row[o + 3] = 0; // transparent
                            }
                            else
                            {
                                Color c;
                                if (!_colors.TryGetValue(id, out c))
                                    c = Colors.Magenta;

                                row[o + 0] = c.B;
                                row[o + 1] = c.G;
                                row[o + 2] = c.R;
                                // The active label gets 60 more alpha, up to 255. For example,
                                // alpha 120 gives 180 for the active label.
                                row[o + 3] = (id == activeLabel) ? (byte)Math.Min(255, alpha + 60) : alpha;
                            }

                            idx++;
                        }
                    }

                    wb.AddDirtyRect(new Int32Rect(0, 0, width, height));
                }
                finally { wb.Unlock(); }

                return wb;
            }
        }

        private static class ThresholdPreviewRenderer
        {
            /// <summary>
            /// Draws mask pixels in cyan and pixels of selected components in yellow, and makes
            /// everything else transparent. A null ccLabels draws the whole mask in cyan.
            /// </summary>
            public static unsafe WriteableBitmap ToOverlay(Mat mask255, Mat ccLabels, HashSet<int> selectedIds, byte alphaMask, byte alphaSelected)
            {
                int w = mask255.Cols;
                int h = mask255.Rows;

                var wb = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
                wb.Lock();
                try
                {
                    byte* maskBase = (byte*)mask255.DataPointer.ToPointer();
                    int maskStep = mask255.Step;

                    byte* ccBase = (ccLabels == null) ? null : (byte*)ccLabels.DataPointer.ToPointer();
                    int ccStep = (ccLabels == null) ? 0 : ccLabels.Step;

                    byte* basePtr = (byte*)wb.BackBuffer.ToPointer();
                    int stride = wb.BackBufferStride;

                    for (int y = 0; y < h; y++)
                    {
                        byte* maskRow = maskBase + y * maskStep;
                        int* ccRow = (ccBase == null) ? null : (int*)(ccBase + y * ccStep);
                        byte* row = basePtr + y * stride;

                        for (int x = 0; x < w; x++)
                        {
                            int off = x * 4; // BGRA

                            if (maskRow[x] == 0)
                            {
                                row[off + 3] = 0; // transparent
                                continue;
                            }

                            bool isSelected = false;
                            if (ccRow != null)
                            {
                                int id = ccRow[x];
                                if (id > 0 && selectedIds != null && selectedIds.Contains(id))
                                    isSelected = true;
                            }

                            if (isSelected)
                            {
                                // Yellow
                                row[off + 0] = 0;
                                row[off + 1] = 255;
                                row[off + 2] = 255;
                                row[off + 3] = alphaSelected;
                            }
                            else
                            {
                                // Cyan mask
                                row[off + 0] = 255;
                                row[off + 1] = 255;
                                row[off + 2] = 0;
                                row[off + 3] = alphaMask;
                            }
                        }
                    }

                    wb.AddDirtyRect(new Int32Rect(0, 0, w, h));
                }
                finally { wb.Unlock(); }

                return wb;
            }
        }
        /// <summary>
        /// Writes 255 where the slice holds the label and 0 elsewhere, into a w×h grayscale image
        /// saved to the given path.
        /// </summary>
        private static unsafe void WriteSelectedLabelMaskPng(string filePath, byte[] lab, int off, int w, int h, byte labelId)
        {
            using var gray = new Image<Gray, byte>(w, h);

            byte* basePtr = (byte*)gray.MIplImage.ImageData.ToPointer();
            int step = gray.MIplImage.WidthStep;

            for (int y = 0; y < h; y++)
            {
                byte* row = basePtr + (y * step);
                int rowOff = y * w;

                for (int x = 0; x < w; x++)
                {
                    row[x] = (lab[off + rowOff + x] == labelId) ? (byte)255 : (byte)0;
                }
            }

            // The image format follows the file's extension; the callers pass .png names.
            gray.Save(filePath);
        }
    }
}
