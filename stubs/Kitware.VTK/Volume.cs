// Stand-in for VTK (ActiViz .NET, VTK 5 API): volume rendering classes. They keep their settings;
// nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace Kitware.VTK
{
    public class vtkPiecewiseFunction : vtkObject
    {
        private readonly SortedDictionary<double, double> _points = new SortedDictionary<double, double>();

        public static vtkPiecewiseFunction New() => new vtkPiecewiseFunction();

        public int AddPoint(double x, double y)
        {
            _points[x] = y;
            Modified();
            return _points.Keys.ToList().IndexOf(x);
        }

        public void RemoveAllPoints()
        {
            _points.Clear();
            Modified();
        }

    }

    public class vtkColorTransferFunction : vtkObject
    {
        private readonly SortedDictionary<double, double[]> _points = new SortedDictionary<double, double[]>();

        public static vtkColorTransferFunction New() => new vtkColorTransferFunction();

        public int AddRGBPoint(double x, double r, double g, double b)
        {
            _points[x] = new[] { r, g, b };
            Modified();
            return _points.Keys.ToList().IndexOf(x);
        }

        public void RemoveAllPoints()
        {
            _points.Clear();
            Modified();
        }
    }

    public class vtkVolumeProperty : vtkObject
    {
        public static vtkVolumeProperty New() => new vtkVolumeProperty();

        /// <summary>
        /// Null until set. In VTK, GetScalarOpacity and GetRGBTransferFunction build a default
        /// function when none was set; this stub has no such getters and no default.
        /// </summary>
        public vtkPiecewiseFunction ScalarOpacity { get; private set; }
        public vtkColorTransferFunction Color { get; private set; }
        public int InterpolationType { get; private set; }
        public int Shade { get; private set; }

        private vtkPiecewiseFunction _gradientOpacity;
        private int _disableGradientOpacity;
        private double _ambient;
        private double _diffuse = 0.7;
        private double _specular;
        private double _specularPower = 10;
        private double _scalarOpacityUnitDistance = 1;

        /// <summary>
        /// These setters only store the value and never call Modified, so GetMTime stays unchanged,
        /// unlike VTK, whose setters update the modification time when a value changes.
        /// </summary>
        public void SetScalarOpacity(vtkPiecewiseFunction f) => ScalarOpacity = f;
        public void SetColor(vtkColorTransferFunction f) => Color = f;
        public void SetInterpolationTypeToLinear() => InterpolationType = 1;
        public void SetInterpolationTypeToNearest() => InterpolationType = 0;
        public void ShadeOn() => Shade = 1;
        public void ShadeOff() => Shade = 0;
        public void SetShade(int shade) => Shade = shade;
        public void SetGradientOpacity(vtkPiecewiseFunction f) => _gradientOpacity = f;
        public void DisableGradientOpacityOn() => _disableGradientOpacity = 1;
        public void DisableGradientOpacityOff() => _disableGradientOpacity = 0;
        public void SetAmbient(double v) => _ambient = v;
        public void SetDiffuse(double v) => _diffuse = v;
        public void SetSpecular(double v) => _specular = v;
        public void SetSpecularPower(double v) => _specularPower = v;
        public void SetScalarOpacityUnitDistance(double v) => _scalarOpacityUnitDistance = v;
    }

    public class vtkAbstractVolumeMapper : vtkAbstractMapper
    {
    }

    public class vtkVolumeMapper : vtkAbstractVolumeMapper
    {
        private int _cropping;
        private double[] _croppingRegionPlanes = { 0, 1, 0, 1, 0, 1 };
        private int _blendMode;
        private vtkPlanes _clippingPlanes;

        public vtkImageData GetInput() => GetInputData(0) as vtkImageData;

        /// <summary>
        /// The cropping and blend-mode setters skip Modified too, unlike VTK; here only
        /// SetCroppingRegionPlanes updates the modification time.
        /// </summary>
        public void CroppingOn() => _cropping = 1;
        public void CroppingOff() => _cropping = 0;
        public int GetCropping() => _cropping;

        public void SetCroppingRegionPlanes(double x0, double x1, double y0, double y1, double z0, double z1)
        {
            _croppingRegionPlanes = new[] { x0, x1, y0, y1, z0, z1 };
            Modified();
        }

        public double[] GetCroppingRegionPlanes() => (double[])_croppingRegionPlanes.Clone();
        public void SetBlendModeToComposite() => _blendMode = 0;
        public void SetBlendModeToMaximumIntensity() => _blendMode = 1;
        public void SetClippingPlanes(vtkPlanes planes) => _clippingPlanes = planes;
    }

    public class vtkSmartVolumeMapper : vtkVolumeMapper
    {
        public static vtkSmartVolumeMapper New() => new vtkSmartVolumeMapper();

        public int RequestedRenderMode { get; private set; }
        public void SetRequestedRenderModeToRayCast() => RequestedRenderMode = 2;
    }

    public class vtkVolume : vtkProp3D
    {
        public static vtkVolume New() => new vtkVolume();
        public static vtkVolume SafeDownCast(vtkObjectBase o) => o as vtkVolume;

        private vtkAbstractVolumeMapper _mapper;
        private vtkVolumeProperty _property;

        public void SetMapper(vtkAbstractVolumeMapper m) => _mapper = m;
        public vtkAbstractVolumeMapper GetMapper() => _mapper;
        public void SetProperty(vtkVolumeProperty p) => _property = p;

        protected override double[] GetDataBounds() => _mapper?.GetBounds();
        internal override IEnumerable<vtkAlgorithm> GetMappers() => _mapper == null ? base.GetMappers() : new[] { _mapper };
    }
}
