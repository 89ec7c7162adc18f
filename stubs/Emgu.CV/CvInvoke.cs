// Stand-in for Emgu CV's CvInvoke (not served here): each function hands on to the same function of
// OpenCvSharp4's Cv2; the enums are numbered as OpenCV numbers them and cast through.
using System.Drawing;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Ocv = OpenCvSharp;

namespace Emgu.CV
{
    public static class CvInvoke
    {
        private static Ocv.Point ToCv(Point p) => new Ocv.Point(p.X, p.Y);

        private static Ocv.Size ToCv(Size s) => new Ocv.Size(s.Width, s.Height);

        public static Mat Imread(string filename, ImreadModes loadType)
            => new Mat(Ocv.Cv2.ImRead(filename, (Ocv.ImreadModes)loadType));

        public static bool Imwrite(string filename, Mat image)
            => Ocv.Cv2.ImWrite(filename, image.Cv);

        public static double Threshold(IInputArray src, IOutputArray dst, double threshold, double maxValue, ThresholdType thresholdType)
            => Ocv.Cv2.Threshold(src.GetInputArray(), dst.GetOutputArray(), threshold, maxValue, (Ocv.ThresholdTypes)thresholdType);

        public static void AdaptiveThreshold(IInputArray src, IOutputArray dst, double maxValue, AdaptiveThresholdType adaptiveType, ThresholdType thresholdType, int blockSize, double param1)
            => Ocv.Cv2.AdaptiveThreshold(src.GetInputArray(), dst.GetOutputArray(), maxValue, (Ocv.AdaptiveThresholdTypes)adaptiveType, (Ocv.ThresholdTypes)thresholdType, blockSize, param1);

        public static void InRange(IInputArray src, IInputArray lower, IInputArray upper, IOutputArray dst)
            => Ocv.Cv2.InRange(src.GetInputArray(), lower.GetInputArray(), upper.GetInputArray(), dst.GetOutputArray());

        public static void Compare(IInputArray src1, IInputArray src2, IOutputArray dst, CmpType cmpOp)
            => Ocv.Cv2.Compare(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray(), (Ocv.CmpTypes)cmpOp);

        public static int CountNonZero(IInputArray arr)
            => Ocv.Cv2.CountNonZero(arr.GetInputArray());

        public static void BitwiseNot(IInputArray src, IOutputArray dst)
            => Ocv.Cv2.BitwiseNot(src.GetInputArray(), dst.GetOutputArray());

        public static void BitwiseAnd(IInputArray src1, IInputArray src2, IOutputArray dst)
            => Ocv.Cv2.BitwiseAnd(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray());

        public static void BitwiseOr(IInputArray src1, IInputArray src2, IOutputArray dst)
            => Ocv.Cv2.BitwiseOr(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray());

        public static void AddWeighted(IInputArray src1, double alpha, IInputArray src2, double beta, double gamma, IOutputArray dst)
            => Ocv.Cv2.AddWeighted(src1.GetInputArray(), alpha, src2.GetInputArray(), beta, gamma, dst.GetOutputArray());

        public static void Subtract(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask, DepthType dtype)
            => Ocv.Cv2.Subtract(src1.GetInputArray(), src2.GetInputArray(), dst.GetOutputArray(), mask?.GetInputArray(), (int)dtype);

        public static void ConvertScaleAbs(IInputArray src, IOutputArray dst, double scale, double shift)
            => Ocv.Cv2.ConvertScaleAbs(src.GetInputArray(), dst.GetOutputArray(), scale, shift);

        public static void Normalize(IInputArray src, IInputOutputArray dst, double alpha, double beta, NormType normType, DepthType dType)
            => Ocv.Cv2.Normalize(src.GetInputArray(), dst.GetInputOutputArray(), alpha, beta, (Ocv.NormTypes)normType, (int)dType);

        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code)
            => Ocv.Cv2.CvtColor(src.GetInputArray(), dst.GetOutputArray(), (Ocv.ColorConversionCodes)code);

        public static void ExtractChannel(IInputArray src, IOutputArray dst, int coi)
            => Ocv.Cv2.ExtractChannel(src.GetInputArray(), dst.GetOutputArray(), coi);

        public static void InsertChannel(IInputArray src, IInputOutputArray dst, int coi)
            => Ocv.Cv2.InsertChannel(src.GetInputArray(), dst.GetInputOutputArray(), coi);

        public static void Flip(IInputArray src, IOutputArray dst, FlipType flipType)
            => Ocv.Cv2.Flip(src.GetInputArray(), dst.GetOutputArray(), (Ocv.FlipMode)flipType);

        /// <summary>
        /// fx, fy and interpolation have no defaults here; Emgu CV defaults them to 0, 0 and
        /// linear.
        /// </summary>
        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx, double fy, Inter interpolation)
            => Ocv.Cv2.Resize(src.GetInputArray(), dst.GetOutputArray(), ToCv(dsize), fx, fy, (Ocv.InterpolationFlags)interpolation);

        /// <summary>
        /// No sigmaY or border type can be passed here, unlike Emgu CV, so OpenCvSharp's defaults
        /// for both always apply.
        /// </summary>
        public static void GaussianBlur(IInputArray src, IOutputArray dst, Size ksize, double sigmaX)
            => Ocv.Cv2.GaussianBlur(src.GetInputArray(), dst.GetOutputArray(), ToCv(ksize), sigmaX);

        public static void Sobel(IInputArray src, IOutputArray dst, DepthType ddepth, int xorder, int yorder, int kSize)
            => Ocv.Cv2.Sobel(src.GetInputArray(), dst.GetOutputArray(), (int)ddepth, xorder, yorder, kSize);

        /// <summary>
        /// apertureSize and l2Gradient have no defaults here; Emgu CV defaults them to 3 and false.
        /// </summary>
        public static void Canny(IInputArray image, IOutputArray edges, double threshold1, double threshold2, int apertureSize, bool l2Gradient)
            => Ocv.Cv2.Canny(image.GetInputArray(), edges.GetOutputArray(), threshold1, threshold2, apertureSize, l2Gradient);

        public static Mat GetStructuringElement(MorphShapes shape, Size ksize, Point anchor)
            => new Mat(Ocv.Cv2.GetStructuringElement((Ocv.MorphShapes)shape, ToCv(ksize), ToCv(anchor)));

        public static void MorphologyEx(IInputArray src, IOutputArray dst, MorphOp operation, IInputArray kernel, Point anchor, int iterations, BorderType borderType, MCvScalar borderValue)
            => Ocv.Cv2.MorphologyEx(src.GetInputArray(), dst.GetOutputArray(), (Ocv.MorphTypes)operation, kernel.GetInputArray(), ToCv(anchor), iterations, (Ocv.BorderTypes)borderType, borderValue.ToScalar());

        public static int FloodFill(IInputOutputArray src, IInputOutputArray mask, Point seedPoint, MCvScalar newVal, out Rectangle rect, MCvScalar loDiff, MCvScalar upDiff, Connectivity connectivity, FloodFillType flags)
        {
            int area = Ocv.Cv2.FloodFill(src.GetInputOutputArray(), mask.GetInputOutputArray(), ToCv(seedPoint), newVal.ToScalar(), out Ocv.Rect r, loDiff.ToScalar(), upDiff.ToScalar(), (Ocv.FloodFillFlags)((int)connectivity | (int)flags));
            rect = new Rectangle(r.X, r.Y, r.Width, r.Height);
            return area;
        }

        public static int ConnectedComponentsWithStats(IInputArray image, IOutputArray labels, IOutputArray stats, IOutputArray centroids, LineType connectivity, DepthType labelType, ConnectedComponentsAlgorithmsTypes cclType = ConnectedComponentsAlgorithmsTypes.Default)
            => Ocv.Cv2.ConnectedComponentsWithStatsWithAlgorithm(image.GetInputArray(), labels.GetOutputArray(), stats.GetOutputArray(), centroids.GetOutputArray(), (Ocv.PixelConnectivity)connectivity, (int)labelType, (Ocv.ConnectedComponentsAlgorithmsTypes)cclType);

        // Without a labels array OpenCV's plain distanceTransform runs and the label type is not used.
        public static void DistanceTransform(IInputArray src, IOutputArray dst, IOutputArray labels, DistType distanceType, int maskSize, DistLabelType labelType)
        {
            if (labels == null)
                Ocv.Cv2.DistanceTransform(src.GetInputArray(), dst.GetOutputArray(), (Ocv.DistanceTypes)distanceType, (Ocv.DistanceTransformMasks)maskSize);
            else
                Ocv.Cv2.DistanceTransformWithLabels(src.GetInputArray(), dst.GetOutputArray(), labels.GetOutputArray(), (Ocv.DistanceTypes)distanceType, (Ocv.DistanceTransformMasks)maskSize, (Ocv.DistanceTransformLabelTypes)labelType);
        }

        public static void FindContours(IInputOutputArray image, VectorOfVectorOfPoint contours, IOutputArray hierarchy, RetrType mode, ChainApproxMethod method)
        {
            // A null hierarchy throws here, unlike Emgu CV, which accepts null and returns no
            // hierarchy.
            Ocv.Cv2.FindContours(image.GetInputArray(), out Ocv.Mat[] found, hierarchy.GetOutputArray(), (Ocv.RetrievalModes)mode, (Ocv.ContourApproximationModes)method);
            contours.Dispose();
            contours.Cv = found;
        }

        public static double ContourArea(IInputArray contour)
            => Ocv.Cv2.ContourArea(contour.GetInputArray());

        public static void DrawContours(IInputOutputArray image, VectorOfVectorOfPoint contours, int contourIdx, MCvScalar color, int thickness, LineType lineType)
            => Ocv.Cv2.DrawContours(image.GetInputOutputArray(), contours.Cv, contourIdx, color.ToScalar(), thickness, (Ocv.LineTypes)lineType);

        public static void Circle(IInputOutputArray img, Point center, int radius, MCvScalar color, int thickness, LineType lineType, int shift)
            => Ocv.Cv2.Circle(img.GetInputOutputArray(), ToCv(center), radius, color.ToScalar(), thickness, (Ocv.LineTypes)lineType, shift);
    }
}
