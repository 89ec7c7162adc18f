// Stand-in for Emgu CV's Emgu.CV.Structure (not served here), handing on to OpenCvSharp4.
using System;

namespace Emgu.CV.Structure
{
    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }

        internal OpenCvSharp.Scalar ToScalar() => new OpenCvSharp.Scalar(V0, V1, V2, V3);
    }

    public struct Gray : IColor
    {
        public Gray(double intensity)
        {
            Intensity = intensity;
        }

        public double Intensity { get; }

        public int Dimension => 1;

        public MCvScalar MCvScalar => new MCvScalar(Intensity);
    }

    // The header fields of an image that the program reads: its first pixel and its row step.
    public struct MIplImage
    {
        public IntPtr ImageData;
        public int WidthStep;
    }
}
