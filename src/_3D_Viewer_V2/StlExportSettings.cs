namespace _3D_Viewer_V2
{
    /// <summary>
    /// How the surface threshold is found: Auto places it within the opacity range, nudged by the
    /// detail setting; Manual takes ManualIso.
    /// </summary>
    public enum IsoMode
    {
        Auto,
        Manual
    }

    /// <summary>
    /// The settings of the configurable printable-surface pipeline
    /// (BuildPrintableOuterSurfaceFast_Custom). The defaults are those of the fixed pipeline at
    /// medium detail.
    /// </summary>
    public class StlExportSettings
    {
        // Downsample by DownsampleFactor when the longest axis exceeds the threshold (voxels)
        public int DownsampleLongestThreshold { get; set; } = 700;
        public int DownsampleFactor { get; set; } = 2;

        // Smoothing before the threshold
        public bool UseMedian { get; set; } = true;
        public int MedianKernelX { get; set; } = 3;
        public int MedianKernelY { get; set; } = 3;
        public int MedianKernelZ { get; set; } = 1;

        public bool UseGaussian { get; set; } = true;
        public double GaussianSigmaX { get; set; } = 0.45;
        public double GaussianSigmaY { get; set; } = 0.45;
        public double GaussianSigmaZ { get; set; } = 0.25;

        // Threshold
        public IsoMode IsoMode { get; set; } = IsoMode.Auto;
        public double ManualIso { get; set; } = 128;
        /// <summary>Fraction of the opacity range above its low end where the automatic iso starts.</summary>
        public double OpacityAnchor { get; set; } = 0.18;
        /// <summary>Fraction of the opacity range that full detail adds to the automatic iso.</summary>
        public double DetailIsoNudge { get; set; } = 0.10;

        // Binary closing before marching cubes (radii in voxels)
        public bool SolidifyEnabled { get; set; } = false;
        public int SolidifyCloseXY { get; set; } = 2;
        public int SolidifyCloseZ { get; set; } = 1;

        // Mesh cleanup
        public bool KeepLargestRegion { get; set; } = true;
        public bool FillHoles { get; set; } = true;
        public double HoleSize { get; set; } = 2000.0;

        public bool SmoothMesh { get; set; } = true;
        public int SmoothIterations { get; set; } = 16;
        public double SmoothRelaxation { get; set; } = 0.13;

        public bool Decimate { get; set; } = true;
        public double TargetReduction { get; set; } = 0.525;
        public bool PreserveTopology { get; set; } = true;
    }
}
