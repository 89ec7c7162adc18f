// Stand-in for Emgu CV's array interfaces and ScalarArray (not served here): each hands on the
// OpenCvSharp4 array it stands for.
using Emgu.CV.Structure;

namespace Emgu.CV
{
    public interface IInputArray
    {
        OpenCvSharp.InputArray GetInputArray();
    }

    public interface IOutputArray : IInputArray
    {
        OpenCvSharp.OutputArray GetOutputArray();
    }

    public interface IInputOutputArray : IOutputArray
    {
        OpenCvSharp.InputOutputArray GetInputOutputArray();
    }

    public interface IColor
    {
        int Dimension { get; }

        MCvScalar MCvScalar { get; }
    }

    public class ScalarArray : IInputArray
    {
        private readonly OpenCvSharp.Scalar _value;

        public ScalarArray(double value)
        {
            _value = new OpenCvSharp.Scalar(value);
        }

        public ScalarArray(MCvScalar value)
        {
            _value = value.ToScalar();
        }

        public OpenCvSharp.InputArray GetInputArray() => OpenCvSharp.InputArray.Create(_value);
    }
}
