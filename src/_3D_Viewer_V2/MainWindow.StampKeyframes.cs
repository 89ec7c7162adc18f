/*
 * Builds VTK volume layers, aims the camera at the model or its crop box, fills scan metadata
 * text, and manages "stamps", which are snapshots of camera, crop box, lighting and visible
 * measurements used as animation keyframes. AddStamp_Click captures the current view through
 * CaptureCurrentStamp and adds it to _volumeMetadata. Selecting a stamp in the list restores it.
 * The interpolation methods blend two stamps with Smoothstep and Lerp, then push the result into
 * the camera, the crop and the lighting controls before rendering. ComputeStampTotalFrames sizes
 * an animation from stamp timestamps, and SaveIndiFilm writes the stamps to JSON with positions
 * scaled into model-relative 0..1 units.
 */
using System;
using System.Windows;
using System.Windows.Input;

using Kitware.VTK;

using System.IO;

using System.Collections.Generic;
using System.Windows.Controls;

using Newtonsoft.Json;
using Path = System.IO.Path;

using Syncfusion.Windows.Shared;
using System.Linq;

using File = System.IO.File;


namespace _3D_Viewer_V2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ChromelessWindow
    {
        #region BASIC_VARIABLES

        #region BUILD_VOLUME_LAYERS

        /// <summary>
        /// Wraps one image in its own ray-cast mapper, property, volume and empty opacity and
        /// colour functions. The property holds the same function objects the layer exposes as
        /// OpacityTf and ColorTf, so editing those later changes this volume. ApplyLayerAppearance
        /// runs last so it sees the 0.6 opacity and "Greyscale" map set in the initializer.
        /// </summary>
        private VolumeLayer BuildLayer(vtkImageData img, string name)
        {
            var mapper = vtkSmartVolumeMapper.New();
            mapper.SetInput(img);
            // Forces ray casting instead of letting the smart mapper pick a render mode.
            mapper.SetRequestedRenderModeToRayCast();

            var property = vtkVolumeProperty.New();
            property.SetInterpolationTypeToLinear();

            // Shading stays off for a new layer, whatever the lighting controls say.
            property.ShadeOff();

            // Basic opacity
            var piecewise = vtkPiecewiseFunction.New();

            var color = vtkColorTransferFunction.New();

            property.SetScalarOpacity(piecewise);
            property.SetColor(color);

            var volume = vtkVolume.New();
            volume.SetMapper(mapper);
            volume.SetProperty(property);

            var layer = new VolumeLayer
            {
                Name = name,
                IsVisible = true,
                Mapper = mapper,
                Volume = volume,
                Property = property,
                OpacityTf = piecewise,
                ColorTf = color,
                OverallOpacity = 0.6,              // mid value
                ColorMap = "Greyscale"             // must match ListBoxItem Tag
            };
            ApplyLayerAppearance(layer);

            return layer;
        }

        /// <summary>
        /// Returns [xmin,xmax,ymin,ymax,zmin,zmax] for the whole volume, or for the crop box when
        /// cropping is on. Each crop plane is clamped to the model, so a box that sticks out is
        /// trimmed. Example: full x 0..100 with crop x -10..60 gives x 0..60.
        /// </summary>
        private double[] GetCurrentRoiOrFullBounds()
        {
            // Full model bounds in world coords
            double[] full = _volume.GetBounds();

            // A null mapper or cropping flag 0 both mean the full model bounds are used.
            if (_volumeMapper == null || _volumeMapper.GetCropping() == 0)
                return full; // no crop, use full model

            // Cropping planes define the user ROI
            double[] crop = _volumeMapper.GetCroppingRegionPlanes();

            // These crop planes are already world-space, so we can use them directly
            return new double[]
            {
                Math.Max(full[0], crop[0]), Math.Min(full[1], crop[1]),
                Math.Max(full[2], crop[2]), Math.Min(full[3], crop[3]),
                Math.Max(full[4], crop[4]), Math.Min(full[5], crop[5])
            };
        }

        /// <summary>
        /// Places the camera along a named preset's direction, looking at the centre of the ROI, at
        /// a distance scaled by the box diagonal, padding and the preset's DistanceFactor. Unknown
        /// or blank ids and a missing volume or renderer leave the view untouched.
        /// </summary>
        private void ApplyCameraPreset(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || !_cameraPresets.TryGetValue(id, out var preset)) return;

            if (_volume == null || _renderer == null) return;

            // ROI or model bounds [xmin,xmax,ymin,ymax,zmin,zmax]
            var b = GetCurrentRoiOrFullBounds();

            // Box centre, used as the focal point.
            double cx = 0.5 * (b[0] + b[1]);
            double cy = 0.5 * (b[2] + b[3]);
            double cz = 0.5 * (b[4] + b[5]);

            double dx = b[1] - b[0];
            double dy = b[3] - b[2];
            double dz = b[5] - b[4];
            // The diagonal gives one size for the whole box. Example: extents 30, 40, 0 give diag
            // 50.
            double diag = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            // A flat or empty box would give a zero distance, so 1 is used instead.
            if (diag <= 0) diag = 1.0;


//fit to camera the view
            double padFraction = 0.0;
            // Padding is read as a percent and negative values clamp to 0. Example: 10 gives 0.1,
            // so diag 50 becomes padded 55.
            if (double.TryParse(updnCameraPadding.Value.ToString(), out var fit))
                padFraction = Math.Max(0.0, fit / 100.0);

            double padded = diag * (1.0 + padFraction);


            // Normalize preset direction (so DistanceFactor really controls distance)
            var dir = (double[])preset.Direction.Clone();
            // Only the direction of the preset vector is used, so (0,0,2) and (0,0,1) give the
            // same camera. A near-zero vector is left unscaled to avoid dividing by zero.
            double len = Math.Sqrt(dir[0] * dir[0] + dir[1] * dir[1] + dir[2] * dir[2]);
            if (len <= 1e-12) len = 1.0;
            dir[0] /= len; dir[1] /= len; dir[2] /= len;

            // Example: padded 55 with DistanceFactor 2 puts the camera 110 units from the centre
            // along dir.
            double dist = padded * preset.DistanceFactor;

            var camPos = new double[]
            {
                cx + dir[0] * dist,
                cy + dir[1] * dist,
                cz + dir[2] * dist
            };

            double[] focal = { cx, cy, cz };

            var cam = _renderer.GetActiveCamera();
            cam.SetFocalPoint(focal[0], focal[1], focal[2]);
            cam.SetPosition(camPos[0], camPos[1], camPos[2]);
            // The preset's up vector is passed through as stored, without normalizing or checking
            // it against the view direction.
            cam.SetViewUp(preset.Up[0], preset.Up[1], preset.Up[2]);

            // Optional: FOV from UI
            if (double.TryParse(updnCameraFov.Value.ToString(), out var fov) && fov > 0 && fov < 180)
                cam.SetViewAngle(fov);

            // Optional: AutoFrame to ensure whole ROI is visible
            if (chkAutoFrame.IsChecked == true)
            {
                // Runs after the view angle is set, so the fit uses the new field of view. It can
                // only move the camera further away.
                AutoFrameCamera(cam, b, padFraction);
            }

            // Clipping must be reset after moving the camera, or parts of the volume can be cut by
            // stale near and far planes.
            _renderer.ResetCameraClippingRange();
            RenderWindow.RenderWindow.Render();
        }

        /// <summary>
        /// Keeps the camera's current viewing direction and moves it outward along that line until
        /// a sphere around the box fits in the vertical view angle. A camera already far enough is
        /// left where it is.
        /// </summary>
        private void AutoFrameCamera(vtkCamera cam, double[] bounds, double extraPaddingFraction)
        {
            // center
            double cx = 0.5 * (bounds[0] + bounds[1]);
            double cy = 0.5 * (bounds[2] + bounds[3]);
            double cz = 0.5 * (bounds[4] + bounds[5]);

            // half-size as ONE number
            double dx = bounds[1] - bounds[0];
            double dy = bounds[3] - bounds[2];
            double dz = bounds[5] - bounds[4];
            // Half the box diagonal is the radius of a sphere that encloses the box.
            double halfSize = 0.5 * Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (halfSize <= 0) halfSize = 1.0;

            // Example: radius 25 with a padding fraction of 0.2 becomes 30.
            halfSize *= (1.0 + extraPaddingFraction);

            // keep current direction; push out if camera is too close
            double[] pos = cam.GetPosition();
            double[] focal = cam.GetFocalPoint();

            double dirX = pos[0] - focal[0];
            double dirY = pos[1] - focal[1];
            double dirZ = pos[2] - focal[2];

            // A camera sitting on its focal point has no direction. Length 1 is used so the
            // division below stays finite.
            double dirLen = Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (dirLen <= 0) dirLen = 1.0;

            // We want the sphere of radius halfSize to fit inside the vertical FOV angle
            double viewAngleDeg = cam.GetViewAngle(); // vertical (toward Up)
            // Example: radius 50 at a 30 degree view angle needs 50 / tan(15°), about 186.6 units
            // of distance.
            double viewAngleRad = viewAngleDeg * Math.PI / 180.0;

            // tan(fovV/2) = halfSize / dist  =>  dist = halfSize / tan(fovV/2)
            double requiredDist = halfSize / Math.Tan(viewAngleRad * 0.5);

            // A zero view angle makes tan 0, so the distance is infinite. Falling back to the
            // current distance means the camera is not moved.
            if (double.IsInfinity(requiredDist) || requiredDist <= 0)
                requiredDist = dirLen;

            if (dirLen < requiredDist)
            {
                // Scaling the offset from the focal point keeps the direction. Example: 100 to
                // 186.6 gives a scale of 1.866.
                double scale = requiredDist / dirLen;
                double newX = focal[0] + dirX * scale;
                double newY = focal[1] + dirY * scale;
                double newZ = focal[2] + dirZ * scale;

                cam.SetPosition(newX, newY, newZ);
            }
        }

        /// <summary>
        /// Turns the image's dimensions and spacing into three display strings, plus a summary of
        /// the load controls.
        /// </summary>
        private void UpdateVolumeMetadata(vtkImageData volume)
        {
            if (volume == null) return;

            int[] dims = volume.GetDimensions();
            double[] spacing = volume.GetSpacing();

            int x = dims[0];
            int y = dims[1];
            int z = dims[2];

            double sx = spacing[0];
            double sy = spacing[1];
            double sz = spacing[2];

            // Physical extent is voxel count times spacing. Example: 512 voxels at 0.5 gives 256
            // µm.
            double physX = x * sx;
            double physY = y * sy;
            double physZ = z * sz;

            // === Scan details ===
            _volumeMetadata.SizeText =
                $"{x} px × {y} px × {z} slices";
            _volumeMetadata.VoxelText =
                $"{sx:0.###} µm × {sy:0.###} µm × {sz:0.###} µm";
            _volumeMetadata.PhysicalSizeText =
                $"{physX:0.##} µm × {physY:0.##} µm × {physZ:0.##} µm";

            // === Load settings ===
            int scalePercent = (int)(updn2DScale?.Value ?? 100);
            // A missing control, or a null Value, falls back to defaults. The default top slice is
            // the volume's z dimension.
            int skip = (int)(updnSkipImages?.Value ?? 1);
            int minSlice = (int)(updnSliceMin?.Value ?? 1);
            int maxSlice = (int)(updnSliceMax?.Value ?? z);

            _volumeMetadata.LoadSettingsText =
                $"Scale {scalePercent}% | Skip {skip} | Range {minSlice}–{maxSlice}";
        }

        #endregion

        #endregion

        #region INTERACTIONS

        /// <summary>
        /// Cropping is applied once on mouse release, not on every slider step.
        /// </summary>
        private void rsCropX_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ApplyCroppingFromSliders();
        }

        #endregion

        #region REFRESH_SPACING

        private void btnRefreshSizes_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ApplySpacingFromControls();
        }

        #endregion

        #region ADVANCED_SETTINGS_TAB


        private void cmbBackColour_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
                       
            // Selection events can fire before the volume or the combo box exists, so the handler
            // exits until both are set.
            if (_volumeProperty == null || cmbBackColour == null) return;

            var item = cmbBackColour.SelectedItem as ComboBoxItem;
            if (item == null) return;

            // The item's Content text is the preset name, and "Black" is used if it has none.
            _currentBackColourPreset = item.Content?.ToString() ?? "Black";

            // Any exception from ChangeBackground or Render is discarded. The new preset name
            // stays stored even if applying it failed.
            try
            {
                ChangeBackground(_currentBackColourPreset);

                if (RenderWindow?.RenderWindow != null)
                    RenderWindow.RenderWindow.Render();
            }
            catch
            {

            }

        }

        /// <summary>
        /// Fires on every value change of a lighting numeric. It re-applies the UI lighting values
        /// and then the current light preset, in that order.
        /// </summary>
        private void LightingNumeric_ValueChanged(System.Windows.DependencyObject d,
                                          System.Windows.DependencyPropertyChangedEventArgs e)
        {
            ApplyLightingFromUI();
            SetupLightsForCurrentPreset();
        }

        #endregion

        #region TAB_OPACITY_SLIDER

        private void slOpacityBoost_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ApplySolidity();
        }

        private void ApplySolidity()
        {
        }

        #endregion

        // === Stamps ======================================
        #region STAMPS

        private void AddStamp_Click(object sender, RoutedEventArgs e)
        {
            System.Console.WriteLine("AddStamp_Click fired");

            // Capture can return null. In that case nothing is added and the count is not logged.
            var stamp = CaptureCurrentStamp();
            if (stamp == null)
            {
                System.Console.WriteLine("CaptureCurrentStamp returned null");
                return;
            }

            _volumeMetadata.AddStamp(stamp);

            System.Console.WriteLine($"Stamps count now: {_volumeMetadata.Stamps.Count}");
        }

        /// <summary>
        /// Snapshots camera, crop box, shading flags, visible measurement ids and a thumbnail into
        /// a new Stamp. It reads the mapper as a vtkSmartVolumeMapper, so _volume must have that
        /// mapper type.
        /// </summary>
        private Stamp CaptureCurrentStamp()
        {
            var map = _volume.GetMapper() as vtkSmartVolumeMapper;
            // 1) Read crop box from current mapper
            double[] crop = map.GetCroppingRegionPlanes();

            // 2) If cropping is not enabled, use full volume bounds
            bool cropEnabled = map.GetCropping() == 1;
            // With cropping off, the crop values are replaced by the mapper's full bounds, so
            // every stamp holds a usable box. If the mapper has no input, the plane values are
            // kept as read.
            if (!cropEnabled)
            {
                vtkImageData vol = map.GetInput();
                if (vol != null)
                {
                    double[] full = map.GetBounds();
                    crop[0] = full[0];
                    crop[1] = full[1];
                    crop[2] = full[2];
                    crop[3] = full[3];
                    crop[4] = full[4];
                    crop[5] = full[5];
                }
            }

            // 3) Read camera from current renderer
            var cam = RenderWindow.RenderWindow
                               .GetRenderers()
                               .GetFirstRenderer()
                               .GetActiveCamera();

            // Every new stamp gets Timestamp 2.0. The label number comes from the current count,
            // e.g. with two stamps the new one is "Stamp 3".
            var stamp = new Stamp
            {
                Timestamp = 2.0,
                Label = "Stamp " + (_volumeMetadata.Stamps.Count + 1),

                // Camera
                CameraPosition = cam.GetPosition(),
                CameraFocalPoint = cam.GetFocalPoint(),
                CameraViewUp = cam.GetViewUp(),
                ViewAngle = cam.GetViewAngle(),

                // Crop box
                CropX1 = crop[0],
                CropX2 = crop[1],
                CropY1 = crop[2],
                CropY2 = crop[3],
                CropZ1 = crop[4],
                CropZ2 = crop[5],

                // Some lighting params (optional, but nice to keep)
                LightingEnabled = chkEnableShading.IsChecked == true,
                Ambient = GetDouble(txtAmbient, 0.12),
                Diffuse = GetDouble(txtDiffuse, 0.95),
                Specular = GetDouble(txtSpecular, 0.10),
                SpecularPower = GetDouble(txtSpecularPower, 18.0)
            };

            // 4) Save which measurements are currently visible
            if (MeasurementsVM?.Items != null)
            {
                // Only ids of measurements with IsVisible set are stored. If there is no items
                // list, VisibleMeasurements keeps whatever the Stamp starts with.
                stamp.VisibleMeasurements = MeasurementsVM.Items
                    .Where(m => m.IsVisible)
                    .Select(m => m.Id)
                    .ToList();
            }

            stamp.Thumbnail = CaptureThumbnail();

            return stamp;
        }



        /// <summary>
        /// Each list row's delete button carries its Stamp as DataContext. The stamp is removed
        /// from _volumeMetadata.Stamps only if it is still in it.
        /// </summary>
        private void DeleteStamp_Click(object sender, RoutedEventArgs e)
        {
            // The button is bound in the list: get the item's DataContext
            Stamp stamp = (sender as Button)?.DataContext as Stamp;

            if (stamp != null)
            {
                Console.WriteLine($"DeleteStamp_Click for '{stamp.Label}' at time {stamp.Timestamp}");

                if (_volumeMetadata.Stamps.Contains(stamp))
                {
                    _volumeMetadata.Stamps.Remove(stamp);
                    Console.WriteLine($"Removed. Stamps count now: {_volumeMetadata.Stamps.Count}");
                }
                else
                {
                    Console.WriteLine("Stamp was not found in _volumeMetadata.Stamps");
                }
            }
            else
            {
                Console.WriteLine("DeleteStamp_Click: DataContext is not a Stamp");
            }
        }

        private void lstStamps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing the selection gives null, and nothing is restored.
            var stamp = lstStamps.SelectedItem as Stamp;
            if (stamp != null)
                RestoreStamp(stamp);
        }

        /// <summary>
        /// Re-sorts stamps only when the list loses focus, not after each edit.
        /// </summary>
        private void lstStamps_LostFocus_1(object sender, RoutedEventArgs e)
        {
            _volumeMetadata.SortStamps();
        }

        #endregion

        // ==== Rendering //////////////////////////
        #region RENDERING_FRAME

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        /// <summary>
        /// Blends two 3-vectors component by component. Example: (0,0,0) to (10,20,30) at 0.5 gives
        /// (5,10,15). If either side is null or shorter than 3, one input array is returned
        /// unblended, a when it exists.
        /// </summary>
        private static double[] Lerp3(double[] a, double[] b, double t)
        {
            if (a == null || b == null || a.Length < 3 || b.Length < 3)
                return a ?? b;

            return new[]
            {
        Lerp(a[0], b[0], t),
        Lerp(a[1], b[1], t),
        Lerp(a[2], b[2], t)
    };
        }

        // Renders the current view blended with the next stamp at fraction t.
        // This is called most in ANIMATE MODE, during rendering if there are multiple stamps

        private void ApplyInterpolatedState(Stamp a, Stamp b, double t)
        {
            // Blends camera, crop and lighting between stamps a and b at k = Smoothstep(t) and
            // renders the frame. Measurements always come from b, and the optional auto-frame runs
            // after the blended camera and crop are applied.
            var ren = RenderWindow.RenderWindow.GetRenderers().GetFirstRenderer();
            var cam = ren.GetActiveCamera();

            // Interpolation factor
            double k = Smoothstep(t);

            // --------------- CAMERA INTERPOLATION (full motion) ----------------
            double[] camPos = Lerp3(a.CameraPosition, b.CameraPosition, k);
            double[] focal = Lerp3(a.CameraFocalPoint, b.CameraFocalPoint, k);
            // The up vector is blended linearly and not renormalized, so its length can drop
            // between two differing directions.
            double[] up = Lerp3(a.CameraViewUp, b.CameraViewUp, k);
            double viewAngle = Lerp(a.ViewAngle, b.ViewAngle, k);

            // Apply
            if (camPos != null) cam.SetPosition(camPos[0], camPos[1], camPos[2]);
            if (focal != null) cam.SetFocalPoint(focal[0], focal[1], focal[2]);
            if (up != null) cam.SetViewUp(up[0], up[1], up[2]);
            // Example: 30 to 50 degrees at k = 0.25 gives 35.
            cam.SetViewAngle(viewAngle);

            // --------------- CROP INTERPOLATION (full motion) ----------------
            double x1 = Lerp(a.CropX1, b.CropX1, k);
            double x2 = Lerp(a.CropX2, b.CropX2, k);
            double y1 = Lerp(a.CropY1, b.CropY1, k);
            double y2 = Lerp(a.CropY2, b.CropY2, k);
            double z1 = Lerp(a.CropZ1, b.CropZ1, k);
            double z2 = Lerp(a.CropZ2, b.CropZ2, k);

            // The six planes are blended independently, so the box slides and resizes smoothly
            // between stamps.
            ApplyCrop(x1, x2, y1, y2, z1, z2);

            // --------------- LIGHTING INTERPOLATION (FULL MOTION) --------------
            // We apply actual lighting properties, not hard cutoffs

            bool lightingOn = a.LightingEnabled || b.LightingEnabled;

            // Shading stays on for the whole segment if either stamp had it on.
            chkEnableShading.IsChecked = lightingOn;

            // The blended lighting values are written into the UI controls, and
            // ApplyLightingFromUI is called further down after all four are set.
            txtAmbient.Value = Lerp(a.Ambient, b.Ambient, k);
            txtDiffuse.Value = Lerp(a.Diffuse, b.Diffuse, k);
            txtSpecular.Value = Lerp(a.Specular, b.Specular, k);
            txtSpecularPower.Value = Lerp(a.SpecularPower, b.SpecularPower, k);

            // --------------- auto-frame the 3D objects ---------------
            if (chkAutoFrame.IsChecked == true)
            {
                // Auto-frame pads by the same percent control that ApplyCameraPreset uses, and it
                // can only push the camera outward.
                var bounds = GetCurrentRoiOrFullBounds();
                cam = _renderer.GetActiveCamera();

                double padFraction = 0.0;
                if (double.TryParse(updnCameraPadding.Value.ToString(), out var pad))
                    padFraction = Math.Max(0.0, pad / 100.0);

                AutoFrameCamera(cam, bounds, padFraction);
            }


            // Apply the target stamp's measurements.
            ApplyStampMeasurements(b);

            // -------------- FINALIZE ----------------
            ApplyLightingFromUI();

            // Clipping is reset after all camera changes, including auto-frame.
            ren.ResetCameraClippingRange();
            RenderWindow.RenderWindow.Render();
        }


        /// <summary>
        /// Same blend as ApplyInterpolatedState, but safe to call from any thread, and it does no
        /// auto-framing.
        /// </summary>
        private void ApplyInterpolatedState_UIThread(Stamp a, Stamp b, double t)
        {
            // Dispatcher.Invoke runs the call synchronously on the UI thread. The caller waits for
            // the frame to be applied, and the re-entered call passes this check.
            if (!Dispatcher.CheckAccess())
            {
                // Marshal whole call (and all geometry updates) onto UI thread
                Dispatcher.Invoke(() => ApplyInterpolatedState_UIThread(a, b, t));
                return;
            }

            var ren = RenderWindow.RenderWindow.GetRenderers().GetFirstRenderer();
            var cam = ren.GetActiveCamera();

            // Interpolation factor
            double k = Smoothstep(t);

            // Choose measurement stamp (no mixing)
            var masterStamp = (k < 0.5) ? a : b;
            // Measurements are not blended. They switch from a to b once k reaches 0.5.
            ApplyStampMeasurements(masterStamp);

            // CAMERA
            double[] camPos = Lerp3(a.CameraPosition, b.CameraPosition, k);
            double[] focal = Lerp3(a.CameraFocalPoint, b.CameraFocalPoint, k);
            double[] up = Lerp3(a.CameraViewUp, b.CameraViewUp, k);
            double viewAngle = Lerp(a.ViewAngle, b.ViewAngle, k);

            if (camPos != null) cam.SetPosition(camPos[0], camPos[1], camPos[2]);
            if (focal != null) cam.SetFocalPoint(focal[0], focal[1], focal[2]);
            if (up != null) cam.SetViewUp(up[0], up[1], up[2]);
            cam.SetViewAngle(viewAngle);

            // CROP
            double x1 = Lerp(a.CropX1, b.CropX1, k);
            double x2 = Lerp(a.CropX2, b.CropX2, k);
            double y1 = Lerp(a.CropY1, b.CropY1, k);
            double y2 = Lerp(a.CropY2, b.CropY2, k);
            double z1 = Lerp(a.CropZ1, b.CropZ1, k);
            double z2 = Lerp(a.CropZ2, b.CropZ2, k);
            // Crop is applied before the lighting and render, as in ApplyInterpolatedState.
            ApplyCrop(x1, x2, y1, y2, z1, z2);

            // LIGHTING
            bool lightingOn = a.LightingEnabled || b.LightingEnabled;
            // As in ApplyInterpolatedState, shading is on when either stamp has it on.
            chkEnableShading.IsChecked = lightingOn;

            txtAmbient.Value = Lerp(a.Ambient, b.Ambient, k);
            txtDiffuse.Value = Lerp(a.Diffuse, b.Diffuse, k);
            txtSpecular.Value = Lerp(a.Specular, b.Specular, k);
            txtSpecularPower.Value = Lerp(a.SpecularPower, b.SpecularPower, k);

            // Apply lighting & highlights
            ApplyLightingFromUI();

            // Render
            ren.ResetCameraClippingRange();
            RenderWindow.RenderWindow.Render();
        }

        /// <summary>
        /// Counts animation frames. There is an optional hold for the first stamp's Timestamp, then
        /// one segment per following stamp, each at least 2 frames. Example at 30 fps with
        /// timestamps 1, 2, 0: 30 + 60 + 30 = 120.
        /// </summary>
        private int ComputeStampTotalFrames(IList<Stamp> stamps, int fps)
        {
            // Fewer than two stamps give nothing to animate, so 0 is returned.
            if (stamps == null || stamps.Count < 2)
                return 0;

            int total = 0;

            // 1) Hold at first stamp
            double t0 = stamps[0].Timestamp;
            // A first timestamp of 0 or less adds no hold.
            if (t0 > 0)
            {
                int holdFrames = (int)Math.Round(t0 * fps);
                if (holdFrames < 2) holdFrames = 2;
                total += holdFrames;
            }

            // 2) Segments between stamps
            for (int i = 0; i < stamps.Count - 1; i++)
            {
                // The next stamp's own Timestamp is used as this segment's length, and a value of
                // 0 or less becomes 1.
                double dt = stamps[i + 1].Timestamp;
                if (dt <= 0) dt = 1.0;

                // Example: 0.02 at 30 fps rounds to 1 frame and is raised to 2.
                int segFrames = (int)Math.Round(dt * fps);
                if (segFrames < 2) segFrames = 2;

                total += segFrames;
            }

            return total;
        }

        /// <summary>
        /// Reports whether two stamps differ in camera, view angle, crop or lighting, within 1e-6.
        /// Label, timestamp and measurements are not compared. A null on either side counts as
        /// different.
        /// </summary>
        private bool StampsDiffer(Stamp a, Stamp b)
        {
            if (a == null || b == null) return true;

            // Camera
            if (!NearlyEqual(a.CameraPosition[0], b.CameraPosition[0]) ||
                !NearlyEqual(a.CameraPosition[1], b.CameraPosition[1]) ||
                !NearlyEqual(a.CameraPosition[2], b.CameraPosition[2]))
                return true;

            // Array fields are read at indexes 0 to 2, so each camera vector must have at least
            // three entries.
            if (!NearlyEqual(a.CameraFocalPoint[0], b.CameraFocalPoint[0]) ||
                !NearlyEqual(a.CameraFocalPoint[1], b.CameraFocalPoint[1]) ||
                !NearlyEqual(a.CameraFocalPoint[2], b.CameraFocalPoint[2]))
                return true;

            if (!NearlyEqual(a.CameraViewUp[0], b.CameraViewUp[0]) ||
                !NearlyEqual(a.CameraViewUp[1], b.CameraViewUp[1]) ||
                !NearlyEqual(a.CameraViewUp[2], b.CameraViewUp[2]))
                return true;

            if (!NearlyEqual(a.ViewAngle, b.ViewAngle))
                return true;

            // Crop
            if (!NearlyEqual(a.CropX1, b.CropX1) ||
                !NearlyEqual(a.CropX2, b.CropX2) ||
                !NearlyEqual(a.CropY1, b.CropY1) ||
                !NearlyEqual(a.CropY2, b.CropY2) ||
                !NearlyEqual(a.CropZ1, b.CropZ1) ||
                !NearlyEqual(a.CropZ2, b.CropZ2))
                return true;

            // Lighting flags and params
            if (a.LightingEnabled != b.LightingEnabled) return true;
            if (!NearlyEqual(a.Ambient, b.Ambient) ||
                !NearlyEqual(a.Diffuse, b.Diffuse) ||
                !NearlyEqual(a.Specular, b.Specular) ||
                !NearlyEqual(a.SpecularPower, b.SpecularPower))
                return true;

            // Reaching here means every compared field is within tolerance.
            return false;
        }

        /// <summary>
        /// Absolute tolerance, so it behaves the same for large and small coordinates. Example:
        /// 100.0000001 and 100.0 are equal.
        /// </summary>
        private bool NearlyEqual(double a, double b, double eps = 1e-6)
        {
            return Math.Abs(a - b) < eps;
        }

        /// <summary>
        /// Maps each axis through its own min/max pair from the bounds array in
        /// [xmin,xmax,ymin,ymax,zmin,zmax] order.
        /// </summary>
        private double[] NormalizeVec(double[] v, double[] bounds)
        {
            // Normalize camera positions etc to [0,1] in each axis
            return new double[]
            {
        NormalizeValue(v[0], bounds[0], bounds[1]),
        NormalizeValue(v[1], bounds[2], bounds[3]),
        NormalizeValue(v[2], bounds[4], bounds[5])
            };
        }

        private double NormalizeValue(double v, double min, double max)
        {
            // Example: 50 in 0..200 gives 0.25. Values outside the range give results below 0 or
            // above 1, and a zero-width range divides by zero.
            return (v - min) / (max - min);
        }

        /// <summary>
        /// Writes stamps as indented JSON. Camera position, focal point and crop planes are stored
        /// relative to modelBounds. View up, view angle, rotation and lighting are stored raw. The
        /// stamps come from _volumeMetadata.Stamps.
        /// </summary>
        public void SaveIndiFilm(
     string path,
     IList<Stamp> stamps,
     double[] modelBounds) // [xmin,xmax,ymin,ymax,zmin,zmax]
        {
            // build view objects with normalized cameras/crops
            var exportObj = new
            {
                version = 1,
                modelName = Path.GetFileNameWithoutExtension(path),
                modelBounds = modelBounds,

                stamps = _volumeMetadata.Stamps
                    .Select(s => new
                    {
                        label = s.Label,
                        timestamp = s.Timestamp,
                        rotationAxis = s.RotationAxis.ToString(),
                        rotationDegrees = s.RotationDegrees,
                        camera = new
                        {
                            position = NormalizeVec(s.CameraPosition, modelBounds),
                            focalPoint = NormalizeVec(s.CameraFocalPoint, modelBounds),
                            viewUp = s.CameraViewUp,
                            viewAngle = s.ViewAngle
                        },
                        crop = new
                        {
                            x1 = NormalizeValue(s.CropX1, modelBounds[0], modelBounds[1]),
                            x2 = NormalizeValue(s.CropX2, modelBounds[0], modelBounds[1]),
                            y1 = NormalizeValue(s.CropY1, modelBounds[2], modelBounds[3]),
                            y2 = NormalizeValue(s.CropY2, modelBounds[2], modelBounds[3]),
                            z1 = NormalizeValue(s.CropZ1, modelBounds[4], modelBounds[5]),
                            z2 = NormalizeValue(s.CropZ2, modelBounds[4], modelBounds[5])
                        },
                        lighting = new
                        {
                            enabled = s.LightingEnabled,
                            ambient = s.Ambient,
                            diffuse = s.Diffuse,
                            specular = s.Specular,
                            specularPower = s.SpecularPower
                        }
                    })
            };

            // Anonymous types serialize with their property names as written, so these lower-case
            // names become the JSON keys.
            string json = JsonConvert.SerializeObject(exportObj, Newtonsoft.Json.Formatting.Indented);
            // WriteAllText replaces any existing file at path.
            File.WriteAllText(path, json);
        }

        #endregion
    }
}
