/*
 * Declares the main window's shared state: view models, VTK pipeline objects and lights, camera
 * presets and crop bounds, export and stamp-preview progress, live-folder watching, and
 * cancellation sources. The field initializers set the starting defaults, such as greyscale
 * colours, three-point lighting, High quality, composite volume rendering and a 25 fps export.
 * Several fields declared here with initializers are replaced in the constructor. Others, such as
 * the VTK lights, slice actors and reslicers, are left unset here and stay null until some code
 * assigns them.
 */
using Kitware.VTK;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;
using System.Windows.Threading;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventHandler = System.Windows.Input.MouseEventHandler;
using MouseWheelEventHandler = System.Windows.Input.MouseWheelEventHandler;

namespace _3D_Viewer_V2
{
    public partial class MainWindow
    {
        public System.Collections.ObjectModel.ObservableCollection<Stamp> Stamps { get; set; }

        private string _currentColourPreset = "Greyscale";
        private string _currentLightingPreset = "ThreePoint";
        /// <summary>
        /// readonly still allows the constructor to assign it, and the constructor replaces this
        /// initial instance with a new one.
        /// </summary>
        private readonly VolumeMetadataViewModel _volumeMetadata = new VolumeMetadataViewModel();

        private string Filename = "";

        /// <summary>
        /// Line actors and label followers are each keyed by Guid. A vtkFollower keeps turning to
        /// face the active camera.
        /// </summary>
        private System.Collections.Generic.Dictionary<Guid, vtkActor> _lineActors = new System.Collections.Generic.Dictionary<Guid, vtkActor>();
        private System.Collections.Generic.Dictionary<Guid, vtkFollower> _labelActors = new System.Collections.Generic.Dictionary<Guid, vtkFollower>();

        private Measurement _activeMeasurement = null;
        private bool _isCreating = false;
        private bool _isMirroredZ = false;
        /// <summary>
        /// This is created with new rather than VTK's New() factory.
        /// </summary>
        private vtkLegendScaleActor _screenScaleBar = new vtkLegendScaleActor();
        private bool _outerSurfaceDirty = true;

        private StlPreset _stlPreset = StlPreset.Standard;
        private int _stlMaxTriangles = 500000;
        private double _surfaceDetail = 0.500;

        private readonly StlExportSettings _defaultStlSettings = new StlExportSettings();
        private StlExportSettings? _activeStlSettings = null;
        private StlExportSettings? _customStlSettings = null;
        private string _lastNonCustomPresetName = "Fast";

        private RenderMode _renderMode = RenderMode.VolumeComposite;

        /// <summary>
        /// Get-only and observable, so bindings see items added and removed. The quality and
        /// lighting helpers iterate it and skip entries that are null or have no mapper or
        /// property.
        /// </summary>
        public ObservableCollection<VolumeLayer> Layers { get; } = new ObservableCollection<VolumeLayer>();

        /// <summary>
        /// "High" has no case of its own in ApplyQualityToMapper, so it takes the default branch:
        /// 0.75 sample multiplier, 0.90 image sample, and a fixed distance.
        /// </summary>
        private string _currentQualityPreset = "High";
        private string _currentInteractionQualityPreset = "Balanced";

        private vtkPlanes _sharedClipPlanes = vtkPlanes.New();

        /// <summary>
        /// These pending values stay null or false while nothing is waiting to be reapplied.
        /// </summary>
        private CameraState? _pendingCameraRestore = null;
        private vtkMatrix4x4? _pendingVolumeOrientationMatrix = null;
        private string? _pendingCameraPresetAfterReload = null;
        private bool _pendingRestoreCrop = false;
        /// <summary>
        /// BtnLoadROI_Click requires this to point at an existing file, and uses its folder as the
        /// image source.
        /// </summary>
        private string currentLoadedPath = null;

        /// <summary>
        /// Keys match regardless of case. Direction vectors are not unit length; for example,
        /// Iso_Center is (1,1,1). The side views use +Z as up, while Top and Bottom use +Y, because
        /// an up vector parallel to the view direction would be degenerate. Only the iso views set
        /// a DistanceFactor, of 2.0.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, CameraPreset> _cameraPresets =
    new System.Collections.Generic.Dictionary<string, CameraPreset>(StringComparer.OrdinalIgnoreCase)
{
    ["Front"] = new CameraPreset { Id = "Front", Direction = new[] { 0.0, 1.0, 0.0 }, Up = new[] { 0.0, 0.0, 1.0 } },
    ["Back"] = new CameraPreset { Id = "Back", Direction = new[] { 0.0, -1.0, 0.0 }, Up = new[] { 0.0, 0.0, 1.0 } },
    ["Left"] = new CameraPreset { Id = "Left", Direction = new[] { -1.0, 0.0, 0.0 }, Up = new[] { 0.0, 0.0, 1.0 } },
    ["Right"] = new CameraPreset { Id = "Right", Direction = new[] { 1.0, 0.0, 0.0 }, Up = new[] { 0.0, 0.0, 1.0 } },

    ["Top"] = new CameraPreset { Id = "Top", Direction = new[] { 0.0, 0.0, 1.0 }, Up = new[] { 0.0, 1.0, 0.0 } },
    ["Bottom"] = new CameraPreset { Id = "Bottom", Direction = new[] { 0.0, 0.0, -1.0 }, Up = new[] { 0.0, 1.0, 0.0 } },

    ["Iso_Top"] = new CameraPreset { Id = "Iso_Top", Direction = new[] { 0.0, 0.8, 1.0 }, Up = new[] { 0.0, 1.0, 0.0 }, DistanceFactor = 2.0 },
    ["Iso_Center"] = new CameraPreset { Id = "Iso_Center", Direction = new[] { 1.0, 1.0, 1.0 }, Up = new[] { 0.0, 0.0, 1.0 }, DistanceFactor = 2.0 },
    ["Iso_Bottom"] = new CameraPreset { Id = "Iso_Bottom", Direction = new[] { 0.0, -0.8, -1.0 }, Up = new[] { 0.0, 1.0, 0.0 }, DistanceFactor = 2.0 },
};

        private string _currentBackColourPreset = "Black";
        private double _opacityBoost = 1.0;
        private double _solidity = 1.0;

        private bool _exportFramesEnabled = false;
        private string _exportFramesFolder = "";
        private bool _exportFramesTransparent = false;
        /// <summary>
        /// Transparency tolerance for exported frames, starting at 10.
        /// </summary>
        private int _exportFramesTransparencyTol = 10;

        private int _stampPreviewFrameIndex = 0;
        private int _stampPreviewTotalFrames = 0;
        private bool _stampPreviewIsPlaying = false;

        /// <summary>
        /// Export frame rate and size. The size starts at 0×0, and the rate of 25 matches
        /// StampVideoFps.
        /// </summary>
        private int _exportFps = 25;
        private int _exportWidth = 0;
        private int _exportHeight = 0;

        private bool _isExporting = false;

        private vtkTransform _orientationTransform = vtkTransform.New();

        private bool _lockCurrentMeasurementToPlane = false;
        private PlaneLock? _currentPlaneLock = null;

        private MeasurementPlane _lastCropPlane = MeasurementPlane.XY;
        private bool _lastCropUseMinSide = false;

        public MeasurementsViewModel MeasurementsVM { get; set; } = new MeasurementsViewModel();

        private bool _startModePromptShown = false;

        private bool _useNegativePlaneSide = false;

        private bool _showMeasurementLabels = true;
        private bool _measurementsInMillimetres = true;
        private bool _enableWindowLevel = true;

        /// <summary>
        /// Per-segment progress for the stamp preview: the current stamp pair, the position within
        /// the segment, and how its frames divide between movement and orbit.
        /// </summary>
        private int _stampPreviewSegmentIndex = 0;
        private int _stampPreviewFrameInSegment = 0;
        private int _stampPreviewSegmentTotalFrames = 0;
        private int _stampPreviewSegmentMoveFrames = 0;
        private int _stampPreviewSegmentOrbitFrames = 0;
        private bool _stampPreviewSegHasMovement = false;
        private bool _stampPreviewSegHasRotation = false;

        private List<vtkVolume> _fastPreviewHiddenVolumes = new List<vtkVolume>();
        private bool _fastPreviewEnabled = false;

        /// <summary>
        /// volatile so that reads and writes from different threads see the current value without a
        /// lock.
        /// </summary>
        private volatile bool _liveRunning = false;
        private string? _liveFolder = null;
        private int _liveLastRenderedFileCount = 0;
        private int _liveLastSeenFileCount = 0;
        private bool _liveSettingsDirty = false;

        /// <summary>
        /// The previous CPU-time sample and the time it was taken. DateTime.MinValue means no
        /// sample has been taken yet.
        /// </summary>
        private TimeSpan _lastCpuTime = TimeSpan.Zero;
        private DateTime _lastCpuSampleUtc = DateTime.MinValue;

        private string _lastFolder = null;
        private LoadConfig _lastLoadConfig = null;
        private int _lastRenderedFileCount = 0;

        private vtkImageData? _currentBaseVolumeImage = null;

        /// <summary>
        /// Set by Cancel together with cancelling _exportCts.
        /// </summary>
        private bool _exportCancelRequested = false;

        /// <summary>
        /// Transfer functions for scalar opacity, gradient opacity and colour.
        /// ApplyAutoLightingDefaults rewrites _gradOpacity only when it is not null.
        /// </summary>
        private vtkPiecewiseFunction _opacity;
        private vtkPiecewiseFunction _gradOpacity;
        private vtkPiecewiseFunction _opacityBase;
        private vtkPiecewiseFunction volumeScalarOpacity;
        private vtkColorTransferFunction _color;

        private vtkLight _keyLight;
        private vtkLight _fillLight;
        private vtkLight _rimLight;
        private vtkLight _headlight;

        private vtkActor _scaleBarActor;
        private vtkFollower _scaleBarLabel;

        /// <summary>
        /// Three image actors, each fed by its own reslice.
        /// </summary>
        private vtkAssembly _xyzAssembly;
        private vtkImageActor _actorXY;
        private vtkImageActor _actorXZ;
        private vtkImageActor _actorYZ;
        private vtkImageReslice _resliceXY;
        private vtkImageReslice _resliceXZ;
        private vtkImageReslice _resliceYZ;

        /// <summary>
        /// NaN until a crop has been applied.
        /// </summary>
        private double _cropXMinWorld = double.NaN;
        private double _cropXMaxWorld = double.NaN;
        private double _cropYMinWorld = double.NaN;
        private double _cropYMaxWorld = double.NaN;
        private double _cropZMinWorld = double.NaN;
        private double _cropZMaxWorld = double.NaN;

        private double _rotX = 0.0;
        private double _rotY = 0.0;
        private double _rotZ = 0.0;
        private double[] _volumeCenter;
        private vtkTransform _baseTransform;
        /// <summary>
        /// Set to a fresh identity matrix in the constructor.
        /// </summary>
        private vtkMatrix4x4 _volumeOrientationMatrix;

        private vtkOrientationMarkerWidget _orientationWidget;
        private vtkAnnotatedCubeActor _cubeActor;
        /// <summary>
        /// Created in the constructor with pick-from-list enabled, so only props added to its list
        /// can be picked.
        /// </summary>
        private vtkCellPicker _picker;
        private vtkPolyDataNormals _surfaceNormals;

        private vtkActor _drawPlaneActor;
        private vtkActor _measurementPlaneActor;
        private vtkActor _previewMarkerActor;
        private vtkActor _fastPreviewBoxActor;
        private vtkPlaneSource _drawPlaneSource;
        private vtkPlaneSource _measurementPlaneSource;
        private vtkSphereSource _previewMarkerSource;

        /// <summary>
        /// The constructor creates _stampPreviewTimer with a tick of about 33 ms and attaches its
        /// tick handler.
        /// </summary>
        private DispatcherTimer _stampPreviewTimer;
        private DispatcherTimer _liveDebounceTimer;
        private DispatcherTimer _resourceTimer;
        private FileSystemWatcher _liveWatcher;
        private CancellationTokenSource _liveRenderCts;
        /// <summary>
        /// _importCts starts as a live source, not null.
        /// </summary>
        private CancellationTokenSource _importCts = new CancellationTokenSource();
        private int _importJobId = 0;

        private List<Stamp> _stampPreviewStamps;
        private Stamp _stampPreviewSegA;
        private Stamp _stampPreviewSegB;
        private double[] _previewOrbitAxis;
        private double[] _previewOrbitBaseDir;
        private double[] _previewOrbitBaseFocal;
        private double[] _previewOrbitBaseUp;
        /// <summary>
        /// A sign multiplier of ±1 on the preview orbit angle.
        /// </summary>
        private double _previewOrbitAngleSign = 1.0;

        /// <summary>
        /// Starts false.
        /// </summary>
        private bool _wlReady = false;
        private LoadConfig _selectedLayerSnapshot;

        /// <summary>
        /// Degrees of one full orbit of a rotating stamp segment.
        /// </summary>
        private const double StampTotalOrbitAngle = 360.0;
        /// <summary>
        /// The stamp video rate, equal to the default _exportFps of 25.
        /// </summary>
        private const double StampVideoFps = 25.0;
    }
}
