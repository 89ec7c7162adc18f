// Stand-in for Emgu CV's VideoWriter (not served here): wraps an OpenCvSharp4 VideoWriter.
using System;

namespace Emgu.CV
{
    public class VideoWriter : IDisposable
    {
        private readonly OpenCvSharp.VideoWriter _writer;

        public VideoWriter(string fileName, int compressionCode, double fps, System.Drawing.Size size, bool isColor)
        {
            _writer = new OpenCvSharp.VideoWriter(fileName, compressionCode, fps, new OpenCvSharp.Size(size.Width, size.Height), isColor);
        }

        public static int Fourcc(char c1, char c2, char c3, char c4) => OpenCvSharp.VideoWriter.FourCC(c1, c2, c3, c4);

        public bool IsOpened => _writer.IsOpened();

        public void Write(IInputArray frame) => _writer.Write(frame.GetInputArray());

        public void Dispose() => _writer.Dispose();
    }
}
