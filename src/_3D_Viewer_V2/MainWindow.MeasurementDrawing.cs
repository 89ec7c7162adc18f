/*
 * Lets the user draw straight-line measurements on a VTK volume, and adds helpers for synthetic
 * test volumes and for playing back stamp previews. Points picked in the render window are mapped
 * back into volume data space with the inverse of the volume's user transform, clamped to the crop
 * box, and snapped onto the plane picked in CurrentPlane. A left click on a new measurement sets
 * both endpoints and shows the drawing plane; the next click sets P2 and ends drawing. Lines and
 * labels live in _lineActors and _labelActors, keyed by measurement Id. They are rebuilt on each
 * call so they track endpoint, visibility and colour changes. The crop-box fields and
 * _lastCropUseMinSide decide which face the measurement and drawing planes lie on.
 */
using Emgu.CV;
using Kitware.VTK;
using Microsoft.Win32;
using Newtonsoft.Json;
using Syncfusion.Windows.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Returns the coordinate along the plane's normal axis: the crop box's min face when
        /// _lastCropUseMinSide is set, otherwise its max face. For example, XY with crop Z 10..50
        /// and the min side chosen gives 10. Free3D and any other value give 0.0.
        /// </summary>
        private double GetCurrentDepthForPlane(MeasurementPlane plane)
        {
            switch (plane)
            {
                case MeasurementPlane.XY:
                    return _lastCropUseMinSide ? _cropZMinWorld : _cropZMaxWorld;
                case MeasurementPlane.XZ:
                    return _lastCropUseMinSide ? _cropYMinWorld : _cropYMaxWorld;
                case MeasurementPlane.YZ:
                    return _lastCropUseMinSide ? _cropXMinWorld : _cropXMaxWorld;
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// Builds a new array and clamps each axis into its crop range on its own. With crop X
        /// 0..100, Y 0..100 and Z 0..200, the point (-5, 20, 300) becomes (0, 20, 200). If a min
        /// exceeds its max, the outer Math.Max makes the result that min. The input must have at
        /// least three elements.
        /// </summary>
        private double[] ClampToCropBox(double[] p)
        {
            return new double[]
            {
                Math.Max(_cropXMinWorld, Math.Min(_cropXMaxWorld, p[0])),
                Math.Max(_cropYMinWorld, Math.Min(_cropYMaxWorld, p[1])),
                Math.Max(_cropZMinWorld, Math.Min(_cropZMaxWorld, p[2]))
            };
        }

        /// <summary>
        /// Creates a one-cell plane, pale blue at 15% opacity, and adds it to the renderer. The
        /// source is kept in _measurementPlaneSource so UpdateMeasurementPlaneVisualization can
        /// move the same geometry later instead of making a new actor.
        /// </summary>
        private void CreateMeasurementPlaneActor()
        {
            var planeSource = vtkPlaneSource.New();
            planeSource.SetXResolution(1);
            planeSource.SetYResolution(1);

            var mapper = vtkPolyDataMapper.New();
            mapper.SetInputConnection(planeSource.GetOutputPort());

            _measurementPlaneActor = vtkActor.New();
            _measurementPlaneActor.SetMapper(mapper);

            _measurementPlaneActor.GetProperty().SetColor(0.8, 0.8, 1.0);
            _measurementPlaneActor.GetProperty().SetOpacity(0.15);

            _measurementPlaneSource = planeSource;
            _renderer.AddActor(_measurementPlaneActor);
        }

        /// <summary>
        /// Moves the translucent plane onto the crop face chosen for CurrentPlane. Free3D matches
        /// no case, so the old geometry stays, but the transform and render still run.
        /// </summary>
        private void UpdateMeasurementPlaneVisualization()
        {
            if (_measurementPlaneActor == null || _volume == null)
                return;

            if (_measurementPlaneSource == null)
                return;

            double x0 = _cropXMinWorld;
            double x1 = _cropXMaxWorld;
            double y0 = _cropYMinWorld;
            double y1 = _cropYMaxWorld;
            double z0 = _cropZMinWorld;
            double z1 = _cropZMaxWorld;

            // All three depths are computed up front; only the one along the current plane's
            // normal is used.
            double zDepth = _lastCropUseMinSide ? z0 : z1;
            double yDepth = _lastCropUseMinSide ? y0 : y1;
            double xDepth = _lastCropUseMinSide ? x0 : x1;

            switch (CurrentPlane)
            {
                case MeasurementPlane.XY:
                    // Origin is the min corner, Point1 runs along the first in-plane axis and
                    // Point2 along the second. With crop X 0..100, Y 0..80 and depth 10, the
                    // rectangle spans (0,0,10), (100,0,10) and (0,80,10).
                    _measurementPlaneSource.SetOrigin(x0, y0, zDepth);
                    _measurementPlaneSource.SetPoint1(x1, y0, zDepth);
                    _measurementPlaneSource.SetPoint2(x0, y1, zDepth);
                    break;
                case MeasurementPlane.XZ:
                    _measurementPlaneSource.SetOrigin(x0, yDepth, z0);
                    _measurementPlaneSource.SetPoint1(x1, yDepth, z0);
                    _measurementPlaneSource.SetPoint2(x0, yDepth, z1);
                    break;
                case MeasurementPlane.YZ:
                    _measurementPlaneSource.SetOrigin(xDepth, y0, z0);
                    _measurementPlaneSource.SetPoint1(xDepth, y1, z0);
                    _measurementPlaneSource.SetPoint2(xDepth, y0, z1);
                    break;
            }

            _measurementPlaneSource.Update();
            // The plane is built in volume data coordinates, so it gets the volume's user
            // transform to stay on the rendered volume.
            _measurementPlaneActor.SetUserTransform(BuildCurrentVolumeUserTransform());
            RenderWindow?.RenderWindow?.Render();
        }

        /// <summary>
        /// Runs only while a measurement is being created. The click goes screen position, then
        /// world point, then data point, then crop clamp, then plane snap, before it is stored as
        /// an endpoint.
        /// </summary>
        private void Iren_LeftButtonPressEvt(vtkObject sender, vtkObjectEventArgs e)
        {
            if (!_isCreating || _activeMeasurement == null)
                return;

            vtkRenderWindowInteractor iren = vtkRenderWindowInteractor.SafeDownCast(sender);
            if (iren == null) return;
            int[] pos = iren.GetEventPosition();

            // The third argument is the display z coordinate; the pick uses the renderer that
            // holds the volume and measurement actors.
            _picker.Pick(pos[0], pos[1], 0, _renderer);

            double[] worldPoint = _picker.GetPickPosition();
            // A pick that hit nothing shows up here as NaN in x, and the click is then ignored.
            if (double.IsNaN(worldPoint[0])) return;

            // The built transform is deep-copied before Inverse, so the transform itself stays as
            // it is and only the copy maps world points back to data space.
            vtkTransform volumeTransform = BuildCurrentVolumeUserTransform();
            vtkTransform inverse = vtkTransform.New();
            inverse.DeepCopy(volumeTransform);
            inverse.Inverse();
            double[] dataPoint = TransformPoint(inverse, worldPoint);
            double[] clamped = ClampToCropBox(dataPoint);
            double[] snapped = SnapToPlane(clamped, _activeMeasurement);

            // Kept in a local because AbortDrawing on the second click sets _activeMeasurement to
            // null. CreateOrUpdateLine still needs the finished measurement.
            Measurement measurement = _activeMeasurement;
            // The first click is told apart only by P1 still being exactly (0,0,0) on all three
            // axes.
            bool isFirstClick =
                _activeMeasurement.P1[0] == 0 &&
                _activeMeasurement.P1[1] == 0 &&
                _activeMeasurement.P1[2] == 0;

            if (isFirstClick)
            {
                ShowDrawingPlane();
                // Both endpoints get the same point, so the line has zero length and
                // CreateOrUpdateLine keeps it hidden until the second click.
                _activeMeasurement.P1 = snapped;
                _activeMeasurement.P2 = snapped;
            }
            else
            {
                // The second click finishes the measurement. AbortDrawing then clears the creation
                // state and hides the drawing plane and preview marker.
                _activeMeasurement.P2 = snapped;
                _isCreating = false;
                AbortDrawing();
            }

            CreateOrUpdateLine(measurement);
            RenderWindow.RenderWindow.Render();
        }

        /// <summary>
        /// Does nothing if the drawing plane was never created.
        /// </summary>
        private void HideDrawingPlane()
        {
            if (_drawPlaneActor == null)
                return;

            _drawPlaneActor.VisibilityOff();
            RenderWindow?.RenderWindow?.Render();
        }

        private void HidePreviewMarker()
        {
            _previewMarkerActor?.VisibilityOff();
        }

        /// <summary>
        /// Used both to cancel and to finish a measurement; it clears the active measurement and
        /// creation flag and hides both helper actors.
        /// </summary>
        private void AbortDrawing()
        {
            _activeMeasurement = null;
            _isCreating = false;

            HideDrawingPlane();
            HidePreviewMarker();
        }

        /// <summary>
        /// The sphere radius is 0.5% of the scene diagonal, so a diagonal of 200 gives a radius of
        /// 1. It is fixed when created. Lighting off, full ambient and no diffuse make it a flat
        /// yellow whatever the lights. It starts hidden.
        /// </summary>
        private void InitializePreviewMarker()
        {
            _previewMarkerSource = vtkSphereSource.New();
            _previewMarkerSource.SetRadius(GetSceneDiagonalLength() * 0.005);
            _previewMarkerSource.SetThetaResolution(16);
            _previewMarkerSource.SetPhiResolution(16);

            var mapper = vtkPolyDataMapper.New();
            mapper.SetInputConnection(_previewMarkerSource.GetOutputPort());

            _previewMarkerActor = vtkActor.New();
            _previewMarkerActor.SetMapper(mapper);

            var prop = _previewMarkerActor.GetProperty();
            prop.SetColor(1.0, 1.0, 0.0);
            prop.SetOpacity(1.0);
            prop.LightingOff();
            prop.SetAmbient(1.0);
            prop.SetDiffuse(0.0);

            _previewMarkerActor.VisibilityOff();
            _renderer.AddActor(_previewMarkerActor);
        }

        /// <summary>
        /// Puts the marker at a world position, creating it on first use. It sets no user
        /// transform, so a transform attached earlier by UpdatePreviewMarkerData stays in effect.
        /// </summary>
        private void UpdatePreviewMarker(double[] world)
        {
            if (_previewMarkerActor == null)
                InitializePreviewMarker();

            _previewMarkerActor.SetPosition(world[0], world[1], world[2]);
            _previewMarkerActor.VisibilityOn();
        }

        /// <summary>
        /// Takes a data-space point and attaches the volume's user transform, so the marker follows
        /// the volume as it moves.
        /// </summary>
        private void UpdatePreviewMarkerData(double[] dataPoint)
        {
            if (_previewMarkerActor == null)
                InitializePreviewMarker();

            _previewMarkerActor.SetUserTransform(BuildCurrentVolumeUserTransform());
            _previewMarkerActor.SetPosition(dataPoint[0], dataPoint[1], dataPoint[2]);
            _previewMarkerActor.VisibilityOn();
        }

        /// <summary>
        /// Sizes the drawing plane to the crop face for CurrentPlane, shows it, and aligns the
        /// camera to that plane. Returns early if there is no volume or the plane actor cannot be
        /// made.
        /// </summary>
        private void ShowDrawingPlane()
        {
            if (_volume == null)
                return;

            if (_drawPlaneActor == null || _drawPlaneSource == null)
                InitializeDrawPlane();

            // Checked again because InitializeDrawPlane may still leave either field null.
            if (_drawPlaneActor == null || _drawPlaneSource == null)
                return;

            // Prefer the resized volume bounds so the plane always covers the whole data,
            // even right after a volume resize (before crop has been re-initialized).
            var img = _volumeMapper?.GetInput();
            // Bounds come as xmin, xmax, ymin, ymax, zmin, zmax.
            double[] volumeBounds = img != null ? img.GetBounds() : _volume.GetBounds();
            double x0 = _cropXMinWorld;
            double x1 = _cropXMaxWorld;
            double y0 = _cropYMinWorld;
            double y1 = _cropYMaxWorld;
            double z0 = _cropZMinWorld;
            double z1 = _cropZMaxWorld;

            // An axis whose crop range is empty or inverted falls back to the volume bounds. For
            // example, crop X 0..0 with bounds 0..127 becomes 0..127.
            if (x1 <= x0) { x0 = volumeBounds[0]; x1 = volumeBounds[1]; }
            if (y1 <= y0) { y0 = volumeBounds[2]; y1 = volumeBounds[3]; }
            if (z1 <= z0) { z0 = volumeBounds[4]; z1 = volumeBounds[5]; }

            // The fallback is written back into the crop fields, so later clamping, snapping and
            // depth lookups use the same box as the plane.
            _cropXMinWorld = x0;
            _cropXMaxWorld = x1;
            _cropYMinWorld = y0;
            _cropYMaxWorld = y1;
            _cropZMinWorld = z0;
            _cropZMaxWorld = z1;

            switch (CurrentPlane)
            {
                case MeasurementPlane.XY:
                    {
                        double zDepth = _lastCropUseMinSide ? z0 : z1;
                        _drawPlaneSource.SetOrigin(x0, y0, zDepth);
                        _drawPlaneSource.SetPoint1(x1, y0, zDepth);
                        _drawPlaneSource.SetPoint2(x0, y1, zDepth);
                        break;
                    }

                case MeasurementPlane.XZ:
                    {
                        double yDepth = _lastCropUseMinSide ? y0 : y1;
                        _drawPlaneSource.SetOrigin(x0, yDepth, z0);
                        _drawPlaneSource.SetPoint1(x1, yDepth, z0);
                        _drawPlaneSource.SetPoint2(x0, yDepth, z1);
                        break;
                    }

                case MeasurementPlane.YZ:
                    {
                        double xDepth = _lastCropUseMinSide ? x0 : x1;
                        _drawPlaneSource.SetOrigin(xDepth, y0, z0);
                        _drawPlaneSource.SetPoint1(xDepth, y1, z0);
                        _drawPlaneSource.SetPoint2(xDepth, y0, z1);
                        break;
                    }

                // Free3D has no drawing plane, so it returns before the plane is shown or the
                // camera is aligned.
                default:
                    return;
            }

            _drawPlaneActor.SetUserTransform(BuildCurrentVolumeUserTransform());
            _drawPlaneActor.VisibilityOn();

            _drawPlaneSource.Update();
            // The plane is hidden for the render that follows the camera alignment and is switched
            // back on afterwards. It therefore shows from the next render onward.
            _drawPlaneActor.VisibilityOff();

            AlignCameraToCurrentPlane();
            RenderWindow?.RenderWindow?.Render();
            _drawPlaneActor.VisibilityOn();
        }

        /// <summary>
        /// Returns a new inverted copy, so the transform from BuildCurrentVolumeUserTransform stays
        /// as it was.
        /// </summary>
        private vtkTransform GetInverseVolumeTransform()
        {
            vtkTransform transform = BuildCurrentVolumeUserTransform();
            vtkTransform inv = vtkTransform.New();
            inv.DeepCopy(transform);
            inv.Inverse();
            return inv;
        }

        private void Measurement_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is Measurement m)
            {
                // Only these four properties redraw the line and label. Changes to any other
                // property, Name included, do not redraw here.
                if (e.PropertyName == "P1" || e.PropertyName == "P2" || e.PropertyName == "IsVisible" || e.PropertyName == "ColorBrush")
                {
                    CreateOrUpdateLine(m);
                    RenderWindow.RenderWindow.Render();
                }
            }
        }

        /// <summary>
        /// Each measurement Id gets one line actor, created once and then reused. Points, cell,
        /// polydata and mapper are rebuilt on every call. Endpoints stay in data space and the
        /// volume transform is applied to the actor.
        /// </summary>
        private void CreateOrUpdateLine(Measurement m)
        {
            if (m == null)
                return;

            if (!_lineActors.TryGetValue(m.Id, out var actor))
            {
                actor = vtkActor.New();
                actor.GetProperty().SetLineWidth(3f);
                _renderer.AddActor(actor);
                _lineActors[m.Id] = actor;
            }

            var pts = vtkPoints.New();
            pts.InsertNextPoint(m.P1[0], m.P1[1], m.P1[2]);
            pts.InsertNextPoint(m.P2[0], m.P2[1], m.P2[2]);

            var cells = vtkCellArray.New();
            // One line cell joining point indices 0 and 1.
            cells.InsertNextCell(2);
            cells.InsertCellPoint(0);
            cells.InsertCellPoint(1);

            var poly = vtkPolyData.New();
            poly.SetPoints(pts);
            poly.SetLines(cells);

            var mapper = vtkPolyDataMapper.New();
            mapper.SetInput(poly);

            actor.SetMapper(mapper);
            // Set from IsVisible here, but the zero-length check below can still hide it.
            actor.SetVisibility(m.IsVisible ? 1 : 0);

            vtkTransform volTx = BuildCurrentVolumeUserTransform();
            if (volTx != null)
                actor.SetUserTransform(volTx);

            // Only a SolidColorBrush changes the colour; any other brush leaves the actor's
            // current colour.
            if (m.ColorBrush is SolidColorBrush scb)
            {
                Color c = scb.Color;
                // Byte channels become VTK's 0..1 range, so R=255 gives 1.0 and 128 gives about
                // 0.502.
                actor.GetProperty().SetColor(c.R / 255.0, c.G / 255.0, c.B / 255.0);
            }

            // Length is measured between data-space endpoints, before the user transform. P1
            // (0,0,0) and P2 (3,4,0) give 5.
            double dx = m.P1[0] - m.P2[0];
            double dy = m.P1[1] - m.P2[1];
            double dz = m.P1[2] - m.P2[2];
            double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);

            // Below 1e-6 the measurement counts as degenerate, as right after the first click. The
            // line and any existing label are hidden, and no label is made.
            if (length < 1e-6)
            {
                actor.SetVisibility(0);
                if (_labelActors.TryGetValue(m.Id, out vtkFollower existingLabel))
                    existingLabel.SetVisibility(0);
                // The clipping range is reset after changing actors so new geometry isn't clipped.
                _renderer.ResetCameraClippingRange();
                return;
            }

            string text = m.Name + ": " + FormatMeasurementLength(length);

            double midDataX = (m.P1[0] + m.P2[0]) * 0.5;
            double midDataY = (m.P1[1] + m.P2[1]) * 0.5;
            double midDataZ = (m.P1[2] + m.P2[2]) * 0.5;

            // The label is a follower placed directly in world space, so the data midpoint is
            // transformed here. For (0,0,0)-(10,0,0) the midpoint is (5,0,0) before the transform.
            vtkTransform userTx = BuildCurrentVolumeUserTransform();
            double[] worldMid = TransformPoint(userTx, new[] { midDataX, midDataY, midDataZ });

            vtkFollower labelActor = CreateOrUpdateTextLabel(m.Id, text, worldMid[0], worldMid[1], worldMid[2]);

            if (m.ColorBrush is SolidColorBrush scb2)
            {
                Color c = scb2.Color;
                labelActor.GetProperty().SetColor(c.R / 255.0, c.G / 255.0, c.B / 255.0);
            }

            // The label needs both IsVisible and _showMeasurementLabels, while the line needs only
            // IsVisible.
            labelActor.SetVisibility(m.IsVisible && _showMeasurementLabels ? 1 : 0);
            _renderer.ResetCameraClippingRange();
        }

        /// <summary>
        /// Returns the diagonal of the volume's bounding box; bounds 0..30, 0..40, 0..0 give 50.
        /// Falls back to 100 when there is no volume or the diagonal is not positive.
        /// </summary>
        private double GetSceneDiagonalLength()
        {
            if (_volume == null)
                return 100.0;

            double[] b = _volume.GetBounds();
            double dx = b[1] - b[0];
            double dy = b[3] - b[2];
            double dz = b[5] - b[4];

            double diag = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            return diag > 0 ? diag : 100.0;
        }

        /// <summary>
        /// Makes a follower once per Id with flat, unlit shading. Each call rebuilds the vector
        /// text, scales it to 2% of the scene diagonal, and moves it toward the camera by the same
        /// amount so it sits in front of the line. A diagonal of 500 gives scale 10 and an offset
        /// of 10.
        /// </summary>
        private vtkFollower CreateOrUpdateTextLabel(Guid id, string text, double x, double y, double z)
        {
            vtkFollower actor;
            if (!_labelActors.TryGetValue(id, out actor))
            {
                actor = vtkFollower.New();

                var prop = actor.GetProperty();
                prop.SetColor(1, 1, 1);
                prop.SetOpacity(1.0);
                prop.SetDiffuse(0);
                prop.SetAmbient(1.0);
                prop.SetSpecular(0);

                _renderer.AddActor(actor);
                _labelActors[id] = actor;
            }

            vtkVectorText textSource = vtkVectorText.New();
            textSource.SetText(text);

            vtkPolyDataMapper mapper = vtkPolyDataMapper.New();
            mapper.SetInput(textSource.GetOutput());
            actor.SetMapper(mapper);

            double diag = GetSceneDiagonalLength();
            double s = diag * 0.02;
            actor.SetScale(s, s, s);

            double x0 = x;
            double y0 = y;
            double z0 = z;

            vtkCamera cam = _renderer.GetActiveCamera();
            if (cam != null)
            {
                // The offset runs against the direction of projection, toward the viewer. It uses
                // the camera at this moment and only changes when the label is rebuilt.
                double[] dop = cam.GetDirectionOfProjection();
                double distanceToCam = diag * 0.02;
                x0 -= dop[0] * distanceToCam;
                y0 -= dop[1] * distanceToCam;
                z0 -= dop[2] * distanceToCam;
            }

            actor.SetPosition(x0, y0, z0);
            // The follower turns to face this camera as it moves.
            actor.SetCamera(_renderer.GetActiveCamera());
            // Always made visible here; CreateOrUpdateLine sets the final visibility after this
            // returns.
            actor.SetVisibility(1);

            return actor;
        }
    
        /// <summary>
        /// Returns a copy of the point with the coordinate along the plane normal replaced. Free3D
        /// returns it unchanged before any lock is checked. The stored lock is used only while
        /// creating, with locking on and a lock set, and only for the active measurement. Otherwise
        /// the crop-face depth is used. For XY at depth 10, (3,4,7) becomes (3,4,10).
        /// </summary>
        private double[] SnapToPlane(double[] p, Measurement m)
        {
            var result = (double[])p.Clone();
            var currentPlane = CurrentPlane;

            if (currentPlane == MeasurementPlane.Free3D)
                return result;

            MeasurementPlane plane;
            double coord;

            if (_lockCurrentMeasurementToPlane &&
                _currentPlaneLock.HasValue &&
                ReferenceEquals(m, _activeMeasurement) &&
                _isCreating)
            {
                plane = _currentPlaneLock.Value.Plane;
                coord = _currentPlaneLock.Value.Coord;
            }
            else
            {
                plane = currentPlane;
                coord = GetCurrentDepthForPlane(plane);
            }

            switch (plane)
            {
                case MeasurementPlane.XY:
                    result[2] = coord;
                    break;
                case MeasurementPlane.XZ:
                    result[1] = coord;
                    break;
                case MeasurementPlane.YZ:
                    result[0] = coord;
                    break;
            }

            return result;
        }

        private void SortStamps()
        {
            if (Stamps == null) return;
            if (Stamps.Count <= 0) return;
            var s = Stamps.ToList();
            Stamps.Clear();
            foreach (var stamp in s) Stamps.Add(stamp);
        }
        /// <summary>
        /// Builds the synthetic sphere volume and passes it to ApplyProcessedVolume. Any exception
        /// is shown in a message box instead of being passed on.
        /// </summary>
        private void BtnFakeVolume_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = BuildFakeSphereVolume();
                ApplyProcessedVolume(result);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to create test volume:\n" + ex.Message,
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Builds an unsigned-char test volume. The XY voxel control sets both X and Y spacing, and
        /// a missing control means 1.0.
        /// </summary>
        private VolumeBuildResult BuildFakeTriangleVolume(int dimX = 128, int dimY = 128, int dimZ = 128)
        {
            double voxelX = updn2DXYVoxel?.Value ?? 1.0;
            double voxelY = updn2DXYVoxel?.Value ?? 1.0;
            double voxelZ = updn2DZVoxel?.Value ?? 1.0;

            double adjX = voxelX;
            double adjY = voxelY;
            double adjZ = voxelZ;

            var img = vtkImageData.New();
            img.SetExtent(0, dimX - 1, 0, dimY - 1, 0, dimZ - 1);
            img.SetSpacing(adjX, adjY, adjZ);
            img.SetNumberOfScalarComponents(1);
            img.SetScalarTypeToUnsignedChar();
            img.AllocateScalars();

            int[] dims = img.GetDimensions();
            // These are the largest indices, not counts; 128 voxels give 127 and a centre index of
            // 63.
            int xDim = dims[0] - 1;
            int yDim = dims[1] - 1;
            int zDim = dims[2] - 1;

            int cx = xDim / 2;
            int cy = yDim / 2;
            int cz = zDim / 2;

            for (int z = 0; z <= zDim; z++)
            {
                double relZ = z / (double)zDim;

                for (int y = 0; y <= yDim; y++)
                {
                    double relY = y / (double)yDim;

                    for (int x = 0; x <= xDim; x++)
                    {
                        double relX = x / (double)xDim;

                        // A voxel is inside when relX+relY < 1 and relZ < relX+0.05. Brightness
                        // rises with X: relX 0.5 gives 0.65, which becomes 165 after truncation.
                        bool insideTriangle =
                            (relX + relY < 1.0) &&
                            (relZ < relX + 0.05);

                        byte val = 0;

                        if (insideTriangle)
                        {
                            double brightness = 0.3 + 0.7 * relX;
                            val = (byte)(255 * brightness);
                        }

                        bool onCross =
                            (z == cz) ||
                            (x == cx) ||
                            (y == cy);

                        // Voxels on the three central planes become 150 only where the wedge left
                        // them 0.
                        if (onCross)
                        {
                            if (val == 0)
                                val = 150;
                        }
                        // Writes one byte per voxel through the scalar pointer, which only matches
                        // the unsigned-char scalar type set above.
                        IntPtr ptr = img.GetScalarPointer(x, y, z);
                        System.Runtime.InteropServices.Marshal.WriteByte(ptr, val);
                    }
                }
            }

            Console.WriteLine(
                $"[TEST] Fake TRI volume: " +
                $"{dims[0]}×{dims[1]}×{dims[2]} | spacing {adjX},{adjY},{adjZ}"
            );

            return new VolumeBuildResult
            {
                Processed = img,
                AdjustedVoxelX = adjX,
                AdjustedVoxelY = adjY,
                AdjustedVoxelZ = adjZ
            };
        }

        /// <summary>
        /// The ellipsoid is centred in index space with radii a quarter of each dimension; 128
        /// gives centre 63.5 and radius 32. Voxels inside are 255, outside 0.
        /// </summary>
        private VolumeBuildResult BuildFakeSphereVolume(int dimX = 128, int dimY = 128, int dimZ = 128)
        {
            double voxelX = updn2DXYVoxel?.Value ?? 1.0;
            double voxelY = updn2DXYVoxel?.Value ?? 1.0;
            double voxelZ = updn2DZVoxel?.Value ?? 1.0;

            double adjX = voxelX;
            double adjY = voxelY;
            double adjZ = voxelZ;

            vtkImageEllipsoidSource ellip = vtkImageEllipsoidSource.New();
            ellip.SetWholeExtent(0, dimX - 1, 0, dimY - 1, 0, dimZ - 1);
            ellip.SetCenter((dimX - 1) / 2.0, (dimY - 1) / 2.0, (dimZ - 1) / 2.0);
            ellip.SetRadius(dimX / 4.0, dimY / 4.0, dimZ / 4.0);
            ellip.SetInValue(255.0);
            ellip.SetOutValue(0.0);
            ellip.SetOutputScalarTypeToUnsignedChar();
            ellip.Update();

            vtkImageData img = ellip.GetOutput();
            // Spacing is set after Update, so the shape is round in index space but stretched in
            // world space. Spacing 1,1,2 makes it twice as long along Z.
            img.SetSpacing(adjX, adjY, adjZ);

            int[] dims = img.GetDimensions();
            Console.WriteLine(
                $"[TEST] Fake volume: {dims[0]}×{dims[1]}×{dims[2]} | spacing {adjX},{adjY},{adjZ}"
            );

            return new VolumeBuildResult
            {
                Processed = img,
                AdjustedVoxelX = adjX,
                AdjustedVoxelY = adjY,
                AdjustedVoxelZ = adjZ
            };
        }
        /// <summary>
        /// Needs at least two stamps. It copies the list so playback uses a fixed snapshot. It
        /// resets to the first segment and frame, optionally turns on fast mode, prepares the
        /// segment, and renders frame 0 at once before the timer takes over.
        /// </summary>
        private void BtnStampPreviewPlay_Click(object sender, RoutedEventArgs e)
        {
            var stamps = _volumeMetadata?.Stamps?.ToList();
            if (stamps == null || stamps.Count < 2)
            {
                MessageBox.Show("Need at least 2 stamps to preview.", "Stamp Preview",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _stampPreviewStamps = new List<Stamp>(stamps);

            _stampPreviewSegmentIndex = 0;
            _stampPreviewFrameInSegment = 0;

            if (chkFastStampPreview.IsChecked == true)
            {
                EnableFastStampPreview();
            }

            PrepareStampPreviewSegment();

            _stampPreviewIsPlaying = true;

            RenderCurrentStampPreviewFrame();

            _stampPreviewTimer.Start();
        }

        /// <summary>
        /// Each segment plays the move frames first, then the orbit frames. Any frame that falls
        /// outside both phases shows the segment's end state B.
        /// </summary>
        private void RenderCurrentStampPreviewFrame()
        {
            if (_stampPreviewSegmentTotalFrames <= 0)
                return;

            if (_stampPreviewSegmentMoveFrames > 0 &&
                _stampPreviewFrameInSegment < _stampPreviewSegmentMoveFrames)
            {
                if (_stampPreviewSegHasMovement)
                {
                    // t runs from 0 to 1 inclusive over the move frames; with 5 move frames, frame
                    // 2 gives t=0.5. A single move frame jumps straight to 1.
                    double tMove = _stampPreviewSegmentMoveFrames <= 1
                        ? 1.0
                        : _stampPreviewFrameInSegment / (double)(_stampPreviewSegmentMoveFrames - 1);

                    // Dispatcher.Invoke runs the update on the window's dispatcher thread and
                    // blocks until it is done.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ApplyInterpolatedState(_stampPreviewSegA, _stampPreviewSegB, tMove);
                        RenderWindow.RenderWindow.Render();
                    }));
                }
                else
                {
                    // A segment with no movement holds state A for the whole move phase.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ApplyStampState(_stampPreviewSegA);
                        RenderWindow.RenderWindow.Render();
                    }));
                }
            }
            else if (_stampPreviewSegHasRotation && _previewOrbitAxis != null && _previewOrbitBaseFocal != null && _previewOrbitBaseDir != null && _previewOrbitBaseUp != null)
            {
                // The orbit index is clamped to 0..orbitFrames-1. With 11 orbit frames, orbit
                // frame 5 gives t=0.5 and half of StampTotalOrbitAngle, signed by
                // _previewOrbitAngleSign.
                int orbitFrame = _stampPreviewFrameInSegment - _stampPreviewSegmentMoveFrames;
                if (orbitFrame < 0) orbitFrame = 0;
                if (orbitFrame >= _stampPreviewSegmentOrbitFrames)
                    orbitFrame = _stampPreviewSegmentOrbitFrames - 1;

                double tOrbit = _stampPreviewSegmentOrbitFrames <= 1
                    ? 1.0
                    : orbitFrame / (double)(_stampPreviewSegmentOrbitFrames - 1);

                double angle = StampTotalOrbitAngle * tOrbit * _previewOrbitAngleSign;

                Dispatcher.Invoke(new Action(() =>
                {
                    var cam = _renderer.GetActiveCamera();

                    // The stored base direction and up vector are rotated by the same angle about
                    // the orbit axis. The camera position becomes the fixed focal point plus the
                    // rotated direction.
                    double[] newDir = RotateVectorAroundAxis(_previewOrbitBaseDir, _previewOrbitAxis, angle);
                    double[] newUp = RotateVectorAroundAxis(_previewOrbitBaseUp, _previewOrbitAxis, angle);

                    cam.SetFocalPoint(_previewOrbitBaseFocal[0], _previewOrbitBaseFocal[1], _previewOrbitBaseFocal[2]);
                    cam.SetPosition(
                        _previewOrbitBaseFocal[0] + newDir[0],
                        _previewOrbitBaseFocal[1] + newDir[1],
                        _previewOrbitBaseFocal[2] + newDir[2]);
                    cam.SetViewUp(newUp[0], newUp[1], newUp[2]);

                    _renderer.ResetCameraClippingRange();
                    RenderWindow.RenderWindow.Render();
                }));
            }
            else
            {
                // Reached when the segment has no rotation or the orbit base vectors are missing;
                // it shows the segment's end state B.
                Dispatcher.Invoke(new Action(() =>
                {
                    ApplyStampState(_stampPreviewSegB);
                    RenderWindow.RenderWindow.Render();
                }));
            }
        }
    }
}
