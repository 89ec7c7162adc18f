using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// The orbit a stamp adds over the segment that ends at it. The Neg members turn the other way.
    /// LoadIndiFilm parses these names, ignoring case.
    /// </summary>
    public enum StampRotationAxis
    {
        None,
        X,
        NegX,
        Y,
        NegY,
        Z,
        NegZ
    }

    /// <summary>
    /// A keyframe of the animation: camera, crop box, lighting and visible measurements at one
    /// point of the film. Label and Timestamp are edited in the stamp list.
    /// </summary>
    public class Stamp
    {
        public string Label { get; set; }

        /// <summary>The length in seconds of the segment that ends at this stamp.</summary>
        public double Timestamp { get; set; }

        public StampRotationAxis RotationAxis { get; set; }
        public double RotationDegrees { get; set; }

        // Camera (double[3] each)
        public double[] CameraPosition { get; set; }
        public double[] CameraFocalPoint { get; set; }
        public double[] CameraViewUp { get; set; }
        public double ViewAngle { get; set; }

        // Crop box in world coordinates
        public double CropX1 { get; set; }
        public double CropX2 { get; set; }
        public double CropY1 { get; set; }
        public double CropY2 { get; set; }
        public double CropZ1 { get; set; }
        public double CropZ2 { get; set; }

        // Lighting
        public bool LightingEnabled { get; set; }
        public double Ambient { get; set; }
        public double Diffuse { get; set; }
        public double Specular { get; set; }
        public double SpecularPower { get; set; }

        // Distance
        public bool HasDistance { get; set; }
        public double[] DistancePoint1 { get; set; }
        public double[] DistancePoint2 { get; set; }

        /// <summary>Ids of the measurements shown at this stamp; null or empty shows them all.</summary>
        public List<Guid> VisibleMeasurements { get; set; }

        /// <summary>The small picture of the view that CaptureThumbnail makes.</summary>
        public BitmapImage Thumbnail { get; set; }
    }
}
