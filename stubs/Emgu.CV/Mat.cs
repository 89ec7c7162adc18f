// Stand-in for Emgu CV's Mat (not served here): wraps an OpenCvSharp4 Mat and hands each member on.
using System;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public class Mat : IInputOutputArray, IDisposable
    {
        internal Mat(OpenCvSharp.Mat mat)
        {
            Cv = mat;
        }

        public Mat()
            : this(new OpenCvSharp.Mat())
        {
        }

        public Mat(int rows, int cols, DepthType type, int channels)
            : this(new OpenCvSharp.Mat(rows, cols, OpenCvSharp.MatType.MakeType((int)type, channels)))
        {
        }

        public Mat(System.Drawing.Size size, DepthType type, int channels)
            : this(size.Height, size.Width, type, channels)
        {
        }

        // A header over data the caller owns; nothing is copied.
        public Mat(int rows, int cols, DepthType type, int channels, IntPtr data, int step)
            : this(OpenCvSharp.Mat.FromPixelData(rows, cols, OpenCvSharp.MatType.MakeType((int)type, channels), data, step))
        {
        }

        internal OpenCvSharp.Mat Cv { get; }

        public int Rows => Cv.Rows;

        public int Cols => Cv.Cols;

        public System.Drawing.Size Size => new System.Drawing.Size(Cv.Cols, Cv.Rows);

        public int Step => (int)Cv.Step();

        public IntPtr DataPointer => Cv.Data;

        public bool IsEmpty => Cv.Empty();

        public void SetTo(MCvScalar value) => Cv.SetTo(value.ToScalar());

        public void CopyTo(IOutputArray m) => Cv.CopyTo(m.GetOutputArray());

        public Mat Clone() => new Mat(Cv.Clone());

        /// <summary>
        /// Gives an OpenCvSharp4 InputArray, while Emgu CV gives its own InputArray, which the
        /// caller disposes.
        /// </summary>
        public OpenCvSharp.InputArray GetInputArray() => Cv;

        public OpenCvSharp.OutputArray GetOutputArray() => Cv;

        public OpenCvSharp.InputOutputArray GetInputOutputArray() => Cv;

        public void Dispose() => Cv.Dispose();
    }
}
