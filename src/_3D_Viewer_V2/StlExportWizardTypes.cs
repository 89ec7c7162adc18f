using System.Collections.Generic;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// Snapshot of the STL wizard's controls, taken on the UI thread by CaptureParamsOnUi so the
    /// slice processing and the volume build never touch WPF controls.
    /// </summary>
    public class ProcParams
    {
        public double Scale01 { get; set; }
        public double Window { get; set; }
        public double Level { get; set; }

        public bool UseGaussian { get; set; }
        public double GaussianSigma { get; set; }
        public int GaussianK { get; set; }

        public double CropXPercent { get; set; }
        public double CropYPercent { get; set; }

        public bool UseOtsu { get; set; }
        public bool Invert { get; set; }
        public double Thresh { get; set; }

        public bool FloodFill { get; set; }
        public int FloodTol { get; set; }

        public int CloseK { get; set; }
        public int OpenK { get; set; }

        public bool KeepLargest { get; set; }
        public int MinArea { get; set; }

        public bool BuildFull { get; set; }
        public double RoiZPercent { get; set; }

        public string FolderPath { get; set; }
        public int RangeStart1Based { get; set; }
        public int RangeEnd1Based { get; set; }

        public bool UseEdgeFill { get; set; }
        public bool OuterContourOnly { get; set; }
        public bool FillHoles2D { get; set; }
        public bool Watertight3D { get; set; }
        public bool OuterContourAllParts { get; set; }
        public int OuterContourMinArea { get; set; }

        public bool UseSobelEnhance { get; set; }
        public double SobelAlpha { get; set; }
        public int SobelK { get; set; }
        // Gain of the Sobel debug view; 1 leaves the magnitude as it is.
        public double SobelStrength { get; set; } = 1.0;

        public bool FillZGaps { get; set; }
        public int ZGapMax { get; set; }
        public bool FillMissingSlices { get; set; }
        public int MissingSliceMaxRun { get; set; }
        public bool Close3D { get; set; }
        public int Close3DRadius { get; set; }

        public bool DebugEdges { get; set; }
        public bool DebugSobel { get; set; }
        public int CannyLow { get; set; }
        public int CannyHigh { get; set; }
        public int EdgeCloseK { get; set; }

        public int CenterZ { get; set; }
        public int Shrink { get; set; }
        public int SmoothIters { get; set; }
        public double SmoothRelax { get; set; }

        public double SpacingX { get; set; }
        public double SpacingY { get; set; }
        public double SpacingZ { get; set; }
        public int ZSkip { get; set; }

        public bool CutawayEnabled { get; set; }
        public int CutawayDir { get; set; }
        public double CutawayPct { get; set; }
        public double CutawayDetailPct { get; set; }
        public bool CutawayPreserveDetail { get; set; }
        public bool CutawayDetailSkipRepairs { get; set; }
        public int CutawayDetailThickenVoxels { get; set; }

        public bool PlinthEnabled { get; set; }
        public bool PlinthAtEnd { get; set; }
        public int PlinthSlices { get; set; }
        public double PlinthSquarePct { get; set; }
        public double PlinthCirclePct { get; set; }
        public double PlinthPolePct { get; set; }

        public bool ExportImages { get; set; }
        public bool ExportImgOriginal { get; set; }
        public bool ExportImgMask { get; set; }
        public bool ExportImgMasked { get; set; }
        public bool LimitMesh { get; set; }
        public int MaxTriangles { get; set; }

        // Every member is a value or a string, so a shallow copy leaves the caller's
        // parameters untouched.
        public ProcParams Clone()
        {
            return (ProcParams)MemberwiseClone();
        }
    }

    /// <summary>
    /// One processed slice, all arrays OutW*OutH bytes: the windowed grey, the 0/255 mask and,
    /// only when asked for, the edge and Sobel images. CropX0/CropY0 place the crop in the slice.
    /// </summary>
    public class SliceProcResult
    {
        public byte[] WlGray { get; set; }
        public byte[] Mask255 { get; set; }
        public byte[] Edges255 { get; set; }
        public byte[] Sobel255 { get; set; }
        public int OutW { get; set; }
        public int OutH { get; set; }
        public int CropX0 { get; set; }
        public int CropY0 { get; set; }
    }

    /// <summary>
    /// Which external contours FillExternalContours keeps: the largest one alone, or every one of
    /// at least the minimum area.
    /// </summary>
    public enum OuterContourMode
    {
        LargestOnly,
        AllLargeParts
    }

    /// <summary>
    /// The side the cutaway removes, numbered as cmbCutawayDir's items: 0/1 along X, 2/3 along Y,
    /// 4/5 along Z.
    /// </summary>
    public enum CutawayDirection
    {
        Left = 0,
        RightToLeft = 1,
        Top = 2,
        BottomToTop = 3,
        Closer = 4,
        FartherToCloser = 5
    }

    /// <summary>
    /// The wizard's settings file (*.stlsettings.json): control values keyed by control name.
    /// </summary>
    public class UiSettings
    {
        public string FolderPath { get; set; }
        public int RangeStart1 { get; set; }
        public int RangeEnd1 { get; set; }
        public Dictionary<string, double> Doubles { get; set; } = new Dictionary<string, double>();
        public Dictionary<string, string> Texts { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, bool> Bools { get; set; } = new Dictionary<string, bool>();
        public Dictionary<string, int> ComboValues { get; set; } = new Dictionary<string, int>();
    }
}
