// Stand-in for Emgu CV's Image<TColor, TDepth> (not served here): an image held in a Mat, each
// member handed on to OpenCvSharp4.
using System;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class Image<TColor, TDepth> : IInputOutputArray, IDisposable
        where TColor : struct, IColor
        where TDepth : new()
    {
        public Image(string fileName)
        {
            var mat = OpenCvSharp.Cv2.ImRead(fileName, new TColor().Dimension == 1 ? OpenCvSharp.ImreadModes.Grayscale : OpenCvSharp.ImreadModes.Color);
            if (mat.Empty())
            {
                mat.Dispose();
                throw new ArgumentException("Unable to read an image from " + fileName);
            }
            Mat = new Mat(mat);
        }

        public Image(int width, int height)
        {
            Mat = new Mat(height, width, Depth, new TColor().Dimension);
        }

        /// <summary>
        /// Any TDepth but byte throws here, while Emgu CV also takes other depths, such as float.
        /// </summary>
        private static DepthType Depth
        {
            get
            {
                if (typeof(TDepth) == typeof(byte)) return DepthType.Cv8U;
                throw new NotSupportedException("Only byte images are used here.");
            }
        }

        public Mat Mat { get; }

        public int Width => Mat.Cols;

        public int Height => Mat.Rows;

        public int NumberOfChannels => Mat.Cv.Channels();

        /// <summary>
        /// Only the data pointer and row step are filled, unlike Emgu CV's full IplImage header.
        /// </summary>
        public MIplImage MIplImage => new MIplImage { ImageData = Mat.DataPointer, WidthStep = Mat.Step };

        public Image<TColor, byte> InRange(TColor lower, TColor higher)
        {
            var result = new Image<TColor, byte>(Width, Height);
            OpenCvSharp.Cv2.InRange(Mat.Cv, lower.MCvScalar.ToScalar(), higher.MCvScalar.ToScalar(), result.Mat.Cv);
            return result;
        }

        public void Save(string fileName) => OpenCvSharp.Cv2.ImWrite(fileName, Mat.Cv);

        public OpenCvSharp.InputArray GetInputArray() => Mat.GetInputArray();

        public OpenCvSharp.OutputArray GetOutputArray() => Mat.GetOutputArray();

        public OpenCvSharp.InputOutputArray GetInputOutputArray() => Mat.GetInputOutputArray();

        public void Dispose() => Mat.Dispose();
    }
}
