/*
 * Restores a saved view, makes thumbnails and gray images, and maps ramp positions to scalars for
 * the main window; it also defines VolumeLayer, one volume in the scene. RestoreStamp pushes a
 * Stamp's camera, crop, lighting and measurements into the first renderer and the UI, then renders
 * once. CaptureThumbnail grabs the render window through a PNG in the temp folder and returns a
 * small bitmap. VolumeLayer pairs the VTK mapper, property and transfer functions of a layer with
 * bindable display settings, raising PropertyChanged so bound controls follow each change.
 */
using Kitware.VTK;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.Windows.Shared;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Principal;
using System.Security.RightsManagement;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using static System.Net.WebRequestMethods;
using DialogResult = System.Windows.Forms.DialogResult;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Size = System.Drawing.Size;
using SizeConverter = System.Windows.SizeConverter;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow
    {
        void RestoreStamp(Stamp s)
        {
            // A null stamp changes nothing and renders nothing.
            if (s == null) return;

            Console.WriteLine($"RestoreStamp: {s.Label} at {s.Timestamp}s");

            // The camera is taken from the first renderer of the window; every camera change below
            // acts on it.
            var ren = RenderWindow.RenderWindow.GetRenderers().GetFirstRenderer();
            var cam = ren.GetActiveCamera();

            // Each camera vector is applied only when it has exactly three parts; a missing or
            // malformed one leaves the current value in place. The view angle below is applied in
            // every case.
            if (s.CameraPosition != null && s.CameraPosition.Length == 3)
                cam.SetPosition(s.CameraPosition[0], s.CameraPosition[1], s.CameraPosition[2]);

            if (s.CameraFocalPoint != null && s.CameraFocalPoint.Length == 3)
                cam.SetFocalPoint(s.CameraFocalPoint[0], s.CameraFocalPoint[1], s.CameraFocalPoint[2]);

            if (s.CameraViewUp != null && s.CameraViewUp.Length == 3)
                cam.SetViewUp(s.CameraViewUp[0], s.CameraViewUp[1], s.CameraViewUp[2]);

            cam.SetViewAngle(s.ViewAngle);

            // Crop, lighting and measurements

            ApplyCrop(s.CropX1, s.CropX2, s.CropY1, s.CropY2, s.CropZ1, s.CropZ2);

            // The stamp's values go into the controls first, because ApplyLightingFromUI reads the
            // lighting back from those controls; calling it earlier would apply the old settings.
            chkEnableShading.IsChecked = s.LightingEnabled;
            txtAmbient.Value = s.Ambient;
            txtDiffuse.Value = s.Diffuse;
            txtSpecular.Value = s.Specular;
            txtSpecularPower.Value = s.SpecularPower;
            ApplyLightingFromUI();
            ApplyStampMeasurements(s);

            // The camera has moved, so the near and far planes are fitted to the new view before
            // the single render; stale planes could clip parts of the volume.
            ren.ResetCameraClippingRange();
            RenderWindow.RenderWindow.Render();
        }

        private System.Windows.Media.Imaging.BitmapImage CaptureThumbnail()
        {
            // The filter copies the current contents of the render window into an image, which the
            // PNG writer then saves.
            var w2if = vtkWindowToImageFilter.New();
            w2if.SetInput(RenderWindow.RenderWindow);
            w2if.Update();

            var writer = vtkPNGWriter.New();
            // A fresh name in the temp folder, so no file is made but the PNG, which is deleted
            // below.
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            writer.SetFileName(tempPath);
            writer.SetInputConnection(w2if.GetOutputPort());
            writer.Write();

            var bmp = new System.Windows.Media.Imaging.BitmapImage();

            bmp.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the temp file can be deleted right
            // after without breaking the bitmap.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(tempPath);
            // Only the width is set, so the thumbnail decodes at 80 pixels wide and its height
            // keeps the window's aspect ratio.
            bmp.DecodePixelWidth = 80;

            bmp.EndInit();
            System.IO.File.Delete(tempPath);
            return bmp;
   
        }

        /// <summary>
        /// Returns the gray bytes with the width and height that DecodeAndScaleToGray8 reports
        /// through its out parameters, all as one tuple.
        /// </summary>
        internal static (byte[] Gray8, int W, int H) DecodeScaledGray8(string file, double scale)
        {
            byte[] gray = DecodeAndScaleToGray8(file, scale, out var w, out var h);
            return (gray, w, h);
        }

        /// <summary>
        /// Makes the same call as DecodeScaledGray8 and returns the same tuple.
        /// </summary>
        internal static (byte[] Gray8, int W, int H) DecodeScaledGray8Slice(string file, double scale)
        {
            byte[] gray = DecodeAndScaleToGray8(file, scale, out var w, out var h);
            return (gray, w, h);
        }

        /// <summary>
        /// Maps t along the ramp: for example with minScalar 0, maxScalar 255, span 255 and t 0.2
        /// the result is 51, or 255 − 51 = 204 when invert is set.
        /// </summary>
        private static double RampScalarBrightnessContrast(double t, ref BrightnessContrast ramp)
        {
            // Normal ramp
            double val = ramp.minScalar + t * ramp.span;

            // Invert handling
            return ramp.invert ? ramp.maxScalar - t * ramp.span : val;
        }

        /// <summary>
        /// Uses the same formula as RampScalarBrightnessContrast, on a FindMaxMinIndex ramp.
        /// </summary>
        private static double RampScalarFindMaxMinIndex(double t, ref FindMaxMinIndex ramp)
        {
            // Normal ramp
            double val = ramp.minScalar + t * ramp.span;

            // Invert handling
            return ramp.invert ? ramp.maxScalar - t * ramp.span : val;
        }

        /// <summary>
        /// Each display setting raises PropertyChanged on every set, even when the value does not
        /// change.
        /// </summary>
        public class VolumeLayer : INotifyPropertyChanged
        {
            public string Name { get; set; } = "Layer";
            public bool IsVisible
            {
                get => _isVisible;
                set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
            }
            public double OverallOpacity
            {
                get => _overallOpacity;
                set { _overallOpacity = value; OnPropertyChanged(nameof(OverallOpacity)); }
            }
            public double OpacityLow
            {
                get => _opacityLow;
                set { _opacityLow = value; OnPropertyChanged(nameof(OpacityLow)); }
            }
            public double OpacityHigh
            {
                get => _opacityHigh;
                set { _opacityHigh = value; OnPropertyChanged(nameof(OpacityHigh)); }
            }
            public double ColorLow
            {
                get => _colorLow;
                set { _colorLow = value; OnPropertyChanged(nameof(ColorLow)); }
            }
            public double ColorHigh
            {
                get => _colorHigh;
                set { _colorHigh = value; OnPropertyChanged(nameof(ColorHigh)); }
            }
            public string ColorMap
            {
                get => _colorMap;
                set { _colorMap = value; OnPropertyChanged(nameof(ColorMap)); }
            }
            public LayerRenderMode RenderMode
            {
                get => _renderMode;
                set { _renderMode = value; OnPropertyChanged(nameof(RenderMode)); }
            }

            /// <summary>
            /// SourcePath and SourceFileCount raise no change event themselves; NotifySourceChanged
            /// must be called after setting them so bindings refresh.
            /// </summary>
            public string SourcePath { get; set; }
            public int SourceFileCount { get; set; }
            public string SourceStatus
            {
                get => _sourceStatus;
                // A null status is stored as an empty string; SourceSummary is raised too, since
                // it is built from the status.
                set { _sourceStatus = value ?? ""; OnPropertyChanged(nameof(SourceStatus)); OnPropertyChanged(nameof(SourceSummary)); }
            }
            public string SourceSummary
            {
                get
                {
                    // With no linked path the summary is the status, or "Scene volume" when the
                    // status is blank.
                    if (string.IsNullOrWhiteSpace(SourcePath))
                        return string.IsNullOrWhiteSpace(SourceStatus) ? "Scene volume" : SourceStatus;

                    string parent = null;
                    // A path that cannot be parsed leaves parent null, so the summary falls back
                    // to "Linked source" instead of throwing. For example a path ending in
                    // scan/slice001.tif with status "12 files" gives "scan • 12 files".
                    try { parent = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(SourcePath)); } catch { }
                    string head = string.IsNullOrWhiteSpace(parent) ? "Linked source" : parent;
                    return string.IsNullOrWhiteSpace(SourceStatus) ? head : head + " • " + SourceStatus;
                }
            }
            internal object SourceState { get; set; }

            internal void NotifySourceChanged()
            {
                // Raises all four source properties, because the path and file count do not notify
                // on their own.
                OnPropertyChanged(nameof(SourcePath));
                OnPropertyChanged(nameof(SourceFileCount));
                OnPropertyChanged(nameof(SourceStatus));
                OnPropertyChanged(nameof(SourceSummary));
            }

            public vtkVolume Volume { get; set; }
            public vtkSmartVolumeMapper Mapper { get; set; }
            public vtkVolumeProperty Property { get; set; }
            public vtkPiecewiseFunction OpacityTf { get; set; }
            public vtkColorTransferFunction ColorTf { get; set; }

            /// <summary>
            /// The load settings the layer was built with; kept in SourceState, where
            /// AttachSourceMetadata puts them.
            /// </summary>
            internal LoadConfig Config
            {
                // Gives null when SourceState holds nothing or holds an object of another type.
                get => SourceState as LoadConfig;
                set => SourceState = value;
            }
            /// <summary>The stack the layer stands for (its SourcePath).</summary>
            public string Source => SourcePath;
            /// <summary>2D steps waiting for the next 3D update, which bakes them into Processed.</summary>
            public List<Processing> Pending2DProcessings { get; set; }
            /// <summary>While set, ApplyConfig goes by the unfiltered Original instead of Processed.</summary>
            public bool SuppressFilters { get; set; }
            /// <summary>The layer's unfiltered (background) volume, when it is known.</summary>
            public vtkImageData Original { get; set; }
            /// <summary>The filtered volume the layer shows: its mapper's input.</summary>
            public vtkImageData Processed
            {
                // With no mapper the getter gives null and the setter does nothing; Modified marks
                // the mapper changed so the next render reads the new input.
                get => Mapper?.GetInput();
                set { Mapper?.SetInput(value); Mapper?.Modified(); }
            }

            /// <summary>
            /// Recomputes the layer's display intensity under Config: the brightest scalar of
            /// Original while SuppressFilters is set (when there is one), else of Processed, times
            /// the overall opacity; the mapper is marked changed. progress, when given, hears
            /// (true, …) as the work starts and (false, …) when it is done.
            /// </summary>
            internal void ApplyConfig(Action<bool, string> progress)
            {
                progress?.Invoke(true, "Applying the settings of " + Name + "…");
                vtkImageData basis = SuppressFilters && Original != null ? Original : Processed;
                if (basis != null && Config != null)
                    Config.DisplayIntensity = basis.GetScalarRange()[1] * OverallOpacity;
                Mapper?.Modified();
                progress?.Invoke(false, "Settings of " + Name + " applied.");
            }

            /// <summary>
            /// Takes a rebuilt processed volume as the layer's own copy and shows it; Original is
            /// kept. The 2D steps baked into it leave Pending2DProcessings, so none runs twice.
            /// </summary>
            internal void CopyFromProcessedOnly(vtkImageData processed, List<Processing> baked2D)
            {
                if (processed == null) return;
                var copy = vtkImageData.New();
                // A deep copy keeps later changes to the caller's volume from reaching the layer.
                copy.DeepCopy(processed);
                Processed = copy;
                // Only steps contained in baked2D are removed; a null baked2D removes none, and a
                // null pending list is skipped.
                Pending2DProcessings?.RemoveAll(p => baked2D != null && baked2D.Contains(p));
            }

            /// <summary>
            /// A new layer starts visible at 0.6 opacity, with opacity and color ranges of 0 to
            /// 255, a greyscale map and composite rendering.
            /// </summary>
            bool _isVisible = true;
            double _overallOpacity = 0.6;
            double _opacityLow = 0.0, _opacityHigh = 255.0;
            double _colorLow = 0.0, _colorHigh = 255.0;
            string _colorMap = "Greyscale";

            LayerRenderMode _renderMode = LayerRenderMode.Composite;

            string _sourceStatus = "";
            public event PropertyChangedEventHandler PropertyChanged;
            void OnPropertyChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
    }
}
