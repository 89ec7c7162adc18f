// Stand-in for VTK (ActiViz .NET, VTK 5 API): interaction widgets and their representations. They
// keep what is set on them; nothing is drawn.
namespace Kitware.VTK
{
    public class vtkInteractorObserver : vtkObject
    {
        private vtkRenderWindowInteractor _interactor;
        private int _enabled;

        public void SetInteractor(vtkRenderWindowInteractor interactor) => _interactor = interactor;

        /// <summary>
        /// Stores the flag even when no interactor is set and adds nothing to any renderer. In VTK,
        /// widgets such as vtkImagePlaneWidget report an error and stay off when enabled without an
        /// interactor.
        /// </summary>
        public void SetEnabled(int enabled)
        {
            _enabled = enabled;
            Modified();
        }

        public int GetEnabled() => _enabled;
        public void EnabledOn() => SetEnabled(1);
        public void EnabledOff() => SetEnabled(0);
        public void On() => SetEnabled(1);
        public void Off() => SetEnabled(0);
    }

    public class vtkImagePlaneWidget : vtkInteractorObserver
    {
        private vtkImageData _input;
        private int _planeOrientation;
        private int _sliceIndex;
        private double[] _placeBounds;
        private int _interaction = 1;
        private int _displayText;
        private int _textureInterpolate = 1;

        public static vtkImagePlaneWidget New() => new vtkImagePlaneWidget();

        public void SetInput(vtkDataObject input) => _input = input as vtkImageData;
        public void SetPlaneOrientationToXAxes() => _planeOrientation = 0;
        public void SetPlaneOrientationToYAxes() => _planeOrientation = 1;
        public void SetPlaneOrientationToZAxes() => _planeOrientation = 2;
        public void SetSliceIndex(int index) => _sliceIndex = index;
        public void InteractionOn() => _interaction = 1;
        public void InteractionOff() => _interaction = 0;
        public void DisplayTextOff() => _displayText = 0;
        public void TextureInterpolateOn() => _textureInterpolate = 1;

        // The widget is placed over its input's bounds.
        public void PlaceWidget() => _placeBounds = _input?.GetBounds();
    }

    public class vtkOrientationMarkerWidget : vtkInteractorObserver
    {
        private vtkProp _orientationMarker;
        private double[] _viewport = { 0, 0, 0.2, 0.2 };
        private int _interactive = 1;

        public static vtkOrientationMarkerWidget New() => new vtkOrientationMarkerWidget();

        public void SetOrientationMarker(vtkProp marker) => _orientationMarker = marker;
        public void SetViewport(double x0, double y0, double x1, double y1) => _viewport = new[] { x0, y0, x1, y1 };
        public void SetInteractive(int interactive) => _interactive = interactive;
        public void InteractiveOff() => _interactive = 0;
    }

    public class vtkDistanceWidget : vtkInteractorObserver
    {
        private vtkDistanceRepresentation2D _representation;

        public static vtkDistanceWidget New() => new vtkDistanceWidget();

        public void SetRepresentation(vtkDistanceRepresentation2D representation) => _representation = representation;
    }

    public class vtkDistanceRepresentation2D : vtkProp
    {
        private string _labelFormat = "%-#6.3g";
        private double _rulerDistance = 1;
        private double[] _point1World = { 0, 0, 0 };
        private double[] _point2World = { 0, 0, 0 };

        public static vtkDistanceRepresentation2D New() => new vtkDistanceRepresentation2D();

        public void SetLabelFormat(string format) => _labelFormat = format;
        public void SetRulerDistance(double distance) => _rulerDistance = distance;

        // The distance between the two end points; nothing is drawn, so none has been placed.
        public double GetDistance()
        {
            double dx = _point2World[0] - _point1World[0], dy = _point2World[1] - _point1World[1], dz = _point2World[2] - _point1World[2];
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
