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

        public vtkPiecewiseFunction ScalarOpacity { get; private set; }
        public vtkColorTransferFunction Color { get; private set; }
        public int InterpolationType { get; private set; }
        public int Shade { get; private set; }

        public void SetScalarOpacity(vtkPiecewiseFunction f) => ScalarOpacity = f;
        public void SetColor(vtkColorTransferFunction f) => Color = f;
        public void SetInterpolationTypeToLinear() => InterpolationType = 1;
        public void ShadeOn() => Shade = 1;
        public void ShadeOff() => Shade = 0;
    }

    public class vtkAbstractVolumeMapper : vtkObject
    {
        protected vtkDataObject Input;

        public void SetInput(vtkDataObject input)
        {
            Input = input;
            Modified();
        }
    }

    public class vtkSmartVolumeMapper : vtkAbstractVolumeMapper
    {
        public static vtkSmartVolumeMapper New() => new vtkSmartVolumeMapper();

        public int RequestedRenderMode { get; private set; }
        public void SetRequestedRenderModeToRayCast() => RequestedRenderMode = 2;
    }

    public class vtkProp : vtkObject
    {
        private int _visibility = 1;
        public void SetVisibility(int v) => _visibility = v;
    }

    public class vtkProp3D : vtkProp
    {
    }

    public class vtkVolume : vtkProp3D
    {
        public static vtkVolume New() => new vtkVolume();

        private vtkAbstractVolumeMapper _mapper;
        private vtkVolumeProperty _property;

        public void SetMapper(vtkAbstractVolumeMapper m) => _mapper = m;
        public void SetProperty(vtkVolumeProperty p) => _property = p;
    }
}
