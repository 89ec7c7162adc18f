/*
 * Handles the viewer's view state: camera snapshots, volume orientation, lighting, cropping, voxel
 * spacing, the scale bar, opacity and background. Orientation changes build one VTK transform
 * about the data centre and give it to the volume, surface actor and axes assembly. The camera
 * snapshot taken before a rotation is moved by the same transform and kept in
 * _pendingCameraRestore, and the crop sliders are captured into _pendingCrop, so both can be put
 * back after the reload that CommitOrientationAndReload starts. Lighting and opacity handlers read
 * the WPF controls, write the values into the shared _volumeProperty, and then render.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Microsoft.Win32;
using Newtonsoft.Json;
using Syncfusion.Windows.Shared;
using Kitware.mummy.Runtime;
using Kitware.VTK;
using System;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.IO.Packaging;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Crop ranges waiting to be reapplied; they are only used while _pendingRestoreCrop is
        /// set.
        /// </summary>
        private MainWindow.CropRanges _pendingCrop;

        /// <summary>
        /// Must run before the reload starts, because the reload can change the sliders and their
        /// current values would then be lost.
        /// </summary>
        private void RequestCropRestoreAfterReload()
        {
            // Use current UI values as "desired crop"
            _pendingCrop = CaptureCropRangesFromUI();
            _pendingRestoreCrop = true;
        }

        // Serializable snapshot of the camera
        private static CameraState CaptureCameraState(vtkCamera cam)
        {
            // A null camera gives a null snapshot, and ApplyCameraState and TransformCameraState
            // both pass a null snapshot through without doing anything.
            if (cam == null) return null;
            // The arrays are cloned so that later camera moves cannot change a snapshot that has
            // already been taken.
            return new CameraState
            {
                Position = (double[])cam.GetPosition().Clone(),
                FocalPoint = (double[])cam.GetFocalPoint().Clone(),
                ViewUp = (double[])cam.GetViewUp().Clone(),
                ViewAngle = cam.GetViewAngle()
            };
        }

        // Apply a snapshot back to the current camera
        private static void ApplyCameraState(vtkCamera cam, CameraState s)
        {
            // Each part of the snapshot below is applied only if it is present and valid, so a
            // partial snapshot still restores what it can.
            if (cam == null || s == null) return;

            // The focal point is set before the position, and the view-up vector after both, so
            // the view-up is applied to the final viewing direction.
            if (s.FocalPoint != null && s.FocalPoint.Length >= 3)
                cam.SetFocalPoint(s.FocalPoint[0], s.FocalPoint[1], s.FocalPoint[2]);
            if (s.Position != null && s.Position.Length >= 3)
                cam.SetPosition(s.Position[0], s.Position[1], s.Position[2]);
            if (s.ViewUp != null && s.ViewUp.Length >= 3)
                cam.SetViewUp(s.ViewUp[0], s.ViewUp[1], s.ViewUp[2]);
            // Angles outside the open range (0, 180) degrees are skipped, which includes the
            // default 0 of a snapshot that was never filled in.
            if (s.ViewAngle > 0 && s.ViewAngle < 180)
                cam.SetViewAngle(s.ViewAngle);
        }


        // Apply a 4x4 transform to a point.
        private static double[] TransformPoint(vtkTransform t, double[] p)
        {
            // Returns the same array, not a copy, when there is no transform or the point has
            // fewer than three components.
            if (t == null || p == null || p.Length < 3) return p;
            var m = t.GetMatrix(); // includes translate + rotations

            // Homogeneous multiply with w=1
            double x = m.GetElement(0, 0) * p[0] + m.GetElement(0, 1) * p[1] + m.GetElement(0, 2) * p[2] + m.GetElement(0, 3);
            // The fourth row of the matrix is not used, so the result assumes an affine transform
            // and never divides by w.
            double y = m.GetElement(1, 0) * p[0] + m.GetElement(1, 1) * p[1] + m.GetElement(1, 2) * p[2] + m.GetElement(1, 3);
            double z = m.GetElement(2, 0) * p[0] + m.GetElement(2, 1) * p[1] + m.GetElement(2, 2) * p[2] + m.GetElement(2, 3);

            return new double[] { x, y, z };
        }

        // Apply a 4x4 transform to a direction (ignores translation)
        private static double[] TransformVector(vtkTransform t, double[] v)
        {
            // Like TransformPoint, this hands back the input array unchanged when there is nothing
            // to transform.
            if (t == null || v == null || v.Length < 3) return v;
            var m = t.GetMatrix();

            double x = m.GetElement(0, 0) * v[0] + m.GetElement(0, 1) * v[1] + m.GetElement(0, 2) * v[2];
            double y = m.GetElement(1, 0) * v[0] + m.GetElement(1, 1) * v[1] + m.GetElement(1, 2) * v[2];
            double z = m.GetElement(2, 0) * v[0] + m.GetElement(2, 1) * v[1] + m.GetElement(2, 2) * v[2];

            // Normalize
            double d = Math.Sqrt(x * x + y * y + z * z);
            // A vector whose length is at or below 1e-12 is returned as computed rather than
            // divided by almost zero.
            if (d > 1e-12) { x /= d; y /= d; z /= d; }
            return new double[] { x, y, z };
        }

        /// <summary>
        /// Position and focal point move as points and view-up moves as a direction, so the camera
        /// keeps its pose relative to data that has been moved by t. The view angle is copied
        /// unchanged.
        /// </summary>
        private static CameraState TransformCameraState(CameraState s, vtkTransform t)
        {
            if (s == null || t == null) return s;
            return new CameraState
            {
                Position = TransformPoint(t, s.Position),
                FocalPoint = TransformPoint(t, s.FocalPoint),
                ViewUp = TransformVector(t, s.ViewUp),
                ViewAngle = s.ViewAngle
            };
        }

        /// <summary>
        /// Deep-copies the matrix so the copy stays fixed when the source is later edited or
        /// released; a null input gives null.
        /// </summary>
        private static vtkMatrix4x4 CloneMatrix(vtkMatrix4x4 m)
        {
            if (m == null) return null;
            var c = vtkMatrix4x4.New();
            c.DeepCopy(m);
            return c;
        }

        /// <summary>
        /// Returns a new matrix holding a × b, so with column vectors b is applied first.
        /// </summary>
        private static vtkMatrix4x4 Multiply(vtkMatrix4x4 a, vtkMatrix4x4 b)
        {
            var r = vtkMatrix4x4.New();

            vtkMatrix4x4.Multiply4x4(a, b, r);
            return r;
        }

        /// <summary>
        /// The pending matrix takes priority over the applied one; with neither set, the actors are
        /// left as they are.
        /// </summary>
        private void ApplyVolumeOrientationToActors()
        {
            // Always work from the currently applied matrix
            vtkMatrix4x4 M =
                _pendingVolumeOrientationMatrix ?? _volumeOrientationMatrix;

            if (M == null)
                return;

            // When no centre has been cached and none can be found, the origin is used, so M then
            // rotates about (0,0,0).
            double[] C = _volumeCenter ?? GetCurrentDataCenter();
            if (C == null || C.Length < 3)
                C = new double[3];

            // Build a single transform:
            // final = T(C) * M * T(-C)
            // ⇒ rotation + translation is applied ONCE, so total motion = exactly M
            var t = vtkTransform.New();
            // With PostMultiply each later call is applied after the earlier ones, so the three
            // calls below compose right to left into the formula above.
            t.PostMultiply();
            t.Identity();
            t.Translate(-C[0], -C[1], -C[2]);
            t.Concatenate(M);
            t.Translate(C[0], C[1], C[2]);

            // All three props get the same transform object, so they stay aligned with each other.
            _volume?.SetUserTransform(t);
            _surfaceActor?.SetUserTransform(t);
            _xyzAssembly?.SetUserTransform(t);

            // After being applied, the pending matrix is copied in as the current one and cleared,
            // so calling this again reuses the same M and does not add to it.
            if (_pendingVolumeOrientationMatrix != null)
            {
                _volumeOrientationMatrix = CloneMatrix(_pendingVolumeOrientationMatrix);
                _pendingVolumeOrientationMatrix = null;
            }
        }



        /// <summary>
        /// The base transform is reset even when the mapper has no input, but then _volumeCenter is
        /// left as it was.
        /// </summary>
        private void CacheInitialVolumeState()
        {
            if (_volume == null)
                return;

            _baseTransform = vtkTransform.New();
            _baseTransform.Identity();

            vtkImageData data = _volumeMapper.GetInput();
            if (data == null)
                return;

            // The centre is the midpoint of the bounds; for example, bounds (0,200, 0,100, 0,50)
            // give (100, 50, 25).
            double[] b = data.GetBounds();
            _volumeCenter = new double[]
            {
        0.5 * (b[0] + b[1]),
        0.5 * (b[2] + b[3]),
        0.5 * (b[4] + b[5])
            };
        }


        /// <summary>
        /// After the angles are zeroed, ApplyOrientation returns at its first zero-angle check, so
        /// this handler changes only the stored angles.
        /// </summary>
        private void ResetOrientation_Click(object sender, RoutedEventArgs e)
        {
            _rotX = _rotY = _rotZ = 0;
            ApplyOrientation();
        }

        private void ApplyOrientation()
        {
            if (_volume == null)
                return;

            // Angles all below 1e-9 count as no rotation, and the method returns before capturing
            // the crop or changing the camera.
            if (Math.Abs(_rotX) < 1e-9 &&
                Math.Abs(_rotY) < 1e-9 &&
                Math.Abs(_rotZ) < 1e-9)
                return;

            RequestCropRestoreAfterReload();
            // Center of the DATA, not the prop center
            double[] center = GetCurrentDataCenter();
            // Falls back to the cached centre and then to the origin when the data centre cannot
            // be read.
            if (center == null || center.Length < 3)
                center = _volumeCenter ?? new double[3];

            // The transform pre-multiplies, so T(center) * R * T(-center) takes the calls in that
            // order and rotates about the centre.
            var t = vtkTransform.New();
            t.Identity();
            t.Translate(center[0], center[1], center[2]);

            // Rotations are applied X, then Y, then Z; with pre-multiplication a point is rotated
            // about Z first, then Y, then X.
            if (Math.Abs(_rotX) > 1e-9) t.RotateX(_rotX);
            if (Math.Abs(_rotY) > 1e-9) t.RotateY(_rotY);
            if (Math.Abs(_rotZ) > 1e-9) t.RotateZ(_rotZ);

            t.Translate(-center[0], -center[1], -center[2]);
            if (_renderer != null)
            {
                // The camera as it is now is moved by the same transform and kept for after the
                // reload, so the view stays fixed relative to the rotated data.
                var cam = _renderer.GetActiveCamera();
                var beforeCam = CaptureCameraState(cam);
                _pendingCameraRestore = TransformCameraState(beforeCam, t);

            }
            _volume.SetUserTransform(t);
            _surfaceActor?.SetUserTransform(t);
            _xyzAssembly?.SetUserTransform(t);
            // Called last, after the crop, the camera restore and the actor transforms are all in
            // place.
            CommitOrientationAndReload();

            // No camera/window-level/force reset here
        }



        private void ApplyLightingFromUI()
        {
            if (_volumeProperty == null) return;

            // 1) Enable/disable shading on the volume property (so GPU uses shading)
            bool useShading = (chkEnableShading?.IsChecked == true);
            // The shade flag is set again further down from the same checkbox, so both settings
            // always agree.
            if (useShading)
                _volumeProperty.ShadeOn();
            else
                _volumeProperty.ShadeOff();

            // 2) Read material values from UI (with safe fallbacks)
            double ambient = GetDouble(txtAmbient, 0.12);
            double diffuse = GetDouble(txtDiffuse, 0.95);
            double specular = GetDouble(txtSpecular, 0.10);
            // These are the amounts of ambient, diffuse and specular light and the specular
            // exponent.
            double specPower = GetDouble(txtSpecularPower, 18);

            // IMPORTANT: set on volume property (this is what ray marching uses)
            _volumeProperty.SetAmbient(ambient);
            _volumeProperty.SetDiffuse(diffuse);
            _volumeProperty.SetSpecular(specular);
            _volumeProperty.SetSpecularPower(specPower);

            // Keep gradient opacity (no-op if null)
            if (_gradOpacity != null)
                _volumeProperty.SetGradientOpacity(_gradOpacity);

            // With shading off, gradient opacity is switched off as well, so the gradient curve
            // only has an effect on a shaded volume.
            bool shading = (chkEnableShading?.IsChecked == true);
            _volumeProperty.SetShade(shading ? 1 : 0);
            if (shading)
                _volumeProperty.DisableGradientOpacityOff();
            else
                _volumeProperty.DisableGradientOpacityOn();

            // The same material values are passed on to the other render layers, so every layer
            // matches the main volume.
            ApplyLightingToAllLayers(shading, ambient, diffuse, specular, specPower);

            RenderWindow.RenderWindow.Render();
        }
        /// <summary>
        /// Lights are placed relative to the volume's bounds: the centre is the midpoint and the
        /// offsets are the full extents.
        /// </summary>
        private void SetupLightsForCurrentPreset()
        {
            if (_renderer == null || _volume == null)
                return;

            // Volume bounds (data space)
            double[] b = _volume.GetBounds();
            double cx = 0.5 * (b[0] + b[1]);
            double cy = 0.5 * (b[2] + b[3]);
            double cz = 0.5 * (b[4] + b[5]);

            // For bounds 0..100 on every axis, the centre is (50,50,50) and the key light sits at
            // (150,150,150).
            double dx = (b[1] - b[0]);
            double dy = (b[3] - b[2]);
            double dz = (b[5] - b[4]);


            double globalIntensity = GetDouble(txtLightIntensity, 1.0);

            // Get current preset tag
            string preset = _currentLightingPreset;
            // A ComboBoxItem with a string Tag overrides the stored preset; otherwise the last
            // preset is kept.
            if ((cmbLightingPreset?.SelectedItem is ComboBoxItem item) &&
                item.Tag is string tag)
            { preset = tag; }
            _currentLightingPreset = preset;
            // Remove old lights
            _renderer.AutomaticLightCreationOff();
            _renderer.RemoveAllLights();
            // The light fields are cleared so that only lights from the selected preset are
            // referenced afterwards.
            _keyLight = _fillLight = _rimLight = _headlight = null;

            switch (preset)
            {
                // A headlight follows the camera, so its position does not depend on the bounds.
                case "Headlight":
                    // camera-following headlight
                    _headlight = vtkLight.New();
                    _headlight.SetLightTypeToHeadlight();
                    _headlight.SetIntensity(1.0 * globalIntensity);
                    _renderer.AddLight(_headlight);
                    break;

                case "Spot":
                    _keyLight = vtkLight.New();
                    _keyLight.SetLightTypeToSceneLight();
                    // Positional mode is needed for the cone angle and exponent to have any
                    // effect.
                    _keyLight.SetPositional(1);
                    _keyLight.SetConeAngle(25.0);
                    _keyLight.SetExponent(10.0);          // quick way to “focus” the beam
                    _keyLight.SetPosition(cx + dx, cy + dy, cz + dz);
                    _keyLight.SetFocalPoint(cx, cy, cz);
                    _keyLight.SetColor(1, 1, 1);
                    _keyLight.SetIntensity(1.2 * globalIntensity);
                    _renderer.AddLight(_keyLight);
                    break;
                case "Flat":
                    _keyLight = vtkLight.New();
                    _keyLight.SetLightTypeToSceneLight();
                    _keyLight.SetPosition(cx + dx, cy + dy, cz + dz);
                    _keyLight.SetFocalPoint(cx, cy, cz);
                    _keyLight.SetColor(1, 1, 1);
                    _keyLight.SetIntensity(0.3 * globalIntensity);  // weaker = softer shadows
                    _renderer.AddLight(_keyLight);
                    break;

                // Any tag not matched above, null included, falls through to the three-point
                // setup.
                case "ThreePoint":
                default:
                    // Key
                    _keyLight = vtkLight.New();
                    _keyLight.SetLightTypeToSceneLight();
                    _keyLight.SetPosition(cx + dx, cy + dy, cz + dz);
                    _keyLight.SetFocalPoint(cx, cy, cz);
                    _keyLight.SetColor(1, 1, 1);
                    _keyLight.SetIntensity(0.9 * globalIntensity);
                    _renderer.AddLight(_keyLight);

                    // Fill
                    _fillLight = vtkLight.New();
                    _fillLight.SetLightTypeToSceneLight();
                    // For bounds 0..100 this puts the fill light at (-50, 20, 50), on the side
                    // opposite the key light and a little below the centre.
                    _fillLight.SetPosition(cx - dx, cy - 0.3 * dy, cz);
                    _fillLight.SetFocalPoint(cx, cy, cz);
                    _fillLight.SetColor(0.8, 0.9, 1.0);
                    _fillLight.SetIntensity(0.4 * globalIntensity);
                    _renderer.AddLight(_fillLight);

                    // Rim
                    _rimLight = vtkLight.New();
                    _rimLight.SetLightTypeToSceneLight();
                    // For bounds 0..100 the rim light is at (50, -50, 50), straight below the
                    // centre along Y.
                    _rimLight.SetPosition(cx, cy - dy, cz);
                    _rimLight.SetFocalPoint(cx, cy, cz);
                    _rimLight.SetColor(1, 1, 1);
                    _rimLight.SetIntensity(0.6 * globalIntensity);
                    _renderer.AddLight(_rimLight);
                    break;
            }

            RenderWindow.RenderWindow.Render();
        }

        private void chkEnableShading_Click(object sender, RoutedEventArgs e)
        {
            ApplyLightingFromUI();
        }


        private void cmbLightingPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetupLightsForCurrentPreset();
        }

        private void LightingNumeric_ValueChanged(object sender, RoutedEventArgs e)
        {
            // Runs both steps, because the intensity field is read only while the lights are being
            // rebuilt.
            ApplyLightingFromUI();
            SetupLightsForCurrentPreset(); // so intensity changes react immediately
        }




        /// <summary>
        /// Rotates v by angleDeg degrees around axis, right-handed, and normalises the axis first.
        /// For example, (1,0,0) rotated 90° about (0,0,1) gives cos 0, sin 1 and cross (0,1,0), so
        /// the result is (0,1,0).
        /// </summary>
        private static double[] RotateVectorAroundAxis(double[] v, double[] axis, double angleDeg)
        {
            double angleRad = angleDeg * Math.PI / 180.0;

            double ux = axis[0], uy = axis[1], uz = axis[2];
            double len = Math.Sqrt(ux * ux + uy * uy + uz * uz);
            // A zero-length axis gives back an unrotated copy of v.
            if (len == 0) return (double[])v.Clone();

            ux /= len; uy /= len; uz /= len;

            double cos = Math.Cos(angleRad);
            double sin = Math.Sin(angleRad);

            double x = v[0], y = v[1], z = v[2];

            // Rodrigues' rotation formula:
            // v_rot = v*cos + (axis × v)*sin + axis*(axis·v)*(1-cos)
            double dot = (ux * x + uy * y + uz * z);

            double crossX = uy * z - uz * y;
            double crossY = uz * x - ux * z;
            double crossZ = ux * y - uy * x;

            double rx = x * cos + crossX * sin + ux * dot * (1 - cos);
            double ry = y * cos + crossY * sin + uy * dot * (1 - cos);
            double rz = z * cos + crossZ * sin + uz * dot * (1 - cos);

            return new double[] { rx, ry, rz };
        }

        /// <summary>
        /// Two stamps count as equal only if each component of position, focal point and view-up,
        /// and the view angle, differ by less than eps.
        /// </summary>
        private bool AreStampViewsEqual(Stamp a, Stamp b, double eps = 1e-3)
        {
            if (a == null || b == null)
                return false;

            // A stamp without full camera data never matches, not even a second stamp with the
            // same data missing.
            if (a.CameraPosition == null || b.CameraPosition == null ||
                a.CameraFocalPoint == null || b.CameraFocalPoint == null ||
                a.CameraViewUp == null || b.CameraViewUp == null)
                return false;

            bool posEq =
                Math.Abs(a.CameraPosition[0] - b.CameraPosition[0]) < eps &&
                Math.Abs(a.CameraPosition[1] - b.CameraPosition[1]) < eps &&
                Math.Abs(a.CameraPosition[2] - b.CameraPosition[2]) < eps;

            bool focalEq =
                Math.Abs(a.CameraFocalPoint[0] - b.CameraFocalPoint[0]) < eps &&
                Math.Abs(a.CameraFocalPoint[1] - b.CameraFocalPoint[1]) < eps &&
                Math.Abs(a.CameraFocalPoint[2] - b.CameraFocalPoint[2]) < eps;

            bool upEq =
                Math.Abs(a.CameraViewUp[0] - b.CameraViewUp[0]) < eps &&
                Math.Abs(a.CameraViewUp[1] - b.CameraViewUp[1]) < eps &&
                Math.Abs(a.CameraViewUp[2] - b.CameraViewUp[2]) < eps;

            bool viewAngleEq = Math.Abs(a.ViewAngle - b.ViewAngle) < eps;

            return posEq && focalEq && upEq && viewAngleEq;
        }

        /// <summary>
        /// Restores camera, crop, material and measurements from a stamp; each part is skipped when
        /// its target object is null.
        /// </summary>
        private void ApplyStampState(Stamp s)
        {
            if (s == null || _renderer == null)
                return;

            var cam = _renderer.GetActiveCamera();
            // The camera is changed only when all three vectors are present; the view angle is set
            // without a range check.
            if (cam != null && s.CameraPosition != null && s.CameraFocalPoint != null && s.CameraViewUp != null)
            {
                cam.SetPosition(s.CameraPosition[0], s.CameraPosition[1], s.CameraPosition[2]);
                cam.SetFocalPoint(s.CameraFocalPoint[0], s.CameraFocalPoint[1], s.CameraFocalPoint[2]);
                cam.SetViewUp(s.CameraViewUp[0], s.CameraViewUp[1], s.CameraViewUp[2]);
                cam.SetViewAngle(s.ViewAngle);
            }

            // Crop
            if (_volumeMapper != null)
            {
                // Cropping is always switched on, and the stamp's planes are passed as min/max
                // pairs for X, Y and Z.
                _volumeMapper.CroppingOn();
                _volumeMapper.SetCroppingRegionPlanes(
                    s.CropX1, s.CropX2,
                    s.CropY1, s.CropY2,
                    s.CropZ1, s.CropZ2);
            }

            if (_volumeProperty != null)
            {
                _volumeProperty.SetShade(s.LightingEnabled ? 1 : 0);
                _volumeProperty.SetAmbient(s.Ambient);
                _volumeProperty.SetDiffuse(s.Diffuse);
                _volumeProperty.SetSpecular(s.Specular);
                _volumeProperty.SetSpecularPower(s.SpecularPower);

                // Gradient opacity is switched on and off with the lighting flag here too,
                // matching ApplyLightingFromUI.
                if (s.LightingEnabled)
                    _volumeProperty.DisableGradientOpacityOff();
                else
                    _volumeProperty.DisableGradientOpacityOn();
            }

            ApplyStampMeasurements(s);

            // The clipping range is recomputed after the camera move so the near and far planes
            // cover the volume from its new viewpoint.
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }



        public void ApplySpacingFromControls()
        {
            if (_volumeMapper == null) return;

            var image = _volumeMapper.GetInput();
            if (image == null) return;

            // Scale + skip from UI
            int scalePercent = (int)updn2DScale.Value.Value;
            // The scale is clamped to at least 1%, so a value of 0 cannot cause division by zero.
            double scaleFactor = Math.Max(0.01, scalePercent / 100.0);

            int skip = Math.Max(1, (int)updnSkipImages.Value.Value);

            // Physical voxel sizes (µm)
            double physXY = updn2DXYVoxel.Value.Value; // X,Y
            double physY = updn2DXYVoxel.Value.Value; // X,Y
            double physZ = updn2DZVoxel.Value.Value; // Z

            // Effective spacing: physical size divided by scale factor
            double vx = physXY / scaleFactor;  // X spacing
            double vy = physY / scaleFactor;  // Y spacing (same as X)
            // For example, 50% scale with an XY voxel of 2 µm gives X and Y spacing 4; a Z voxel
            // of 3 µm with skip 2 gives Z spacing 6.
            double vz = physZ * skip;     // Z spacing (remember skip)

            image.SetSpacing(vx, vy, vz);

            Console.WriteLine($"[INFO] Updated spacing to: {vx:0.###}, {vy:0.###}, {vz:0.###}");

            // The scale bar is rebuilt from the new spacing, since its length comes from
            // dimensions times spacing.
            if (chkScaleBar?.IsChecked == true)
            {
                CreateOrUpdateScaleBar();
            }
            // keep the crop box logic
            try { ApplyCroppingFromSliders(); } catch { }

            // Runs after the cropping call, so the crop sliders end at their full range and
            // cropping is off.
            ResetRender();
            RenderWindow?.RenderWindow?.Render();

            UpdateVolumeMetadata(image);
        }


        private void ResetRender()
        {
            // Each slider is set to 0..100 only if it exists.
            if (rsCropX != null)
            {
                rsCropX.RangeStart = 0;
                rsCropX.RangeEnd = 100;
            }

            if (rsCropY != null)
            {
                rsCropY.RangeStart = 0;
                rsCropY.RangeEnd = 100;
            }

            if (rsCropZ != null)
            {
                rsCropZ.RangeStart = 0;
                rsCropZ.RangeEnd = 100;
            }

            vtkSmartVolumeMapper mapper = _volume.GetMapper() as vtkSmartVolumeMapper;
            if (mapper == null)
                return;

            // Only a vtkSmartVolumeMapper is changed here; with any other mapper, cropping stays
            // as it was.
            mapper.CroppingOff();
        }
        // --- helper: pick a “nice” number for the bar (1–2–5 pattern × power of 10) ---
        private double PickNiceLength(double target)
        {
            // Candidates are taken only from the target's own power of ten, so the result can fall
            // below the target. For example, 3000 gives 2000 and 9000 gives 5000.
            if (target <= 0) return 0;

            // e.g. target = 3000 -> exponent = 3 (10^3)
            double exponent = Math.Floor(Math.Log10(target));
            double baseVal = Math.Pow(10, exponent);

            // candidates: 1, 2, 5 × 10^n around the target
            double[] multipliers = { 1.0, 2.0, 5.0 };
            double best = baseVal;
            double bestDiff = double.MaxValue;

            // On a tie, the earlier and smaller candidate is kept, because only a strictly smaller
            // difference replaces it.
            foreach (double m in multipliers)
            {
                double candidate = m * baseVal;
                double diff = Math.Abs(candidate - target);
                if (diff < bestDiff)
                {
                    bestDiff = diff;
                    best = candidate;
                }
            }

            return best;
        }

        // --- helper: label text (µm or mm) ---
        private string FormatLengthLabel(double lengthUm)
        {
            // For example, 2000 is shown as "2 mm" and 500 as "500 µm".
            if (lengthUm >= 1000.0)
            {
                double mm = lengthUm / 1000.0;
                return $"{mm:0.##} mm";
            }
            else
            {
                return $"{lengthUm:0.##} µm";
            }
        }

        // --- main: create/update the bar + label ---
        private void CreateOrUpdateScaleBar()
        {
            if (_renderer == null || _volumeMapper == null)
                return;

            var image = _volumeMapper.GetInput();
            if (image == null)
                return;

            int[] dims = image.GetDimensions();
            double[] sp = image.GetSpacing();

            // Physical size in µm for X and Y
            double sizeX = dims[0] * sp[0];
            double sizeY = dims[1] * sp[1];
            double sizeZ = dims[2] * sp[2];

            // Zero or negative extents leave any existing bar as it is.
            if (sizeX <= 0 || sizeY <= 0)
                return;

            // Target: e.g. 1/4 of in-plane width
            double target = sizeX / 4.0;
            double length = PickNiceLength(target);
            if (length <= 0)
                return;

            // Put bar near the lower-left corner of XY at z=0, in physical coordinates
            double xMin = sizeX * 0.05;
            double yCenter = sizeY * 0.05;
            double zBase = 0.0;

            double x0 = xMin;
            double y0 = yCenter;
            double z0 = zBase;
            double x1 = x0 + length;
            double y1 = y0;
            double z1 = z0;

            // --- bar ---
            vtkLineSource lineSource;
            vtkPolyDataMapper mapper;

            // On the first call the line pipeline is built; later calls find the same line source
            // again through the mapper's input connection.
            if (_scaleBarActor == null)
            {
                lineSource = vtkLineSource.New();
                mapper = vtkPolyDataMapper.New();
                mapper.SetInputConnection(lineSource.GetOutputPort());

                _scaleBarActor = vtkActor.New();
                _scaleBarActor.SetMapper(mapper);

                var prop = _scaleBarActor.GetProperty();
                prop.SetColor(1.0, 1.0, 1.0);
                prop.SetLineWidth(3.0f);

                _renderer.AddActor(_scaleBarActor);
            }
            else
            {
                mapper = (vtkPolyDataMapper)_scaleBarActor.GetMapper();
                // This cast needs the bar's mapper to still be fed directly by a vtkLineSource.
                lineSource = (vtkLineSource)mapper.GetInputConnection(0, 0).GetProducer();
            }

            lineSource.SetPoint1(x0, y0, z0);
            lineSource.SetPoint2(x1, y1, z1);
            lineSource.Update();

            // --- label ---
            string labelText = FormatLengthLabel(length);

            vtkVectorText textSource;
            vtkPolyDataMapper labelMapper;

            if (_scaleBarLabel == null)
            {
                textSource = vtkVectorText.New();
                labelMapper = vtkPolyDataMapper.New();
                labelMapper.SetInputConnection(textSource.GetOutputPort());

                _scaleBarLabel = vtkFollower.New();
                _scaleBarLabel.SetMapper(labelMapper);
                // The label scale is set only when the follower is first made, from the bar length
                // at that time.
                _scaleBarLabel.SetScale(length * 0.05, length * 0.05, length * 0.05);

                var prop = _scaleBarLabel.GetProperty();
                prop.SetColor(1.0, 1.0, 1.0);

                // A follower turns to face its camera, so the label stays readable as the view
                // rotates.
                _scaleBarLabel.SetCamera(_renderer.GetActiveCamera());
                _renderer.AddActor(_scaleBarLabel);
            }
            else
            {
                labelMapper = (vtkPolyDataMapper)_scaleBarLabel.GetMapper();
                textSource = (vtkVectorText)labelMapper.GetInputConnection(0, 0).GetProducer();
            }

            textSource.SetText(labelText);
            textSource.Update();

            // place the text slightly below the bar start
            double verticalOffset = length * 0.15; // relative to bar length
            // The label sits below the bar start by 15% of the bar length, so a 200 µm bar puts it
            // 30 units lower.
            _scaleBarLabel.SetPosition(x0, yCenter - verticalOffset, z0);
            _scaleBarLabel.SetCamera(_renderer.GetActiveCamera());
        }

        /// <summary>
        /// Both objects are disposed and set to null, so the next CreateOrUpdateScaleBar call
        /// rebuilds them; nothing is removed when there is no renderer.
        /// </summary>
        private void RemoveScaleBar()
        {
            if (_renderer != null)
            {
                if (_scaleBarActor != null)
                {
                    _renderer.RemoveActor(_scaleBarActor);
                    _scaleBarActor.Dispose();
                    _scaleBarActor = null;
                }

                if (_scaleBarLabel != null)
                {
                    _renderer.RemoveActor(_scaleBarLabel);
                    _scaleBarLabel.Dispose();
                    _scaleBarLabel = null;
                }
            }
        }

        /// <summary>
        /// Estimates memory from the first file only, assuming every slice has the same size; an
        /// empty list or any load error gives (1.0, 1).
        /// </summary>
        private (double scale, int skip) EstimateSafeScaleAndSkip(string[] files, int maxMegabytes = 1500)
        {
            if (files.Length == 0) return (1.0, 1);

            try
            {
                using (var sample = new Emgu.CV.Image<Emgu.CV.Structure.Gray, byte>(files[0]))
                {
                    int width = sample.Width;
                    int height = sample.Height;
                    int channels = sample.NumberOfChannels;

                    // bytes per slice (rough estimate)
                    double bytesPerSlice = width * height * channels;
                    double fullBytes = bytesPerSlice * files.Length;
                    double fullMB = fullBytes / (1024.0 * 1024.0);

                    Console.WriteLine($"[MEM] Full stack est: {fullMB:F0} MB ({width}×{height}×{files.Length})");

                    // If full fits under max → no scaling needed
                    if (fullMB <= maxMegabytes)
                        return (1.0, 1);

                    // otherwise compute scale + skip
                    double areaRatio = Math.Sqrt(maxMegabytes / fullMB); // XY scaling factor
                    // The XY scale is the square root of the ratio because memory grows with area;
                    // it is clamped to 0.05..1.0.
                    double safeScale = Math.Max(0.05, Math.Min(1.0, areaRatio));

                    int safeSkip = 1;
                    // Without the clamp, estMB comes out at about maxMegabytes and skip stays near
                    // 1. For example, fullMB 1,200,000 clamps to 0.05, gives estMB 3000, and ends
                    // with skip 2.
                    double estMB = fullMB * safeScale * safeScale;
                    while ((estMB / safeSkip) > maxMegabytes)
                        safeSkip++;

                    Console.WriteLine($"[MEM] Auto-scaling to {safeScale * 100:F0}% XY, skipping every {safeSkip} slice(s)");

                    return (safeScale, safeSkip);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("⚠️ Memory estimation fallback: " + ex.Message);
                return (1.0, 1);
            }
        }

        /// <summary>
        /// Returns true only for a real range whose maximum is above its minimum; otherwise the
        /// outputs stay at 0..255 and it returns false.
        /// </summary>
        private bool GetVolumeScalarRange(out double minScalar, out double maxScalar)
        {
            minScalar = 0;
            maxScalar = 255;

            try
            {
                if (_volumeMapper != null)
                {
                    var input = _volumeMapper.GetInput();
                    if (input != null)
                    {
                        var range = input.GetScalarRange();
                        if (range != null && range.Length == 2 && range[1] > range[0])
                        {
                            minScalar = range[0];
                            maxScalar = range[1];
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // fall back to default range below
            }

            return false;
        }

        /// <summary>
        /// Builds a ramp over the full data range: transparent up to o1, linear between o1 and o2,
        /// opaque from o2. For data 0..255 with o1 50 and o2 200, a value of 125 gets opacity 0.5.
        /// </summary>
        public void ChangeOpacity()
        {
            if (_volumeProperty == null || _volumeMapper == null)
                return;

            // user-controlled window
            double o1 = rsOpacity.RangeStart;
            double o2 = rsOpacity.RangeEnd;

            // TRUE data range
            double[] sr = _volumeMapper.GetInput().GetScalarRange();
            double minVal = sr[0];
            double maxVal = sr[1];

            var opacityFun = vtkPiecewiseFunction.New();

            // Everything below o1 = fully transparent
            opacityFun.AddPoint(minVal, 0.0);
            opacityFun.AddPoint(o1, 0.0);

            // Everything from o2 → max = fully opaque
            opacityFun.AddPoint(o2, 1.0);
            opacityFun.AddPoint(maxVal, 1.0);

            // The new function is also kept in _opacity, so other code reads the same curve that
            // the volume uses.
            _opacity = opacityFun;
            _volumeProperty.SetScalarOpacity(opacityFun);

            // Keep colour mapping in sync with opacity window
            if (chkMapColorToOpacity?.IsChecked == true)
            {
                ApplyColourPreset(_currentColourPreset, o1, o2);
            }
            else
            {
                ApplyWindowLevel();
            }

            ApplySolidity();

            RenderWindow?.RenderWindow?.Render();
        }

        private void ChangeBackground(string baseName)
        {
            // A name not listed here leaves the background unchanged.
            switch (baseName)
            {
                case "White":
                    _renderer.SetBackground(1.0, 1.0, 1.0);
                    _renderer.SetBackground2(1.0, 1.0, 1.0);
                    _renderer.SetGradientBackground(false);
                    break;

                case "Black":
                    _renderer.SetBackground(0.0, 0.0, 0.0);
                    _renderer.SetBackground2(0.0, 0.0, 0.0);
                    _renderer.SetGradientBackground(false);
                    break;

                case "Fade White/Black":
                    _renderer.SetBackground(1.0, 1.0, 1.0);   // top color (white)
                    _renderer.SetBackground2(0.0, 0.0, 0.0);  // bottom color (black)
                    _renderer.SetGradientBackground(true);
                    break;

                // Same colours as the case above but in swapped slots, which reverses the
                // gradient.
                case "Fade Black/White":
                    _renderer.SetBackground2(1.0, 1.0, 1.0);   // future top (white)
                    _renderer.SetBackground(0.0, 0.0, 0.0);    // future bottom (black)
                    _renderer.SetGradientBackground(true);
                    break;
            }
        }

        /// <summary>
        /// Uses the colour slider's range as the window for the named preset.
        /// </summary>
        private void ApplyColourPreset(string presetName)
        {
            ApplyColourPreset(
                presetName,
                rsColour.RangeStart,
                rsColour.RangeEnd);
        }
    }
}
