// Stand-in for VTK (ActiViz .NET, VTK 5 API): filters and sources. They keep their settings.
// vtkImageShiftScale, vtkExtractVOI and vtkImageAppend compute their output; any other filter hands
// its input on unchanged where input and output are the same kind of data, else its output stays
// empty.
using System;

namespace Kitware.VTK
{
    public class vtkImageShiftScale : vtkImageAlgorithm
    {
        private double _shift;
        private double _scale = 1;
        private int _outputScalarType = -1;
        private int _clampOverflow;

        public static vtkImageShiftScale New() => new vtkImageShiftScale();

        public void SetShift(double shift) => _shift = shift;
        public void SetScale(double scale) => _scale = scale;
        public void SetOutputScalarTypeToUnsignedChar() => _outputScalarType = vtkImageData.VTK_UNSIGNED_CHAR;
        public void SetOutputScalarTypeToUnsignedShort() => _outputScalarType = vtkImageData.VTK_UNSIGNED_SHORT;
        /// <summary>
        /// Clamping is not optional here, because SetValue clamps every value whether or not this
        /// was called. VTK without ClampOverflow converts out-of-range values without clamping
        /// them.
        /// </summary>
        public void ClampOverflowOn() => _clampOverflow = 1;

        // Each input value v becomes (v + shift) * scale, stored as the output scalar type that was
        // set, else as the input's, and clamped to that type's range.
        protected override void RequestData()
        {
            vtkImageData output = GetOutput();
            vtkImageData input = GetInputData(0) as vtkImageData;
            if (input == null) return;
            output.ShallowCopy(input);
            if (_outputScalarType >= 0) output.SetScalarType(_outputScalarType);
            output.AllocateScalars();
            long n = input.GetNumberOfPoints() * input.GetNumberOfScalarComponents();
            for (long i = 0; i < n; i++) output.SetValue(i, (input.GetValue(i) + _shift) * _scale);
        }
    }

    public class vtkImageCast : vtkImageAlgorithm
    {
        /// <summary>
        /// The type is only kept, and the output keeps the input's scalar type. VTK converts to
        /// this type, which is float unless set.
        /// </summary>
        private int _outputScalarType = vtkImageData.VTK_FLOAT;

        public static vtkImageCast New() => new vtkImageCast();

        public void SetOutputScalarTypeToUnsignedChar() => _outputScalarType = vtkImageData.VTK_UNSIGNED_CHAR;
    }

    /// <summary>
    /// The output is the input unchanged, whatever these settings. VTK sets values inside the range
    /// to InValue and values outside it to OutValue once those are set.
    /// </summary>
    public class vtkImageThreshold : vtkImageAlgorithm
    {
        private double _lower = double.MinValue;
        private double _upper = double.MaxValue;
        private double _inValue;
        private double _outValue;
        private int _outputScalarType = -1;

        public static vtkImageThreshold New() => new vtkImageThreshold();

        public void ThresholdByUpper(double thresh)
        {
            _lower = thresh;
            _upper = double.MaxValue;
        }

        public void ThresholdByLower(double thresh)
        {
            _lower = double.MinValue;
            _upper = thresh;
        }

        public void SetInValue(double v) => _inValue = v;
        public void SetOutValue(double v) => _outValue = v;
        public void SetOutputScalarTypeToUnsignedChar() => _outputScalarType = vtkImageData.VTK_UNSIGNED_CHAR;
    }

    /// <summary>
    /// The output is the input image, not a histogram. VTK gives one bin per component-extent step,
    /// which is 256 bins from 0 in steps of 1 at these defaults.
    /// </summary>
    public class vtkImageAccumulate : vtkImageAlgorithm
    {
        private int[] _componentExtent = { 0, 255, 0, 0, 0, 0 };
        private double[] _componentOrigin = { 0, 0, 0 };
        private double[] _componentSpacing = { 1, 1, 1 };

        public static vtkImageAccumulate New() => new vtkImageAccumulate();

        public void SetComponentExtent(int x0, int x1, int y0, int y1, int z0, int z1) => _componentExtent = new[] { x0, x1, y0, y1, z0, z1 };
        public void SetComponentOrigin(double x, double y, double z) => _componentOrigin = new[] { x, y, z };
        public void SetComponentSpacing(double x, double y, double z) => _componentSpacing = new[] { x, y, z };
    }

    /// <summary>
    /// The output keeps the input's extent, origin and spacing, and the axes, transform and output
    /// extent set here change nothing. VTK resamples the input onto them.
    /// </summary>
    public class vtkImageReslice : vtkImageAlgorithm
    {
        private vtkMatrix4x4 _resliceAxes;
        private vtkTransform _resliceTransform;
        private int _interpolationMode;
        private int _outputDimensionality = 3;
        private int[] _outputExtent;
        private double[] _outputOrigin;
        private double[] _outputSpacing;
        private double _backgroundLevel;
        private int _autoCropOutput;

        public static vtkImageReslice New() => new vtkImageReslice();

        public void SetResliceAxes(vtkMatrix4x4 axes) => _resliceAxes = axes;
        public void SetResliceTransform(vtkTransform t) => _resliceTransform = t;
        public void SetInterpolationModeToLinear() => _interpolationMode = 1;
        public void SetOutputDimensionality(int n) => _outputDimensionality = n;
        public void SetOutputExtent(int x0, int x1, int y0, int y1, int z0, int z1) => _outputExtent = new[] { x0, x1, y0, y1, z0, z1 };
        public void SetOutputOrigin(double x, double y, double z) => _outputOrigin = new[] { x, y, z };
        public void SetOutputSpacing(double x, double y, double z) => _outputSpacing = new[] { x, y, z };
        public void SetBackgroundLevel(double level) => _backgroundLevel = level;
        public void AutoCropOutputOff() => _autoCropOutput = 0;
    }

    public class vtkImageMedian3D : vtkImageAlgorithm
    {
        private int[] _kernelSize = { 1, 1, 1 };

        public static vtkImageMedian3D New() => new vtkImageMedian3D();

        public void SetKernelSize(int x, int y, int z) => _kernelSize = new[] { x, y, z };
    }

    public class vtkImageGaussianSmooth : vtkImageAlgorithm
    {
        private double[] _standardDeviations = { 2, 2, 2 };

        public static vtkImageGaussianSmooth New() => new vtkImageGaussianSmooth();

        public void SetStandardDeviations(double x, double y, double z) => _standardDeviations = new[] { x, y, z };
    }

    /// <summary>
    /// The output keeps the input's dimensions. VTK divides them by the shrink factors, so an
    /// extent of 0 to 255 shrunk by 2 gives 128 samples.
    /// </summary>
    public class vtkImageShrink3D : vtkImageAlgorithm
    {
        private int[] _shrinkFactors = { 1, 1, 1 };
        private int _averaging = 1;

        public static vtkImageShrink3D New() => new vtkImageShrink3D();

        public void SetShrinkFactors(int x, int y, int z) => _shrinkFactors = new[] { x, y, z };
        public void AveragingOn() => _averaging = 1;
        public void AveragingOff() => _averaging = 0;
    }

    public class vtkImageMathematics : vtkImageAlgorithm
    {
        private int _operation;

        public static vtkImageMathematics New() => new vtkImageMathematics();

        public void SetInput1(vtkDataObject input) => SetInputConnectionAt(0, input.GetProducerPort());
        public void SetInput2(vtkDataObject input) => SetInputConnectionAt(1, input.GetProducerPort());
        public void SetOperationToSubtract() => _operation = 1;
        public void SetOperationToMax() => _operation = 13;
    }

    public class vtkImageLaplacian : vtkImageAlgorithm
    {
        public static vtkImageLaplacian New() => new vtkImageLaplacian();
    }

    public class vtkImageDilateErode3D : vtkImageAlgorithm
    {
        private double _dilateValue;
        private double _erodeValue = 255;
        private int[] _kernelSize = { 1, 1, 1 };

        public static vtkImageDilateErode3D New() => new vtkImageDilateErode3D();

        public void SetDilateValue(double v) => _dilateValue = v;
        public void SetErodeValue(double v) => _erodeValue = v;
        public void SetKernelSize(int x, int y, int z) => _kernelSize = new[] { x, y, z };
    }

    public class vtkExtractVOI : vtkImageAlgorithm
    {
        private int[] _voi = { 0, int.MaxValue, 0, int.MaxValue, 0, int.MaxValue };

        public static vtkExtractVOI New() => new vtkExtractVOI();

        public void SetVOI(int x0, int x1, int y0, int y1, int z0, int z1) => _voi = new[] { x0, x1, y0, y1, z0, z1 };

        // The part of the input inside the VOI, clamped to the input's extent; that part is the
        // output's extent.
        protected override void RequestData()
        {
            vtkImageData output = GetOutput();
            vtkImageData input = GetInputData(0) as vtkImageData;
            if (input == null) return;
            int[] ext = input.GetExtent();
            for (int k = 0; k < 6; k += 2)
            {
                ext[k] = Math.Max(ext[k], _voi[k]);
                ext[k + 1] = Math.Min(ext[k + 1], _voi[k + 1]);
            }
            output.ShallowCopy(input);
            output.SetExtent(ext);
            output.AllocateScalars();
            if (output.GetNumberOfPoints() == 0) return;
            int voxel = input.GetScalarSize() * input.GetNumberOfScalarComponents();
            int row = (ext[1] - ext[0] + 1) * voxel, at = 0;
            for (int z = ext[4]; z <= ext[5]; z++)
                for (int y = ext[2]; y <= ext[3]; y++, at += row)
                    Buffer.BlockCopy(input.Scalars, (int)input.PointIndex(ext[0], y, z) * voxel, output.Scalars, at, row);
        }
    }

    public class vtkImageAppend : vtkImageAlgorithm
    {
        private int _axis;

        public static vtkImageAppend New() => new vtkImageAppend();

        public void SetAppendAxis(int axis)
        {
            _axis = axis;
            Modified();
        }

        // The inputs are laid side by side along the append axis, each taking the extent of the
        // first input on the other two axes.
        protected override void RequestData()
        {
            vtkImageData output = GetOutput();
            vtkImageData first = GetInputData(0) as vtkImageData;
            if (first == null) return;
            int[] dims = first.GetDimensions();
            int count = 0;
            for (int i = 0; i < GetNumberOfInputConnections(0); i++)
                count += ((vtkImageData)GetInputData(i)).GetDimensions()[_axis];
            int[] ext = first.GetExtent();
            ext[2 * _axis + 1] = ext[2 * _axis] + count - 1;
            output.ShallowCopy(first);
            output.SetExtent(ext);
            output.AllocateScalars();
            int voxel = first.GetScalarSize() * first.GetNumberOfScalarComponents();
            int[] outDims = output.GetDimensions();
            int at = 0;
            for (int i = 0; i < GetNumberOfInputConnections(0); i++)
            {
                var input = (vtkImageData)GetInputData(i);
                int[] d = input.GetDimensions();
                int row = d[0] * voxel;
                for (int z = 0; z < d[2]; z++)
                    for (int y = 0; y < d[1]; y++)
                    {
                        int ox = _axis == 0 ? at : 0, oy = y + (_axis == 1 ? at : 0), oz = z + (_axis == 2 ? at : 0);
                        Buffer.BlockCopy(input.Scalars, (z * d[1] + y) * row, output.Scalars,
                            ((oz * outDims[1] + oy) * outDims[0] + ox) * voxel, row);
                    }
                at += d[_axis];
            }
        }
    }

    public class vtkImageEllipsoidSource : vtkImageAlgorithm
    {
        private int[] _wholeExtent = { 0, 255, 0, 255, 0, 0 };
        private double[] _center = { 128, 128, 0 };
        private double[] _radius = { 70, 70, 70 };
        private double _inValue = 255;
        private double _outValue;
        private int _outputScalarType = vtkImageData.VTK_UNSIGNED_CHAR;

        public static vtkImageEllipsoidSource New() => new vtkImageEllipsoidSource();

        public void SetWholeExtent(int x0, int x1, int y0, int y1, int z0, int z1)
        {
            _wholeExtent = new[] { x0, x1, y0, y1, z0, z1 };
            Modified();
        }

        public void SetCenter(double x, double y, double z)
        {
            _center = new[] { x, y, z };
            Modified();
        }

        public void SetRadius(double x, double y, double z)
        {
            _radius = new[] { x, y, z };
            Modified();
        }

        public void SetInValue(double v) => _inValue = v;
        public void SetOutValue(double v) => _outValue = v;
        public void SetOutputScalarTypeToUnsignedChar() => _outputScalarType = vtkImageData.VTK_UNSIGNED_CHAR;

        // A source: its image is the whole extent, InValue inside the ellipsoid, OutValue outside.
        protected override void RequestData()
        {
            vtkImageData output = GetOutput();
            output.SetExtent(_wholeExtent);
            output.SetScalarType(_outputScalarType);
            output.SetNumberOfScalarComponents(1);
            output.AllocateScalars();
            int i = 0;
            for (int z = _wholeExtent[4]; z <= _wholeExtent[5]; z++)
                for (int y = _wholeExtent[2]; y <= _wholeExtent[3]; y++)
                    for (int x = _wholeExtent[0]; x <= _wholeExtent[1]; x++, i++)
                    {
                        double dx = _radius[0] == 0 ? 0 : (x - _center[0]) / _radius[0];
                        double dy = _radius[1] == 0 ? 0 : (y - _center[1]) / _radius[1];
                        double dz = _radius[2] == 0 ? 0 : (z - _center[2]) / _radius[2];
                        output.Scalars[i] = (byte)(dx * dx + dy * dy + dz * dz <= 1 ? _inValue : _outValue);
                    }
        }
    }

    /// <summary>
    /// The input is an image and the output a mesh, so the output stays without points or cells and
    /// no surface is extracted, unlike VTK.
    /// </summary>
    public class vtkMarchingCubes : vtkPolyDataAlgorithm
    {
        private readonly System.Collections.Generic.SortedDictionary<int, double> _values = new System.Collections.Generic.SortedDictionary<int, double>();
        private int _computeNormals = 1;
        private int _computeGradients;
        private int _computeScalars = 1;

        public static vtkMarchingCubes New() => new vtkMarchingCubes();

        public void SetValue(int i, double value)
        {
            _values[i] = value;
            Modified();
        }

        // n contour values spread evenly from first to last.
        public void GenerateValues(int n, double first, double last)
        {
            _values.Clear();
            for (int i = 0; i < n; i++) _values[i] = n == 1 ? first : first + i * (last - first) / (n - 1);
            Modified();
        }

        public void ComputeNormalsOff() => _computeNormals = 0;
        public void ComputeGradientsOff() => _computeGradients = 0;
        public void ComputeScalarsOff() => _computeScalars = 0;
    }

    public class vtkDiscreteMarchingCubes : vtkMarchingCubes
    {
        public static new vtkDiscreteMarchingCubes New() => new vtkDiscreteMarchingCubes();
    }

    /// <summary>
    /// For image input the output stays empty, and mesh input is handed on whole. VTK outputs the
    /// twelve edges of the input's bounding box in either case.
    /// </summary>
    public class vtkOutlineFilter : vtkPolyDataAlgorithm
    {
        public static vtkOutlineFilter New() => new vtkOutlineFilter();
        public static vtkOutlineFilter SafeDownCast(vtkObjectBase o) => o as vtkOutlineFilter;
    }

    public class vtkPolyDataNormals : vtkPolyDataAlgorithm
    {
        private int _autoOrientNormals;
        private int _consistency = 1;
        private int _splitting = 1;

        public static vtkPolyDataNormals New() => new vtkPolyDataNormals();

        public void AutoOrientNormalsOn() => _autoOrientNormals = 1;
        public void ConsistencyOn() => _consistency = 1;
        public void SplittingOff() => _splitting = 0;
    }

    public class vtkDecimatePro : vtkPolyDataAlgorithm
    {
        private double _targetReduction = 0.9;
        private int _preserveTopology;
        private int _boundaryVertexDeletion = 1;

        public static vtkDecimatePro New() => new vtkDecimatePro();

        public void SetTargetReduction(double r) => _targetReduction = r;
        public void PreserveTopologyOn() => _preserveTopology = 1;
        public void BoundaryVertexDeletionOff() => _boundaryVertexDeletion = 0;
    }

    public class vtkQuadricDecimation : vtkPolyDataAlgorithm
    {
        private double _targetReduction = 0.9;

        public static vtkQuadricDecimation New() => new vtkQuadricDecimation();

        public void SetTargetReduction(double r) => _targetReduction = r;
    }

    public class vtkSmoothPolyDataFilter : vtkPolyDataAlgorithm
    {
        private int _numberOfIterations = 20;
        private double _relaxationFactor = 0.01;
        private int _featureEdgeSmoothing;
        private int _boundarySmoothing = 1;

        public static vtkSmoothPolyDataFilter New() => new vtkSmoothPolyDataFilter();

        public void SetNumberOfIterations(int n) => _numberOfIterations = n;
        public void SetRelaxationFactor(double f) => _relaxationFactor = f;
        public void FeatureEdgeSmoothingOff() => _featureEdgeSmoothing = 0;
        public void BoundarySmoothingOn() => _boundarySmoothing = 1;
    }

    public class vtkFillHolesFilter : vtkPolyDataAlgorithm
    {
        private double _holeSize = 1;

        public static vtkFillHolesFilter New() => new vtkFillHolesFilter();

        public void SetHoleSize(double size) => _holeSize = size;
    }

    public class vtkTriangleFilter : vtkPolyDataAlgorithm
    {
        public static vtkTriangleFilter New() => new vtkTriangleFilter();
    }

    public class vtkPolyDataConnectivityFilter : vtkPolyDataAlgorithm
    {
        private int _extractionMode;

        public static vtkPolyDataConnectivityFilter New() => new vtkPolyDataConnectivityFilter();

        public void SetExtractionModeToLargestRegion() => _extractionMode = 1;
    }

    public class vtkCleanPolyData : vtkPolyDataAlgorithm
    {
        public static vtkCleanPolyData New() => new vtkCleanPolyData();
    }

    public class vtkFeatureEdges : vtkPolyDataAlgorithm
    {
        private int _boundaryEdges = 1;
        private int _featureEdges = 1;
        private int _manifoldEdges;
        private int _nonManifoldEdges = 1;

        public static vtkFeatureEdges New() => new vtkFeatureEdges();

        public void BoundaryEdgesOn() => _boundaryEdges = 1;
        public void BoundaryEdgesOff() => _boundaryEdges = 0;
        public void FeatureEdgesOff() => _featureEdges = 0;
        public void ManifoldEdgesOff() => _manifoldEdges = 0;
        public void NonManifoldEdgesOn() => _nonManifoldEdges = 1;
        public void NonManifoldEdgesOff() => _nonManifoldEdges = 0;

        // The output is the mesh's edges as lines, another kind of data than the mesh: it stays
        // empty.
        protected override void RequestData()
        {
        }
    }

    /// <summary>
    /// Like the cube, plane, line and vector text sources below, it has no input, so its output
    /// stays without points. VTK builds the mesh from these settings.
    /// </summary>
    public class vtkSphereSource : vtkPolyDataAlgorithm
    {
        private double _radius = 0.5;
        private int _thetaResolution = 8;
        private int _phiResolution = 8;

        public static vtkSphereSource New() => new vtkSphereSource();

        public void SetRadius(double r) => _radius = r;
        public void SetThetaResolution(int n) => _thetaResolution = n;
        public void SetPhiResolution(int n) => _phiResolution = n;
    }

    public class vtkCubeSource : vtkPolyDataAlgorithm
    {
        private double[] _bounds = { -0.5, 0.5, -0.5, 0.5, -0.5, 0.5 };

        public static vtkCubeSource New() => new vtkCubeSource();

        public void SetBounds(double x0, double x1, double y0, double y1, double z0, double z1)
        {
            _bounds = new[] { x0, x1, y0, y1, z0, z1 };
            Modified();
        }
    }

    public class vtkPlaneSource : vtkPolyDataAlgorithm
    {
        private double[] _origin = { -0.5, -0.5, 0 };
        private double[] _point1 = { 0.5, -0.5, 0 };
        private double[] _point2 = { -0.5, 0.5, 0 };
        private int _xResolution = 1;
        private int _yResolution = 1;

        public static vtkPlaneSource New() => new vtkPlaneSource();

        public void SetOrigin(double x, double y, double z)
        {
            _origin = new[] { x, y, z };
            Modified();
        }

        public void SetPoint1(double x, double y, double z)
        {
            _point1 = new[] { x, y, z };
            Modified();
        }

        public void SetPoint2(double x, double y, double z)
        {
            _point2 = new[] { x, y, z };
            Modified();
        }

        public void SetXResolution(int n) => _xResolution = n;
        public void SetYResolution(int n) => _yResolution = n;
    }

    public class vtkLineSource : vtkPolyDataAlgorithm
    {
        private double[] _point1 = { -0.5, 0, 0 };
        private double[] _point2 = { 0.5, 0, 0 };

        public static vtkLineSource New() => new vtkLineSource();

        public void SetPoint1(double x, double y, double z)
        {
            _point1 = new[] { x, y, z };
            Modified();
        }

        public void SetPoint2(double x, double y, double z)
        {
            _point2 = new[] { x, y, z };
            Modified();
        }
    }

    public class vtkVectorText : vtkPolyDataAlgorithm
    {
        private string _text;

        public static vtkVectorText New() => new vtkVectorText();

        public void SetText(string text)
        {
            _text = text;
            Modified();
        }
    }
}
