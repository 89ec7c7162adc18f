// Stand-in for Emgu CV's Emgu.CV.Util (not served here): contour vectors held as the OpenCvSharp4
// Mats that Cv2.FindContours gives.
using System;

namespace Emgu.CV.Util
{
    public class VectorOfPoint : IInputArray
    {
        internal VectorOfPoint(OpenCvSharp.Mat points)
        {
            Cv = points;
        }

        internal OpenCvSharp.Mat Cv { get; }

        public OpenCvSharp.InputArray GetInputArray() => Cv;
    }

    public class VectorOfVectorOfPoint : IDisposable
    {
        internal OpenCvSharp.Mat[] Cv { get; set; } = new OpenCvSharp.Mat[0];

        public int Size => Cv.Length;

        public VectorOfPoint this[int index] => new VectorOfPoint(Cv[index]);

        public void Dispose()
        {
            foreach (var contour in Cv)
                contour.Dispose();
        }
    }
}
