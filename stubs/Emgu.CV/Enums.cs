// Stand-in for Emgu CV's Emgu.CV.CvEnum (not served here), handing on to OpenCvSharp4: only the
// members the program names, numbered as OpenCV numbers them so that they cast through.
namespace Emgu.CV.CvEnum
{
    /// <summary>
    /// Emgu CV's DepthType also has Cv8S, Cv16U and Cv64F, which this stub leaves out.
    /// </summary>
    public enum DepthType
    {
        Default = -1,
        Cv8U = 0,
        Cv16S = 3,
        Cv32S = 4,
        Cv32F = 5
    }

    public enum ThresholdType
    {
        Binary = 0,
        BinaryInv = 1,
        Otsu = 8
    }

    public enum AdaptiveThresholdType
    {
        MeanC = 0,
        GaussianC = 1
    }

    public enum MorphShapes
    {
        Ellipse = 2
    }

    public enum MorphOp
    {
        Open = 2,
        Close = 3
    }

    public enum BorderType
    {
        Reflect = 2
    }

    public enum Connectivity
    {
        FourConnected = 4,
        EightConnected = 8
    }

    public enum FloodFillType
    {
        Default = 0,
        FixedRange = 1 << 16
    }

    public enum LineType
    {
        EightConnected = 8
    }

    public enum ConnectedComponentsAlgorithmsTypes
    {
        Default = -1
    }

    public enum DistType
    {
        L2 = 2
    }

    public enum DistLabelType
    {
        CComp = 0
    }

    public enum CmpType
    {
        Equal = 0,
        GreaterThan = 1
    }

    public enum ImreadModes
    {
        Grayscale = 0
    }

    public enum Inter
    {
        Linear = 1,
        Area = 3
    }

    public enum NormType
    {
        MinMax = 32
    }

    public enum RetrType
    {
        External = 0
    }

    public enum ChainApproxMethod
    {
        ChainApproxSimple = 2
    }

    public enum ColorConversion
    {
        Bgr2Bgra = 0,
        Rgb2Bgr = 4
    }

    public enum FlipType
    {
        Vertical = 0
    }
}
