// Stand-in for VTK (ActiViz .NET, VTK 5 API): props, mappers, renderer, render window, interactor,
// camera and lights. They keep what is set on them; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Kitware.VTK
{
    public class vtkProperty : vtkObject
    {
        private double[] _color = { 1, 1, 1 };
        private double _opacity = 1;
        private float _lineWidth = 1;
        private double _ambient;
        private double _diffuse = 1;
        private double _specular;
        private double _specularPower = 1;
        private int _lighting = 1;
        private int _edgeVisibility;
        private double[] _edgeColor = { 0, 0, 0 };
        private int _representation = 2;

        public static vtkProperty New() => new vtkProperty();

        public void SetColor(double r, double g, double b) => _color = new[] { r, g, b };
        public void SetOpacity(double opacity) => _opacity = opacity;
        public void SetLineWidth(float width) => _lineWidth = width;
        public void SetAmbient(double v) => _ambient = v;
        public void SetDiffuse(double v) => _diffuse = v;
        public void SetSpecular(double v) => _specular = v;
        public void SetSpecularPower(double v) => _specularPower = v;
        public void LightingOff() => _lighting = 0;
        public void EdgeVisibilityOn() => _edgeVisibility = 1;
        public void SetEdgeColor(double r, double g, double b) => _edgeColor = new[] { r, g, b };
        public void SetRepresentationToSurface() => _representation = 2;
    }

    public class vtkProp : vtkObject
    {
        private int _visibility = 1;

        public void SetVisibility(int v) => _visibility = v;
        public int GetVisibility() => _visibility;
        public void VisibilityOn() => _visibility = 1;
        public void VisibilityOff() => _visibility = 0;

        // The bounds a renderer frames, or null for a prop without geometry.
        public virtual double[] GetBounds() => null;

        // The mappers a render brings up to date.
        internal virtual IEnumerable<vtkAlgorithm> GetMappers() => Enumerable.Empty<vtkAlgorithm>();
    }

    public class vtkProp3D : vtkProp
    {
        private double[] _position = { 0, 0, 0 };
        private double[] _scale = { 1, 1, 1 };
        private vtkTransform _userTransform;

        public void SetPosition(double x, double y, double z) => _position = new[] { x, y, z };
        public void SetScale(double x, double y, double z) => _scale = new[] { x, y, z };
        public void SetUserTransform(vtkTransform t) => _userTransform = t;
        public vtkTransform GetUserTransform() => _userTransform;

        // UserTransform * Translate(Position) * Scale, as VTK composes a prop's matrix.
        public vtkMatrix4x4 GetMatrix()
        {
            var t = vtkTransform.New();
            if (_userTransform != null) t.Concatenate(_userTransform.GetMatrix());
            t.Translate(_position[0], _position[1], _position[2]);
            t.Scale(_scale[0], _scale[1], _scale[2]);
            return t.GetMatrix();
        }

        // The bounds of the prop's data, before its matrix.
        protected virtual double[] GetDataBounds() => null;

        // A prop without data has VTK's initial bounds (-1, 1, ...).
        public override double[] GetBounds()
        {
            double[] b = GetDataBounds();
            if (b == null) return new double[] { -1, 1, -1, 1, -1, 1 };
            if (b[0] > b[1]) return b;
            vtkMatrix4x4 m = GetMatrix();
            var r = new[] { double.MaxValue, double.MinValue, double.MaxValue, double.MinValue, double.MaxValue, double.MinValue };
            for (int i = 0; i < 8; i++)
            {
                double[] p = m.MultiplyPoint(new[] { b[i & 1], b[2 + ((i >> 1) & 1)], b[4 + ((i >> 2) & 1)], 1.0 });
                for (int k = 0; k < 3; k++)
                {
                    r[2 * k] = Math.Min(r[2 * k], p[k]);
                    r[2 * k + 1] = Math.Max(r[2 * k + 1], p[k]);
                }
            }
            return r;
        }

        // The box around all the given bounds that are set, or null when none is.
        internal static double[] Union(IEnumerable<double[]> bounds)
        {
            double[] r = null;
            foreach (double[] b in bounds)
            {
                if (b == null || b[0] > b[1]) continue;
                if (r == null) r = (double[])b.Clone();
                for (int k = 0; k < 3; k++)
                {
                    r[2 * k] = Math.Min(r[2 * k], b[2 * k]);
                    r[2 * k + 1] = Math.Max(r[2 * k + 1], b[2 * k + 1]);
                }
            }
            return r;
        }
    }

    public class vtkAbstractMapper : vtkAlgorithm
    {
        public double[] GetBounds()
        {
            var data = GetInputData(0) as vtkDataSet;
            return data == null ? new double[] { 1, -1, 1, -1, 1, -1 } : data.GetBounds();
        }
    }

    public class vtkMapper : vtkAbstractMapper
    {
        private int _scalarVisibility = 1;

        public void ScalarVisibilityOff() => _scalarVisibility = 0;
        public vtkDataSet GetInput() => GetInputData(0) as vtkDataSet;
    }

    public class vtkPolyDataMapper : vtkMapper
    {
        public static vtkPolyDataMapper New() => new vtkPolyDataMapper();
        public new vtkPolyData GetInput() => GetInputData(0) as vtkPolyData;
    }

    public class vtkActor : vtkProp3D
    {
        private vtkMapper _mapper;
        private vtkProperty _property;

        public static vtkActor New() => new vtkActor();

        public void SetMapper(vtkMapper mapper) => _mapper = mapper;
        public vtkMapper GetMapper() => _mapper;
        public vtkProperty GetProperty() => _property ?? (_property = vtkProperty.New());

        protected override double[] GetDataBounds() => _mapper?.GetBounds();
        internal override IEnumerable<vtkAlgorithm> GetMappers() => _mapper == null ? base.GetMappers() : new[] { _mapper };
    }

    public class vtkFollower : vtkActor
    {
        private vtkCamera _camera;

        public static new vtkFollower New() => new vtkFollower();

        /// <summary>
        /// In VTK a follower turns to face this camera whenever its matrix is computed; here the
        /// camera is only stored, and the inherited GetMatrix and GetBounds ignore it.
        /// </summary>
        public void SetCamera(vtkCamera camera) => _camera = camera;
    }

    public class vtkAssembly : vtkProp3D
    {
        private readonly List<vtkProp3D> _parts = new List<vtkProp3D>();

        public static vtkAssembly New() => new vtkAssembly();

        public void AddPart(vtkProp3D part)
        {
            if (!_parts.Contains(part)) _parts.Add(part);
        }

        protected override double[] GetDataBounds() => Union(_parts.Select(p => p.GetBounds()));
        internal override IEnumerable<vtkAlgorithm> GetMappers() => _parts.SelectMany(p => p.GetMappers());
    }

    public class vtkImageActor : vtkProp3D
    {
        private vtkImageData _input;

        public static vtkImageActor New() => new vtkImageActor();

        public void SetInput(vtkImageData input) => _input = input;

        protected override double[] GetDataBounds() => _input?.GetBounds();
    }

    /// <summary>
    /// With no geometry, this prop reports the fixed box of -1 to 1 on each axis whatever its
    /// position or scale, whereas VTK's axes actor reports the extent of its drawn shafts, tips and
    /// labels.
    /// </summary>
    public class vtkAxesActor : vtkProp3D
    {
        public static vtkAxesActor New() => new vtkAxesActor();
    }

    /// <summary>
    /// As with the axes actor, the bounds are the fixed box from vtkProp3D, not those of a drawn
    /// cube, and position or scale do not change them.
    /// </summary>
    public class vtkAnnotatedCubeActor : vtkProp3D
    {
        private readonly string[] _faceTexts = { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };
        private readonly vtkProperty[] _faceProperties = Enumerable.Range(0, 6).Select(i => vtkProperty.New()).ToArray();
        private readonly vtkProperty _cubeProperty = vtkProperty.New();
        private readonly vtkProperty _textEdgesProperty = vtkProperty.New();

        public static vtkAnnotatedCubeActor New() => new vtkAnnotatedCubeActor();

        public void SetXPlusFaceText(string text) => _faceTexts[0] = text;
        public void SetXMinusFaceText(string text) => _faceTexts[1] = text;
        public void SetYPlusFaceText(string text) => _faceTexts[2] = text;
        public void SetYMinusFaceText(string text) => _faceTexts[3] = text;
        public void SetZPlusFaceText(string text) => _faceTexts[4] = text;
        public void SetZMinusFaceText(string text) => _faceTexts[5] = text;
        public vtkProperty GetXPlusFaceProperty() => _faceProperties[0];
        public vtkProperty GetXMinusFaceProperty() => _faceProperties[1];
        public vtkProperty GetYPlusFaceProperty() => _faceProperties[2];
        public vtkProperty GetYMinusFaceProperty() => _faceProperties[3];
        public vtkProperty GetZPlusFaceProperty() => _faceProperties[4];
        public vtkProperty GetZMinusFaceProperty() => _faceProperties[5];
        public vtkProperty GetCubeProperty() => _cubeProperty;
        public vtkProperty GetTextEdgesProperty() => _textEdgesProperty;
    }

    public class vtkCubeAxesActor : vtkActor
    {
        private double[] _bounds = { -1, 1, -1, 1, -1, 1 };
        private vtkCamera _camera;
        private readonly string[] _titles = { "X-Axis", "Y-Axis", "Z-Axis" };
        private readonly string[] _labelFormats = { "%-#6.3g", "%-#6.3g", "%-#6.3g" };
        private int _flyMode;

        public static new vtkCubeAxesActor New() => new vtkCubeAxesActor();

        public void SetBounds(double x0, double x1, double y0, double y1, double z0, double z1) => _bounds = new[] { x0, x1, y0, y1, z0, z1 };
        public void SetCamera(vtkCamera camera) => _camera = camera;
        public void SetXTitle(string title) => _titles[0] = title;
        public void SetYTitle(string title) => _titles[1] = title;
        public void SetZTitle(string title) => _titles[2] = title;
        public void SetXLabelFormat(string format) => _labelFormats[0] = format;
        public void SetYLabelFormat(string format) => _labelFormats[1] = format;
        public void SetZLabelFormat(string format) => _labelFormats[2] = format;
        public void SetFlyModeToOuterEdges() => _flyMode = 1;

        public override double[] GetBounds() => (double[])_bounds.Clone();
    }

    public class vtkLegendScaleActor : vtkProp
    {
        public static vtkLegendScaleActor New() => new vtkLegendScaleActor();
    }

    public class vtkPropCollection : vtkCollection
    {
        public vtkProp GetNextProp() => (vtkProp)GetNextItemAsObject();
    }

    public class vtkActorCollection : vtkPropCollection
    {
        public vtkActor GetNextActor() => (vtkActor)GetNextItemAsObject();
    }

    public class vtkVolumeCollection : vtkPropCollection
    {
        public vtkVolume GetNextItem() => (vtkVolume)GetNextItemAsObject();
    }

    public class vtkRendererCollection : vtkCollection
    {
        public vtkRenderer GetNextItem() => (vtkRenderer)GetNextItemAsObject();

        public vtkRenderer GetFirstRenderer()
        {
            InitTraversal();
            return GetNextItem();
        }
    }

    public class vtkCamera : vtkObject
    {
        private double[] _position = { 0, 0, 1 };
        private double[] _focalPoint = { 0, 0, 0 };
        private double[] _viewUp = { 0, 1, 0 };
        private double _viewAngle = 30;
        private double[] _clippingRange = { 0.01, 1000.01 };

        public static vtkCamera New() => new vtkCamera();

        public void SetPosition(double x, double y, double z)
        {
            _position = new[] { x, y, z };
            Modified();
        }

        public double[] GetPosition() => (double[])_position.Clone();

        public void SetFocalPoint(double x, double y, double z)
        {
            _focalPoint = new[] { x, y, z };
            Modified();
        }

        public double[] GetFocalPoint() => (double[])_focalPoint.Clone();

        public void SetViewUp(double x, double y, double z)
        {
            double n = Math.Sqrt(x * x + y * y + z * z);
            _viewUp = n > 0 ? new[] { x / n, y / n, z / n } : new[] { x, y, z };
            Modified();
        }

        public double[] GetViewUp() => (double[])_viewUp.Clone();

        public void SetViewAngle(double angle)
        {
            _viewAngle = angle;
            Modified();
        }

        public double GetViewAngle() => _viewAngle;

        /// <summary>
        /// VTK swaps a reversed range and lifts a near plane below 1e-20 while keeping the
        /// thickness; this stub stores both values exactly as given.
        /// </summary>
        public void SetClippingRange(double near, double far)
        {
            _clippingRange = new[] { near, far };
            Modified();
        }

        public double GetDistance()
        {
            return Math.Sqrt(Enumerable.Range(0, 3).Sum(i => (_focalPoint[i] - _position[i]) * (_focalPoint[i] - _position[i])));
        }

        public double[] GetDirectionOfProjection()
        {
            double d = GetDistance();
            return Enumerable.Range(0, 3).Select(i => d > 0 ? (_focalPoint[i] - _position[i]) / d : 0).ToArray();
        }

        // Rows: sideways, view up and view plane normal; then the translation to the position.
        public vtkMatrix4x4 GetViewTransformMatrix()
        {
            double[] n = Normalize(Enumerable.Range(0, 3).Select(i => _position[i] - _focalPoint[i]).ToArray());
            double[] x = Normalize(Cross(_viewUp, n));
            double[] y = Cross(n, x);
            var m = vtkMatrix4x4.New();
            double[][] rows = { x, y, n };
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++) m.SetElement(r, c, rows[r][c]);
                m.SetElement(r, 3, -(rows[r][0] * _position[0] + rows[r][1] * _position[1] + rows[r][2] * _position[2]));
            }
            return m;
        }

        // About the view up through the focal point.
        public void Azimuth(double angle) => RotatePosition(angle, _viewUp);

        // About the sideways axis through the focal point.
        public void Elevation(double angle)
        {
            vtkMatrix4x4 v = GetViewTransformMatrix();
            RotatePosition(angle, new[] { -v.GetElement(0, 0), -v.GetElement(0, 1), -v.GetElement(0, 2) });
        }

        // The view up turns about the direction of projection.
        public void Roll(double angle)
        {
            double[] dop = GetDirectionOfProjection();
            var t = vtkTransform.New();
            t.RotateWXYZ(angle, dop[0], dop[1], dop[2]);
            double[] up = t.GetMatrix().MultiplyPoint(new[] { _viewUp[0], _viewUp[1], _viewUp[2], 0.0 });
            SetViewUp(up[0], up[1], up[2]);
        }

        public void OrthogonalizeViewUp()
        {
            vtkMatrix4x4 v = GetViewTransformMatrix();
            SetViewUp(v.GetElement(1, 0), v.GetElement(1, 1), v.GetElement(1, 2));
        }

        private void RotatePosition(double angle, double[] axis)
        {
            var t = vtkTransform.New();
            t.Translate(_focalPoint[0], _focalPoint[1], _focalPoint[2]);
            t.RotateWXYZ(angle, axis[0], axis[1], axis[2]);
            t.Translate(-_focalPoint[0], -_focalPoint[1], -_focalPoint[2]);
            double[] p = t.GetMatrix().MultiplyPoint(new[] { _position[0], _position[1], _position[2], 1.0 });
            SetPosition(p[0], p[1], p[2]);
        }

        internal static double[] Cross(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        internal static double[] Normalize(double[] v)
        {
            double n = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return n > 0 ? new[] { v[0] / n, v[1] / n, v[2] / n } : v;
        }
    }

    public class vtkLight : vtkObject
    {
        private double[] _color = { 1, 1, 1 };
        private double[] _position = { 0, 0, 1 };
        private double[] _focalPoint = { 0, 0, 0 };
        private double _intensity = 1;
        private double _coneAngle = 30;
        private double _exponent = 1;
        private int _positional;
        private int _lightType = 3;

        public static vtkLight New() => new vtkLight();

        public void SetColor(double r, double g, double b) => _color = new[] { r, g, b };
        public void SetPosition(double x, double y, double z) => _position = new[] { x, y, z };
        public void SetFocalPoint(double x, double y, double z) => _focalPoint = new[] { x, y, z };
        public void SetIntensity(double intensity) => _intensity = intensity;
        public void SetConeAngle(double angle) => _coneAngle = angle;
        public void SetExponent(double exponent) => _exponent = exponent;
        public void SetPositional(int positional) => _positional = positional;
        public void SetLightTypeToHeadlight() => _lightType = 1;
        public void SetLightTypeToSceneLight() => _lightType = 3;
    }

    public class vtkRenderer : vtkObject
    {
        private readonly List<vtkProp> _props = new List<vtkProp>();
        private readonly List<vtkLight> _lights = new List<vtkLight>();
        private vtkCamera _camera;
        private double[] _background = { 0, 0, 0 };
        private double[] _background2 = { 1, 1, 1 };
        private bool _gradientBackground;
        private int _automaticLightCreation = 1;

        public static vtkRenderer New() => new vtkRenderer();

        public void AddViewProp(vtkProp prop)
        {
            if (prop != null && !_props.Contains(prop)) _props.Add(prop);
        }

        public void AddActor(vtkProp actor) => AddViewProp(actor);
        public void AddVolume(vtkProp volume) => AddViewProp(volume);
        public void RemoveViewProp(vtkProp prop) => _props.Remove(prop);
        public void RemoveActor(vtkProp actor) => RemoveViewProp(actor);
        public void RemoveVolume(vtkProp volume) => RemoveViewProp(volume);
        public void RemoveAllViewProps() => _props.Clear();
        public int HasViewProp(vtkProp prop) => _props.Contains(prop) ? 1 : 0;

        internal IEnumerable<vtkProp> GetViewProps() => _props;

        public vtkActorCollection GetActors()
        {
            var c = new vtkActorCollection();
            // Only props that are themselves actors are listed. In VTK an assembly also
            // contributes the actors among its parts, and the renderer refills one collection it
            // keeps rather than returning a new one each call.
            foreach (vtkActor a in _props.OfType<vtkActor>()) c.AddItem(a);
            return c;
        }

        public vtkVolumeCollection GetVolumes()
        {
            var c = new vtkVolumeCollection();
            foreach (vtkVolume v in _props.OfType<vtkVolume>()) c.AddItem(v);
            return c;
        }

        public void AddLight(vtkLight light) => _lights.Add(light);
        public void RemoveAllLights() => _lights.Clear();
        /// <summary>
        /// VTK adds a headlight at render time when this flag is on and the renderer has no lights;
        /// this stub never creates a light, so the flag only records what was set.
        /// </summary>
        public void AutomaticLightCreationOff() => _automaticLightCreation = 0;

        /// <summary>
        /// VTK's GetActiveCamera calls ResetCamera when it first creates the camera, framing the
        /// props already present; here the new camera keeps its defaults (position (0, 0, 1), focal
        /// point at the origin) until ResetCamera is called.
        /// </summary>
        public vtkCamera GetActiveCamera() => _camera ?? (_camera = vtkCamera.New());

        public void SetBackground(double r, double g, double b) => _background = new[] { r, g, b };
        public double[] GetBackground() => (double[])_background.Clone();
        public void SetBackground2(double r, double g, double b) => _background2 = new[] { r, g, b };
        public void SetGradientBackground(bool on) => _gradientBackground = on;

        // The bounds of the visible props, or null when none has bounds.
        private double[] ComputeVisiblePropBounds()
        {
            return vtkProp3D.Union(_props.Where(p => p.GetVisibility() != 0).Select(p => p.GetBounds()));
        }

        // As VTK: the focal point goes to the centre of the visible props and the camera backs off
        // along its view plane normal until a sphere around them fills the view angle.
        public void ResetCamera()
        {
            double[] b = ComputeVisiblePropBounds();
            if (b == null) return;
            vtkCamera cam = GetActiveCamera();
            double[] center = { (b[0] + b[1]) / 2, (b[2] + b[3]) / 2, (b[4] + b[5]) / 2 };
            double radius = Math.Sqrt((b[1] - b[0]) * (b[1] - b[0]) + (b[3] - b[2]) * (b[3] - b[2]) + (b[5] - b[4]) * (b[5] - b[4])) / 2;
            if (radius == 0) radius = 0.5;
            double distance = radius / Math.Sin(cam.GetViewAngle() * Math.PI / 360.0);
            // Unlike VTK, the view up is not checked against the direction of projection here. VTK
            // replaces a view up that is almost parallel to the view plane normal before moving
            // the camera.
            double[] dop = cam.GetDirectionOfProjection();
            cam.SetFocalPoint(center[0], center[1], center[2]);
            cam.SetPosition(center[0] - distance * dop[0], center[1] - distance * dop[1], center[2] - distance * dop[2]);
            ResetCameraClippingRange();
        }

        // The near and far planes enclose the visible props along the direction of projection.
        public void ResetCameraClippingRange()
        {
            double[] b = ComputeVisiblePropBounds();
            if (b == null) return;
            vtkCamera cam = GetActiveCamera();
            double[] pos = cam.GetPosition();
            double[] dop = cam.GetDirectionOfProjection();
            double near = double.MaxValue, far = double.MinValue;
            for (int i = 0; i < 8; i++)
            {
                double[] p = { b[i & 1], b[2 + ((i >> 1) & 1)], b[4 + ((i >> 2) & 1)] };
                double d = (p[0] - pos[0]) * dop[0] + (p[1] - pos[1]) * dop[1] + (p[2] - pos[2]) * dop[2];
                near = Math.Min(near, d);
                far = Math.Max(far, d);
            }
            near = Math.Max(near * 0.99, far * 0.001);
            cam.SetClippingRange(near, far * 1.01);
        }
    }

    public class vtkRenderWindow : vtkObject
    {
        private readonly vtkRendererCollection _renderers = new vtkRendererCollection();
        private vtkRenderWindowInteractor _interactor;
        private int[] _size = { 300, 300 };
        private int _multiSamples = 8;
        private int _alphaBitPlanes;
        private int _reportGraphicErrors;

        public static vtkRenderWindow New() => new vtkRenderWindow();

        public void AddRenderer(vtkRenderer renderer)
        {
            if (!_renderers.Items.Contains(renderer)) _renderers.AddItem(renderer);
        }

        public vtkRendererCollection GetRenderers() => _renderers;

        /// <summary>
        /// In VTK this returns only an interactor that has been set on the window, and null
        /// otherwise; this stub makes one on the first call and attaches it to the window.
        /// </summary>
        public vtkRenderWindowInteractor GetInteractor()
        {
            if (_interactor == null)
            {
                _interactor = vtkRenderWindowInteractor.New();
                _interactor.SetRenderWindow(this);
            }
            return _interactor;
        }

        public void SetSize(int width, int height) => _size = new[] { width, height };
        public int[] GetSize() => (int[])_size.Clone();
        public void SetMultiSamples(int samples) => _multiSamples = samples;
        public void SetAlphaBitPlanes(int planes) => _alphaBitPlanes = planes;
        public void SetReportGraphicErrors(int report) => _reportGraphicErrors = report;

        // Nothing is drawn; as a render does, this brings the visible props' inputs up to date.
        public void Render()
        {
            foreach (vtkRenderer r in _renderers.Items)
                foreach (vtkProp p in r.GetViewProps().Where(p => p.GetVisibility() != 0).ToList())
                    foreach (vtkAlgorithm mapper in p.GetMappers())
                        mapper.Update();
        }

        internal vtkRenderer FirstRenderer => (vtkRenderer)_renderers.Items.FirstOrDefault();
    }

    public class vtkRenderWindowInteractor : vtkObject
    {
        private vtkRenderWindow _renderWindow;
        private int[] _eventPosition = { 0, 0 };
        private bool _initialized;
        private double _desiredUpdateRate = 15;
        private double _stillUpdateRate = 0.0001;

        public event vtkObjectEventHandler LeftButtonPressEvt;
        public event vtkObjectEventHandler MouseMoveEvt;

        public static vtkRenderWindowInteractor New() => new vtkRenderWindowInteractor();
        public static vtkRenderWindowInteractor SafeDownCast(vtkObjectBase o) => o as vtkRenderWindowInteractor;

        public void SetRenderWindow(vtkRenderWindow renderWindow) => _renderWindow = renderWindow;
        public void Initialize() => _initialized = true;
        public void SetDesiredUpdateRate(double rate) => _desiredUpdateRate = rate;
        public void SetStillUpdateRate(double rate) => _stillUpdateRate = rate;
        public int[] GetEventPosition() => (int[])_eventPosition.Clone();

        // Window coordinates (y down) become VTK display coordinates (y up).
        internal void SetEventInformationFlipY(int x, int y)
        {
            int height = _renderWindow == null ? 0 : _renderWindow.GetSize()[1];
            _eventPosition = new[] { x, height - y - 1 };
        }

        internal void InvokeLeftButtonPress() => LeftButtonPressEvt?.Invoke(this, new vtkObjectEventArgs());
        internal void InvokeMouseMove() => MouseMoveEvt?.Invoke(this, new vtkObjectEventArgs());
    }

    public class vtkCellPicker : vtkObject
    {
        private readonly List<vtkProp> _pickList = new List<vtkProp>();
        private bool _pickFromList;
        private double _tolerance = 1e-6;
        private double[] _pickPosition = { 0, 0, 0 };

        public static vtkCellPicker New() => new vtkCellPicker();

        public void SetTolerance(double tolerance) => _tolerance = tolerance;
        public void PickFromListOn() => _pickFromList = true;
        public void AddPickList(vtkProp prop) => _pickList.Add(prop);
        public void InitializePickList() => _pickList.Clear();

        // Nothing is drawn, so nothing is hit: as VTK does then, the pick reports 0 and the pick
        // position is reset to the origin.
        public int Pick(double x, double y, double z, vtkRenderer renderer)
        {
            _pickPosition = new double[] { 0, 0, 0 };
            return 0;
        }

        public double[] GetPickPosition() => (double[])_pickPosition.Clone();
    }

    public class vtkWindowToImageFilter : vtkImageAlgorithm
    {
        private vtkRenderWindow _input;
        private int _components = 3;
        private int _readFrontBuffer = 1;

        public static vtkWindowToImageFilter New() => new vtkWindowToImageFilter();

        public void SetInput(vtkRenderWindow input)
        {
            _input = input;
            Modified();
        }

        public void SetInputBufferTypeToRGB() => _components = 3;
        public void SetInputBufferTypeToRGBA() => _components = 4;
        public void ReadFrontBufferOff() => _readFrontBuffer = 0;

        // Nothing is drawn, so the window holds only its first renderer's background.
        protected override void RequestData()
        {
            vtkImageData output = GetOutput();
            int[] size = _input == null ? new[] { 0, 0 } : _input.GetSize();
            output.SetExtent(0, size[0] - 1, 0, size[1] - 1, 0, 0);
            output.SetScalarTypeToUnsignedChar();
            output.SetNumberOfScalarComponents(_components);
            output.AllocateScalars();
            double[] bg = _input?.FirstRenderer?.GetBackground() ?? new double[3];
            byte[] pixel = { (byte)(bg[0] * 255), (byte)(bg[1] * 255), (byte)(bg[2] * 255), 255 };
            for (int i = 0; i < output.Scalars.Length; i++) output.Scalars[i] = pixel[i % _components];
        }
    }
}
