/*
 * Plays back a list of saved camera stamps as an animation, edits that stamp list, and provides
 * camera and orientation helpers for the VTK render view. Playback works in segments, each running
 * from one stamp to the next. PrepareStampPreviewSegment turns the current segment into frame
 * counts and orbit data. A timer tick renders a frame, then advances the shared index and frame
 * fields. The buttons move those fields and prepare the segment again before the next frame is
 * rendered. During playback a fast mode can swap the volumes for a translucent bounding box, and
 * Stop puts them back.
 */
using BitMiracle.LibTiff.Classic;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Microsoft.Win32;
using Newtonsoft.Json;
using Syncfusion.Windows.Shared;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Kitware.mummy.Runtime;
using Kitware.VTK;
using Pen = System.Windows.Media.Pen;
using System.Windows.Media.Media3D;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ChromelessWindow
    {
        /// <summary>
        /// Picks stamps A and B at the current index and turns B's Timestamp into a frame count at
        /// 30 frames per second. It then splits those frames between orbit and linear movement. For
        /// example, B.Timestamp 2.5 gives 75 frames; with both rotation and movement that is 37
        /// orbit frames and 38 move frames. With rotation, it also captures the orbit base from
        /// camera state B.
        /// </summary>
        private void PrepareStampPreviewSegment()
        {
            // With fewer than two stamps there is no segment, so all segment fields keep their
            // previous values.
            if (_stampPreviewStamps == null || _stampPreviewStamps.Count < 2)
                return;

            // The last valid index is Count-2, so that B still exists. Anything past it wraps back
            // to the first segment.
            if (_stampPreviewSegmentIndex >= _stampPreviewStamps.Count - 1)
                _stampPreviewSegmentIndex = 0;

            _stampPreviewSegA = _stampPreviewStamps[_stampPreviewSegmentIndex];
            _stampPreviewSegB = _stampPreviewStamps[_stampPreviewSegmentIndex + 1];

            // A segment's length is stored on its end stamp B. A zero or negative Timestamp counts
            // as one second, so 0 gives 30 frames.
            double segSeconds = _stampPreviewSegB.Timestamp <= 0 ? 1.0 : _stampPreviewSegB.Timestamp;
            // The cast truncates. For example, 0.05 s gives 1 frame, which the next check raises
            // to 2.
            _stampPreviewSegmentTotalFrames = (int)(segSeconds * 30);
            // At least 2 frames keeps TotalFrames-1 non-zero, and GetStampPreviewCurrentTimeMs
            // divides by that value.
            if (_stampPreviewSegmentTotalFrames < 2)
                _stampPreviewSegmentTotalFrames = 2;

            // Only the end stamp's axis decides whether the segment rotates; A's axis is not used
            // here.
            _stampPreviewSegHasRotation = _stampPreviewSegB.RotationAxis != StampRotationAxis.None;
            // The segment counts as moving only if A and B differ by more than the 0.001
            // tolerance.
            _stampPreviewSegHasMovement = !AreStampViewsEqual(_stampPreviewSegA, _stampPreviewSegB, 0.001);

            if (_stampPreviewSegHasRotation)
            {
                if (_stampPreviewSegHasMovement)
                {
                    // Mixed: half for orbit, half for linear move
                    _stampPreviewSegmentOrbitFrames = _stampPreviewSegmentTotalFrames / 2;
                    // Integer halving of a small total can give 1, so the orbit is raised to at
                    // least 2 frames.
                    if (_stampPreviewSegmentOrbitFrames < 2) _stampPreviewSegmentOrbitFrames = 2;
                    _stampPreviewSegmentMoveFrames = _stampPreviewSegmentTotalFrames - _stampPreviewSegmentOrbitFrames;
                    // Keeps at least one move frame and gives the orbit whatever is left, with the
                    // same 2-frame floor.
                    if (_stampPreviewSegmentMoveFrames < 1) { _stampPreviewSegmentMoveFrames = 1; _stampPreviewSegmentOrbitFrames = _stampPreviewSegmentTotalFrames - _stampPreviewSegmentMoveFrames; if (_stampPreviewSegmentOrbitFrames < 2) _stampPreviewSegmentOrbitFrames = 2; }
                }
                else
                {
                    // Pure rotation: use all frames for orbit
                    _stampPreviewSegmentMoveFrames = 0;
                    // When the camera views match, the whole segment time is spent orbiting and no
                    // move frames remain.
                    _stampPreviewSegmentOrbitFrames = _stampPreviewSegmentTotalFrames;
                    // ensure at least 2 frames for orbit step
                    if (_stampPreviewSegmentOrbitFrames < 2) _stampPreviewSegmentOrbitFrames = 2;
                }
            }
            else
            {
                // Without rotation, every frame goes to the linear move from A to B.
                _stampPreviewSegmentMoveFrames = _stampPreviewSegmentTotalFrames;
                _stampPreviewSegmentOrbitFrames = 0;
            }

            // Prepare orbit data: base focal/viewup/dir and axis sign
            _previewOrbitBaseFocal = null;
            // These fields are reset for every segment, so a segment without rotation leaves them
            // null with sign 1.
            _previewOrbitBaseDir = null;
            _previewOrbitBaseUp = null;
            _previewOrbitAxis = null;
            _previewOrbitAngleSign = 1.0;

            // Dispatcher.Invoke runs synchronously on the UI thread, so the base fields are filled
            // before this method returns.
            if (_stampPreviewSegHasRotation && _stampPreviewSegmentOrbitFrames > 0)
            {
                // Capture start camera state on UI thread
                Dispatcher.Invoke(() =>
                {
                    // Apply state B first so base look-at is correct
                    ApplyStampState(_stampPreviewSegB);

                    // The camera is read after ApplyStampState(B), so the orbit base is B's view
                    // and not the live camera.
                    var cam = _renderer.GetActiveCamera();
                    double[] pos = cam.GetPosition();
                    double[] focal = cam.GetFocalPoint();
                    double[] up = cam.GetViewUp();

                    _previewOrbitBaseFocal = (double[])focal.Clone();
                    // The base direction runs from the focal point to the camera, which is the
                    // offset the orbit rotates about the focal point.
                    _previewOrbitBaseDir = new double[] { pos[0] - focal[0], pos[1] - focal[1], pos[2] - focal[2] };
                    // The values are cloned so that later camera changes cannot alter the stored
                    // base.
                    _previewOrbitBaseUp = (double[])up.Clone();
                });

                // axis and sign
                switch (_stampPreviewSegB.RotationAxis)
                {
                    // Each negative axis uses the same unit vector as its positive axis and flips
                    // only the angle sign.
                    case StampRotationAxis.X:
                        _previewOrbitAxis = new double[] { 1, 0, 0 }; _previewOrbitAngleSign = 1.0; break;
                    case StampRotationAxis.NegX:
                        _previewOrbitAxis = new double[] { 1, 0, 0 }; _previewOrbitAngleSign = -1.0; break;
                    case StampRotationAxis.Y:
                        _previewOrbitAxis = new double[] { 0, 1, 0 }; _previewOrbitAngleSign = 1.0; break;
                    case StampRotationAxis.NegY:
                        _previewOrbitAxis = new double[] { 0, 1, 0 }; _previewOrbitAngleSign = -1.0; break;
                    case StampRotationAxis.Z:
                        _previewOrbitAxis = new double[] { 0, 0, 1 }; _previewOrbitAngleSign = 1.0; break;
                    case StampRotationAxis.NegZ:
                        _previewOrbitAxis = new double[] { 0, 0, 1 }; _previewOrbitAngleSign = -1.0; break;
                    // Any other axis value falls back to a positive rotation about Y.
                    default:
                        _previewOrbitAxis = new double[] { 0, 1, 0 }; _previewOrbitAngleSign = 1.0; break;
                }
            }
        }
        /// <summary>
        /// Adds or removes the clicked layer's volume so the renderer matches the layer's IsVisible
        /// value. If no renderer is cached, it first tries to get one.
        /// </summary>
        private void LayerVisibility_Click(object sender, RoutedEventArgs e)
        {
            if (_renderer == null)
                _renderer = GetRendererSafe();
            if (_renderer == null)
                return;

            // The layer comes from the clicked element's DataContext; clicks on any other kind of
            // item are ignored.
            if ((sender as FrameworkElement)?.DataContext is not VolumeLayer layer)
                return;

            // HasViewProp returns 0 when the volume is absent, which keeps repeated clicks from
            // adding it twice.
            if (layer.IsVisible)
            {
                // Add volume if not already added
                if (_renderer.HasViewProp(layer.Volume) == 0)
                    _renderer.AddVolume(layer.Volume);
            }
            else
            {
                // Remove volume from renderer
                _renderer.RemoveVolume(layer.Volume);
            }

            // Render is called here because adding or removing a prop does not redraw the window
            // by itself.
            RenderWindow?.RenderWindow?.Render();
        }
        /// <summary>
        /// Returns the playback position in milliseconds: the full length of every finished segment
        /// plus the elapsed share of the current one. For example, with Timestamps [x, 2, 0, 3],
        /// index 2 and frame 45 of 90: 2 + 1 = 3 s, plus 45/89 × 3 ≈ 1.517 s, gives about 4517 ms.
        /// </summary>
        private double GetStampPreviewCurrentTimeMs()
        {
            if (_stampPreviewStamps == null || _stampPreviewStamps.Count < 2)
                return 0.0;

            double totalSeconds = 0.0;

            // Each segment's length comes from its end stamp, so the first stamp's Timestamp never
            // adds to the total.
            for (int i = 0; i < _stampPreviewSegmentIndex; i++)
            {
                var b = _stampPreviewStamps[i + 1];
                double segSeconds = b.Timestamp <= 0 ? 1.0 : b.Timestamp;
                totalSeconds += segSeconds;
            }

            // current segment
            var segB = _stampPreviewStamps[_stampPreviewSegmentIndex + 1];
            double segSec = segB.Timestamp <= 0 ? 1.0 : segB.Timestamp;

            double frac = 0.0;
            // The fraction reaches 1 on frame TotalFrames-1, so the last frame shows the segment's
            // full length.
            if (_stampPreviewSegmentTotalFrames > 1)
                frac = (double)_stampPreviewFrameInSegment / (_stampPreviewSegmentTotalFrames - 1);

            totalSeconds += frac * segSec;

            return totalSeconds * 1000.0; // ms
        }

        /// <summary>
        /// Only clears the playing flag. The timer keeps running, but Tick returns early, so the
        /// segment and frame position are kept for resuming.
        /// </summary>
        private void BtnStampPreviewPause_Click(object sender, RoutedEventArgs e)
        {
            _stampPreviewIsPlaying = false;
        }

        /// <summary>
        /// Stops the timer, rewinds to the first segment, brings back full volume rendering and
        /// shows the first stamp.
        /// </summary>
        private void BtnStampPreviewStop_Click(object sender, RoutedEventArgs e)
        {
            _stampPreviewIsPlaying = false;
            _stampPreviewTimer.Stop();

            _stampPreviewSegmentIndex = 0;
            _stampPreviewFrameInSegment = 0;

            // The volumes are restored before the first stamp is applied and rendered, so the
            // final image shows them and not the preview box.
            DisableFastStampPreview();

            // A single stamp is still shown here, even though playback needs two.
            if (_stampPreviewStamps != null && _stampPreviewStamps.Count > 0)
            {
                Dispatcher.Invoke(() =>
                {
                    ApplyStampState(_stampPreviewStamps[0]);
                    RenderWindow.RenderWindow.Render();
                });
            }
        }

        /// <summary>
        /// Steps back one segment and wraps from the first segment to the last. With 4 stamps,
        /// index 0 becomes 2. It then prepares and renders frame 0 of that segment.
        /// </summary>
        private void BtnStampPreviewRewind_Click(object sender, RoutedEventArgs e)
        {
            if (_stampPreviewStamps == null || _stampPreviewStamps.Count < 2)
                return;

            _stampPreviewSegmentIndex--;
            if (_stampPreviewSegmentIndex < 0)
                _stampPreviewSegmentIndex = _stampPreviewStamps.Count - 2;

            _stampPreviewFrameInSegment = 0;
            PrepareStampPreviewSegment();
            RenderCurrentStampPreviewFrame();
        }

        /// <summary>
        /// Steps forward one segment, wrapping from the last segment to 0. It then prepares the
        /// segment and renders its first frame.
        /// </summary>
        private void BtnStampPreviewForward_Click(object sender, RoutedEventArgs e)
        {
            if (_stampPreviewStamps == null || _stampPreviewStamps.Count < 2)
                return;

            _stampPreviewSegmentIndex++;
            if (_stampPreviewSegmentIndex >= _stampPreviewStamps.Count - 1)
                _stampPreviewSegmentIndex = 0;

            _stampPreviewFrameInSegment = 0;
            PrepareStampPreviewSegment();
            RenderCurrentStampPreviewFrame();
        }

        /// <summary>
        /// Each tick renders the current frame first and only then advances. So frame 0 of every
        /// segment is shown, and the time label matches the frame just drawn.
        /// </summary>
        private void StampPreviewTimer_Tick(object sender, EventArgs e)
        {
            if (!_stampPreviewIsPlaying || _stampPreviewStamps == null || _stampPreviewStamps.Count < 2)
                return;

            RenderCurrentStampPreviewFrame();

            // update status text
            double timeMs = GetStampPreviewCurrentTimeMs();
            // The time is shown rounded to whole milliseconds.
            txtStampPreviewTime.Content = string.Format("Time: {0:0} ms", timeMs);

            // advance to next frame
            _stampPreviewFrameInSegment++;
            // After frame TotalFrames-1, playback moves to the next segment, looping from the last
            // segment back to the first without end.
            if (_stampPreviewFrameInSegment >= _stampPreviewSegmentTotalFrames)
            {
                // move to next segment
                _stampPreviewSegmentIndex++;
                if (_stampPreviewSegmentIndex >= _stampPreviewStamps.Count - 1)
                    _stampPreviewSegmentIndex = 0;

                _stampPreviewFrameInSegment = 0;
                PrepareStampPreviewSegment();
            }
        }
        /// <summary>
        /// Hides every volume in the first renderer and shows an orange, 25% opaque box in its
        /// place, so playback needs no volume ray casting. It returns true if the mode is already
        /// on. It returns false, removing nothing, when there is no window, renderer or volume.
        /// </summary>
        private bool EnableFastStampPreview()
        {
            if (_fastPreviewEnabled)
                return true;

            var renWin = RenderWindow?.RenderWindow;
            if (renWin == null)
                return false;

            var renderer = renWin.GetRenderers()?.GetFirstRenderer();
            if (renderer == null)
                return false;

            // The list is cleared before gathering, so it holds only the volumes that this call
            // removes. DisableFastStampPreview re-adds exactly that list.
            _fastPreviewHiddenVolumes.Clear();

            var vols = renderer.GetVolumes();
            if (vols == null || vols.GetNumberOfItems() == 0)
                return false;

            //gather all volumes
            vols.InitTraversal();
            vtkVolume v;
            while ((v = vols.GetNextItem()) != null)
            {
                _fastPreviewHiddenVolumes.Add(v);
            }

            if (_fastPreviewHiddenVolumes.Count == 0)
                return false;
            // The box uses only the first volume's bounds (xmin, xmax, ymin, ymax, zmin, zmax), so
            // other volumes' extents are not drawn.
            var volume = _fastPreviewHiddenVolumes[0];
            var b = volume.GetBounds();

            // remove volumes (no rays during preview)
            foreach (var vol in _fastPreviewHiddenVolumes)
                renderer.RemoveVolume(vol);

            // build cube
            var cube = vtkCubeSource.New();
            // Update runs the source now, so the mapper gets finished geometry.
            cube.SetBounds(b[0], b[1], b[2], b[3], b[4], b[5]);
            cube.Update();

            var mapper = vtkPolyDataMapper.New();
            mapper.SetInputConnection(cube.GetOutputPort());

            _fastPreviewBoxActor = vtkActor.New();
            _fastPreviewBoxActor.SetMapper(mapper);

            // The faces are translucent orange with 3-pixel white edges, so the volume's extent
            // stays readable while the camera moves.
            var prop = _fastPreviewBoxActor.GetProperty();
            prop.SetRepresentationToSurface();
            prop.SetOpacity(0.25);
            prop.SetColor(1.0, 0.5, 0.0);
            prop.EdgeVisibilityOn();
            prop.SetEdgeColor(1.0, 1.0, 1.0);
            prop.SetLineWidth(3f);

            prop.SetAmbient(0.3);
            prop.SetDiffuse(0.7);
            prop.SetSpecular(0.1);

            // The box actor is kept in a field so DisableFastStampPreview can remove it later.
            renderer.AddActor(_fastPreviewBoxActor);
            renWin.Render();

            // The flag is set only after everything succeeds. A call that fails part way leaves
            // the mode off, which lets a later call try again.
            _fastPreviewEnabled = true;
            return true;
        }
        /// <summary>
        /// Undoes EnableFastStampPreview by removing the box and re-adding the hidden volumes in
        /// their original order. If the window or renderer is missing, the flag and list are left
        /// unchanged.
        /// </summary>
        private void DisableFastStampPreview()
        {
            if (!_fastPreviewEnabled)
                return;

            var renWin = RenderWindow?.RenderWindow;
            if (renWin == null)
                return;

            var renderer = renWin.GetRenderers()?.GetFirstRenderer();
            if (renderer == null)
                return;

            if (_fastPreviewBoxActor != null)
            {
                renderer.RemoveActor(_fastPreviewBoxActor);
                _fastPreviewBoxActor = null;
            }

            foreach (var v in _fastPreviewHiddenVolumes)
            {
                // Null entries in the list are skipped.
                if (v != null)
                    renderer.AddVolume(v);
            }
            _fastPreviewHiddenVolumes.Clear();

            renWin.Render();
            // The flag is cleared last so that the next Enable call gathers the volumes again.
            _fastPreviewEnabled = false;
        }
        /// <summary>
        /// Advances one segment with wrap-around, in the same way as BtnStampPreviewForward_Click.
        /// </summary>
        private void btnStampPreviewForward_Click_1(object sender, RoutedEventArgs e)
        {
            if (_stampPreviewStamps == null || _stampPreviewStamps.Count < 2)
                return;

            _stampPreviewSegmentIndex++;
            if (_stampPreviewSegmentIndex >= _stampPreviewStamps.Count - 1)
                _stampPreviewSegmentIndex = 0;

            _stampPreviewFrameInSegment = 0;
            PrepareStampPreviewSegment();
            RenderCurrentStampPreviewFrame();
        }

        /// <summary>
        /// Writes the current stamp list, together with the bounds of _volume, to an .indistamps
        /// file the user picks. The default file name comes from Filename.
        /// </summary>
        private void SaveFilm_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Galsavel Stamps (*.indistamps)|*.indistamps",
                DefaultExt = ".indistamps",
                FileName = Filename
            };

            if (dlg.ShowDialog() == true)
            {
                SaveIndiFilm(dlg.FileName, _volumeMetadata.Stamps, _volume.GetBounds());
            }
        }

        /// <summary>
        /// Loads stamps from an .indistamps file, passing the current volume bounds, and replaces
        /// the list contents.
        /// </summary>
        private void LoadFilm_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Galsavel Film (*.indistamps)|*.indistamps",
                DefaultExt = ".indistamps"
            };

            if (dlg.ShowDialog() == true)
            {
                var loaded = LoadIndiFilm(dlg.FileName, _volume.GetBounds());
                // The list is cleared and filled again, not replaced, so the same collection
                // instance remains. Refresh then redraws the list view.
                _volumeMetadata.Stamps.Clear();
                foreach (var s in loaded)
                    _volumeMetadata.Stamps.Add(s);

                lstStamps.Items.Refresh();
            }
        }
        /// <summary>
        /// Moves the clicked stamp one place earlier by removing it and inserting it again. A stamp
        /// already first stays where it is.
        /// </summary>
        private void MoveStampUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Stamp s)
            {
                int idx = _volumeMetadata.Stamps.IndexOf(s);
                if (idx > 0)
                {
                    _volumeMetadata.Stamps.RemoveAt(idx);
                    _volumeMetadata.Stamps.Insert(idx - 1, s);
                    lstStamps.Items.Refresh();
                }
            }
        }

        /// <summary>
        /// Moves the clicked stamp one place later. The last stamp stays where it is.
        /// </summary>
        private void MoveStampDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Stamp s)
            {
                int idx = _volumeMetadata.Stamps.IndexOf(s);
                if (idx < _volumeMetadata.Stamps.Count - 1)
                {
                    _volumeMetadata.Stamps.RemoveAt(idx);
                    _volumeMetadata.Stamps.Insert(idx + 1, s);
                    lstStamps.Items.Refresh();
                }
            }
        }
        /// <summary>
        /// Copies a stamp field by field. The camera and distance arrays are cloned, so editing the
        /// copy cannot change the original. Thumbnail is assigned as is. A null input returns null.
        /// </summary>
        private Stamp CloneStamp(Stamp s)
        {
            if (s == null) return null;

            return new Stamp
            {
                RotationAxis = s.RotationAxis,
                RotationDegrees = s.RotationDegrees,
                Thumbnail = s.Thumbnail,
                Timestamp = s.Timestamp,
                Label = s.Label,
                CameraPosition = s.CameraPosition != null ? (double[])s.CameraPosition.Clone() : null,
                CameraFocalPoint = s.CameraFocalPoint != null ? (double[])s.CameraFocalPoint.Clone() : null,
                CameraViewUp = s.CameraViewUp != null ? (double[])s.CameraViewUp.Clone() : null,
                ViewAngle = s.ViewAngle,
                CropX1 = s.CropX1,
                CropX2 = s.CropX2,
                CropY1 = s.CropY1,
                CropY2 = s.CropY2,
                CropZ1 = s.CropZ1,
                CropZ2 = s.CropZ2,
                LightingEnabled = s.LightingEnabled,
                Ambient = s.Ambient,
                Diffuse = s.Diffuse,
                Specular = s.Specular,
                SpecularPower = s.SpecularPower,
                HasDistance = s.HasDistance,
                DistancePoint1 = s.DistancePoint1 != null ? (double[])s.DistancePoint1.Clone() : null,
                DistancePoint2 = s.DistancePoint2 != null ? (double[])s.DistancePoint2.Clone() : null
            };
        }

        /// <summary>
        /// Inserts a clone of the clicked stamp directly after it. If the stamp is not in the list,
        /// nothing is added.
        /// </summary>
        private void DuplicateStamp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Stamp original)
            {
                var copy = CloneStamp(original);
                if (copy == null) return;

                int idx = _volumeMetadata.Stamps.IndexOf(original);
                if (idx < 0) return;

                // Insert clone directly below original
                _volumeMetadata.Stamps.Insert(idx + 1, copy);
                lstStamps.Items.Refresh();
            }
        }

        /// <summary>
        /// The preset name is taken from the button's Tag string; buttons without a string Tag do
        /// nothing.
        /// </summary>
        private void CameraPresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string preset)
            {
                ApplyCameraPreset(preset);
            }
        }

        /// <summary>
        /// Reads the nudge step from the spinner. It returns 5 degrees when the value is empty,
        /// cannot be parsed, is zero or negative, or throws.
        /// </summary>
        private double GetCameraNudgeDegrees()
        {
            try
            {
                if (updnCameraNudgeDeg?.Value == null) return 5.0;
                if (double.TryParse(updnCameraNudgeDeg.Value.ToString(), out double v) && v > 0)
                    return v;
            }
            catch { }
            return 5.0;
        }

        /// <summary>
        /// Applies a camera change and then restores the camera's rules. OrthogonalizeViewUp makes
        /// the view-up perpendicular to the view direction again. ResetCameraClippingRange keeps
        /// the moved view from clipping the scene. Without a renderer or camera, nothing happens.
        /// </summary>
        private void NudgeCamera(Action<vtkCamera> action)
        {
            if (_renderer == null) return;
            vtkCamera camera = _renderer.GetActiveCamera();
            if (camera == null) return;

            action(camera);

            camera.OrthogonalizeViewUp();
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }
        /// <summary>
        /// Azimuth rotates the camera about the view-up vector around the focal point. A negative
        /// angle turns it left.
        /// </summary>
        private void CameraNudge_Left_Click(object sender, RoutedEventArgs e)
            => NudgeCamera(c => c.Azimuth(-GetCameraNudgeDegrees()));

        private void CameraNudge_Right_Click(object sender, RoutedEventArgs e)
            => NudgeCamera(c => c.Azimuth(GetCameraNudgeDegrees()));

        /// <summary>
        /// Elevation rotates the camera up or down around the focal point.
        /// </summary>
        private void CameraNudge_Up_Click(object sender, RoutedEventArgs e)
            => NudgeCamera(c => c.Elevation(GetCameraNudgeDegrees()));

        private void CameraNudge_Down_Click(object sender, RoutedEventArgs e)
            => NudgeCamera(c => c.Elevation(-GetCameraNudgeDegrees()));

        /// <summary>
        /// Roll turns the camera about its viewing direction.
        /// </summary>
        private void CameraNudge_RollLeft_Click(object sender, RoutedEventArgs e)
            => NudgeCamera(c => c.Roll(-GetCameraNudgeDegrees()));    

        private void CameraNudge_RollRight_Click(object sender, RoutedEventArgs e)
            => NudgeCamera(c => c.Roll(GetCameraNudgeDegrees()));

        /// <summary>
        /// Sets the view-up to world +Z. If the view direction is within about 18 degrees of ±Z
        /// (|dot| of at least 0.95), it uses +Y instead. For example, looking straight down Z gives
        /// |dot| = 1, so +Y is used.
        /// </summary>
        private void CameraNudge_ResetRoll_Click(object sender, RoutedEventArgs e)
        {
            if (_renderer == null) return;
            vtkCamera camera = _renderer.GetActiveCamera();
            if (camera == null) return;

            double[] pos = camera.GetPosition();
            double[] focal = camera.GetFocalPoint();
            System.Windows.Media.Media3D.Vector3D dir = new System.Windows.Media.Media3D.Vector3D(focal[0] - pos[0], focal[1] - pos[1], focal[2] - pos[2]);
            // Very short vectors are not normalized, which avoids a division by near-zero.
            if (dir.Length > 1e-9) dir.Normalize();

            // Choose an 'up' perpendicular to view direction.
            System.Windows.Media.Media3D.Vector3D candidate = System.Math.Abs(System.Windows.Media.Media3D.Vector3D.DotProduct(dir, new System.Windows.Media.Media3D.Vector3D(0, 0, 1))) < 0.95
                ? new System.Windows.Media.Media3D.Vector3D(0, 0, 1)
                : new System.Windows.Media.Media3D.Vector3D(0, 1, 0);

            camera.SetViewUp(candidate.X, candidate.Y, candidate.Z);
            // This removes any part of the chosen up that lies along the view direction, so the
            // result is exactly perpendicular.
            camera.OrthogonalizeViewUp();
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }

        /// <summary>
        /// Snaps the view-up to the world axis closest to the current up. Axes nearly parallel to
        /// the view direction are skipped, and the sign is kept so the image does not flip. For
        /// example, with up (0.2, 0.1, 0.97) looking along X, X is skipped, Y gives 0.1, and +Z
        /// gives 0.97, so +Z wins.
        /// </summary>
        private void CameraNudge_Level_Click(object sender, RoutedEventArgs e)
        {
            if (_renderer == null) return;
            vtkCamera camera = _renderer.GetActiveCamera();
            if (camera == null) return;

            double[] pos = camera.GetPosition();
            double[] focal = camera.GetFocalPoint();
            System.Windows.Media.Media3D.Vector3D dir = new System.Windows.Media.Media3D.Vector3D(focal[0] - pos[0], focal[1] - pos[1], focal[2] - pos[2]);
            if (dir.Length > 1e-9) dir.Normalize();

            double[] upArr = camera.GetViewUp();
            System.Windows.Media.Media3D.Vector3D cur = new System.Windows.Media.Media3D.Vector3D(upArr[0], upArr[1], upArr[2]);
            if (cur.Length > 1e-9) cur.Normalize();

            // Candidate axes (orthogonal to dir): ±X, ±Y, ±Z. Choose the one most aligned with current up.
            System.Windows.Media.Media3D.Vector3D[] candidates = new[] {
                new System.Windows.Media.Media3D.Vector3D(1,0,0),
                new System.Windows.Media.Media3D.Vector3D(-1,0,0),
                new System.Windows.Media.Media3D.Vector3D(0,1,0),
                new System.Windows.Media.Media3D.Vector3D(0,-1,0),
                new System.Windows.Media.Media3D.Vector3D(0,0,1),
                new System.Windows.Media.Media3D.Vector3D(0,0,-1)
            };

            // If every allowed axis has a zero dot product, for example when up is a zero vector,
            // bestDot stays 0 and +Z is used.
            System.Windows.Media.Media3D.Vector3D best = new System.Windows.Media.Media3D.Vector3D(0, 0, 1);
            double bestDot = 0.0;

            foreach (var c in candidates)
            {
                double parallelism = System.Math.Abs(System.Windows.Media.Media3D.Vector3D.DotProduct(c, dir));
                if (parallelism > 0.95) continue; // avoid dir or -dir
                double dot = System.Windows.Media.Media3D.Vector3D.DotProduct(c, cur);
                // Ties keep the first candidate found, because the test is strictly greater.
                if (System.Math.Abs(dot) > System.Math.Abs(bestDot))
                {
                    bestDot = dot;
                    // The candidate is flipped when the dot is negative, so the new up points the
                    // same way as the old one.
                    best = dot >= 0 ? c : -c;
                }
            }

            camera.SetViewUp(best.X, best.Y, best.Z);
            camera.OrthogonalizeViewUp();
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }

        /// <summary>
        /// Rotates the volume so that its current on-screen orientation is shown from the Front
        /// preset camera. It reads the current and Front view matrices, restores the camera, and
        /// composes the rotation between the two with the existing volume orientation. It then
        /// applies the result and switches the camera to Front.
        /// </summary>
        private void btnSetStraightFront_Click(object sender, RoutedEventArgs e)
        {
            if (_renderer == null || _volume == null)
                return;

            RequestCropRestoreAfterReload();
            var camera = _renderer.GetActiveCamera();
            if (camera == null)
                return;

            // The camera state is saved so it can be put back after the Front preset is applied
            // just to read its matrix.
            CameraState oldCameraState = CaptureCameraState(camera);
            camera.Modified();
            _renderer.ResetCameraClippingRange();
            RenderWindow.RenderWindow.Render();
            vtkMatrix4x4 currentViewMatrix = vtkMatrix4x4.New();
            // The matrix is deep-copied because the camera's own matrix changes when the preset is
            // applied.
            currentViewMatrix.DeepCopy(camera.GetViewTransformMatrix());

            ApplyCameraPreset("Front");

            camera.Modified();
            _renderer.ResetCameraClippingRange();
            RenderWindow.RenderWindow.Render();

            vtkMatrix4x4 frontViewMatrix = vtkMatrix4x4.New();
            frontViewMatrix.DeepCopy(camera.GetViewTransformMatrix());

            ApplyCameraState(camera, oldCameraState);

            camera.Modified();
            _renderer.ResetCameraClippingRange();
            RenderWindow.RenderWindow.Render();

            // This computes the rotation between the two views as the transpose of Front's 3×3
            // part times the current 3×3 part. If the current view already equals Front, the
            // result is the identity and the orientation is unchanged.
            vtkMatrix4x4 deltaRotation = vtkMatrix4x4.New();
            deltaRotation.Identity();
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    double sum = 0.0;
                    for (int k = 0; k < 3; k++)
                        sum += frontViewMatrix.GetElement(k, r) * currentViewMatrix.GetElement(k, c);
                    deltaRotation.SetElement(r, c, sum);
                }
            }

            // If no orientation has been set yet, it starts as the identity.
            if (_volumeOrientationMatrix == null)
            {
                _volumeOrientationMatrix = vtkMatrix4x4.New();
                _volumeOrientationMatrix.Identity();
            }

            _pendingVolumeOrientationMatrix = Multiply(deltaRotation, _volumeOrientationMatrix);
            // The translation column and the bottom row are cleared, so the pending matrix holds
            // only a rotation.
            _pendingVolumeOrientationMatrix.SetElement(0, 3, 0.0);
            _pendingVolumeOrientationMatrix.SetElement(1, 3, 0.0);
            _pendingVolumeOrientationMatrix.SetElement(2, 3, 0.0);
            _pendingVolumeOrientationMatrix.SetElement(3, 0, 0.0);
            _pendingVolumeOrientationMatrix.SetElement(3, 1, 0.0);
            _pendingVolumeOrientationMatrix.SetElement(3, 2, 0.0);
            _pendingVolumeOrientationMatrix.SetElement(3, 3, 1.0);

            ApplyVolumeOrientationToActors();
            ApplyCameraPreset("Front");
            _renderer.ResetCameraClippingRange();
            RenderWindow?.RenderWindow?.Render();
        }

        /// <summary>
        /// Applies a typed field of view only when it is strictly between 0 and 180 degrees; other
        /// values are ignored.
        /// </summary>
        private void txtCameraFov_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_renderer == null)
                return;

            if (double.TryParse(updnCameraFov.Value.ToString(), out double fovDeg))
            {
                if (fovDeg > 0 && fovDeg < 180)
                {
                    var cam = _renderer.GetActiveCamera();
                    cam.SetViewAngle(fovDeg);

                    _renderer.ResetCameraClippingRange();
                    RenderWindow.RenderWindow.Render();
                }
            }
        }

        private void txtCameraPadding_LostFocus(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Builds the axis-labelled orientation cube and shows it in the lower-left 18% of the
        /// view. It cannot be dragged. The interactor must already exist when this is called. Plus
        /// faces are lighter and minus faces darker per axis. TextEdges is set twice, so black is
        /// the final color.
        /// </summary>
        private void SetupOrientationCube()
        {
            _cubeActor = vtkAnnotatedCubeActor.New();
            _cubeActor.SetXPlusFaceText("+X");
            _cubeActor.SetXMinusFaceText("-X");
            _cubeActor.SetYPlusFaceText("+Y");
            _cubeActor.SetYMinusFaceText("-Y");
            _cubeActor.SetZPlusFaceText("+Z");
            _cubeActor.SetZMinusFaceText("-Z");

            _cubeActor.GetXPlusFaceProperty().SetColor(1.0, 0.7, 0.7);
            _cubeActor.GetXMinusFaceProperty().SetColor(0.9, 0.4, 0.4);
            _cubeActor.GetYPlusFaceProperty().SetColor(0.7, 1.0, 0.7);
            _cubeActor.GetYMinusFaceProperty().SetColor(0.4, 0.9, 0.4);
            _cubeActor.GetZPlusFaceProperty().SetColor(0.7, 0.7, 1.0);
            _cubeActor.GetZMinusFaceProperty().SetColor(0.4, 0.4, 0.9);
            _cubeActor.GetTextEdgesProperty().SetColor(0.2, 0.2, 0.2);

            _cubeActor.GetCubeProperty().SetOpacity(0.2);
            _cubeActor.GetTextEdgesProperty().SetColor(0, 0, 0);
            _orientationWidget = vtkOrientationMarkerWidget.New();
            _orientationWidget.SetOrientationMarker(_cubeActor);
            _orientationWidget.SetInteractor(RenderWindow.RenderWindow.GetInteractor());
            _orientationWidget.SetViewport(0.0, 0.0, 0.18, 0.18);
            _orientationWidget.SetInteractive(0);   // disable rotation
            _orientationWidget.EnabledOn();
            _orientationWidget.InteractiveOff();
        }
        /// <summary>
        /// Shows or hides the orientation cube to match the check box. It does nothing before
        /// SetupOrientationCube has run.
        /// </summary>
        private void chkOrientationCube_Click(object sender, RoutedEventArgs e)
        {
            if (_orientationWidget == null)
                return;

            if (chkOrientationCube.IsChecked == true)
                _orientationWidget.EnabledOn();
            else
                _orientationWidget.EnabledOff();

            RenderWindow.RenderWindow.Render();
        }
        /// <summary>
        /// Settings are saved each time the window starts closing.
        /// </summary>
        private void ChromelessWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveSettings();
        }
        private void chxScaleActor_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// A get-only auto property, so it can be assigned only by an initializer or a constructor.
        /// </summary>
        public Action<object> Log { get; }
        private void BtnNewLine_Click(object sender, RoutedEventArgs e)
        {
            UpdateMeasurementPlaneVisualization();
            AlignCameraToCurrentPlane();
            ShowDrawingPlane();

            var measurement = new Measurement() { Name = $"Line {MeasurementsVM.Items.Count + 1}" };
            measurement.PropertyChanged += Measurement_PropertyChanged;
            MeasurementsVM.Items.Add(measurement);

            _activeMeasurement = measurement;
            _isCreating = true;
            // A plane lock is taken only when locking is on and a plane is selected. It records
            // that plane and its current depth; otherwise any old lock is cleared.
            if (_lockCurrentMeasurementToPlane && CurrentPlane != MeasurementPlane.None)
            {
                _currentPlaneLock = new PlaneLock
                {
                    Plane = CurrentPlane,
                    Coord = GetCurrentDepthForPlane(CurrentPlane)
                };
            }
            else
            {
                _currentPlaneLock = null;
            }
        }

        /// <summary>
        /// Returns vectors shorter than 1e-9 unchanged, so no NaN results from dividing by
        /// near-zero. Vector3D is a struct, so the caller's value is never modified.
        /// </summary>
        private static System.Windows.Media.Media3D.Vector3D Normalize(System.Windows.Media.Media3D.Vector3D v)
        {
            if (v.Length < 1e-9)
                return v;
            v.Normalize();
            return v;
        }

        /// <summary>
        /// Multiplies by the matrix's upper 3×3 part only, so the translation is ignored, as a
        /// direction needs. The result is not normalized, so any scaling stays in its length.
        /// </summary>
        private System.Windows.Media.Media3D.Vector3D TransformDirection(vtkTransform t, System.Windows.Media.Media3D.Vector3D dir)
        {
            var m = t.GetMatrix();
            double x = m.GetElement(0, 0) * dir.X + m.GetElement(0, 1) * dir.Y + m.GetElement(0, 2) * dir.Z;
            double y = m.GetElement(1, 0) * dir.X + m.GetElement(1, 1) * dir.Y + m.GetElement(1, 2) * dir.Z;
            double z = m.GetElement(2, 0) * dir.X + m.GetElement(2, 1) * dir.Y + m.GetElement(2, 2) * dir.Z;
            return new System.Windows.Media.Media3D.Vector3D(x, y, z);
        }
    }

}
