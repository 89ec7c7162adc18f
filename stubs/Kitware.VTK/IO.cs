// Stand-in for VTK (ActiViz .NET, VTK 5 API): import, export and writers. The import copies the
// bytes it is handed into its image and the export copies the image's bytes out; writers write
// nothing.
using System;
using System.Runtime.InteropServices;

namespace Kitware.VTK
{
    public class vtkImageImport : vtkImageAlgorithm
    {
        private byte[] _bytes;
        private int[] _wholeExtent = { 0, -1, 0, -1, 0, -1 };
        private int[] _dataExtent = { 0, -1, 0, -1, 0, -1 };
        private double[] _spacing = { 1, 1, 1 };
        private double[] _origin = { 0, 0, 0 };
        private int _scalarType = vtkImageData.VTK_UNSIGNED_CHAR;
        private int _components = 1;

        public static vtkImageImport New() => new vtkImageImport();

        public void CopyImportVoidPointer(IntPtr ptr, long size)
        {
            _bytes = new byte[size];
            Marshal.Copy(ptr, _bytes, 0, (int)size);
            Modified();
        }

        public void SetDataScalarTypeToUnsignedChar() => _scalarType = vtkImageData.VTK_UNSIGNED_CHAR;
        public void SetNumberOfScalarComponents(int n) => _components = n;

        public void SetWholeExtent(int x0, int x1, int y0, int y1, int z0, int z1)
        {
            _wholeExtent = new[] { x0, x1, y0, y1, z0, z1 };
            Modified();
        }

        public void SetDataExtent(int x0, int x1, int y0, int y1, int z0, int z1)
        {
            _dataExtent = new[] { x0, x1, y0, y1, z0, z1 };
            Modified();
        }

        public void SetDataExtentToWholeExtent() => SetDataExtent(_wholeExtent[0], _wholeExtent[1], _wholeExtent[2], _wholeExtent[3], _wholeExtent[4], _wholeExtent[5]);

        public void SetDataSpacing(double x, double y, double z)
        {
            _spacing = new[] { x, y, z };
            Modified();
        }

        public void SetDataOrigin(double x, double y, double z)
        {
            _origin = new[] { x, y, z };
            Modified();
        }

        protected override void RequestData()
        {
            vtkImageData output = GetOutput();
            output.SetExtent(_dataExtent);
            output.SetSpacing(_spacing[0], _spacing[1], _spacing[2]);
            output.SetOrigin(_origin[0], _origin[1], _origin[2]);
            output.SetScalarType(_scalarType);
            output.SetNumberOfScalarComponents(_components);
            output.AllocateScalars();
            if (_bytes != null) Buffer.BlockCopy(_bytes, 0, output.Scalars, 0, Math.Min(_bytes.Length, output.Scalars.Length));
        }
    }

    public class vtkImageExport : vtkImageAlgorithm
    {
        private bool _imageLowerLeft = true;

        public static vtkImageExport New() => new vtkImageExport();

        // Off: the rows are written top row first.
        public void ImageLowerLeftOff() => _imageLowerLeft = false;

        public long GetDataMemorySize()
        {
            var input = GetInputData(0) as vtkImageData;
            return input == null ? 0 : input.GetDataMemorySize();
        }

        public void Export(IntPtr ptr)
        {
            var input = GetInputData(0) as vtkImageData;
            if (input?.Scalars == null) return;
            if (_imageLowerLeft)
            {
                Marshal.Copy(input.Scalars, 0, ptr, input.Scalars.Length);
                return;
            }
            int[] d = input.GetDimensions();
            int row = d[0] * input.GetScalarSize() * input.GetNumberOfScalarComponents();
            for (int z = 0; z < d[2]; z++)
                for (int y = 0; y < d[1]; y++)
                    Marshal.Copy(input.Scalars, (z * d[1] + y) * row, ptr + (z * d[1] + d[1] - 1 - y) * row, row);
        }
    }

    public class vtkWriter : vtkAlgorithm
    {
        private string _fileName;

        public void SetFileName(string fileName) => _fileName = fileName;

        // Nothing is written: the input is only brought up to date.
        public void Write() => GetInputData(0);
    }

    public class vtkPNGWriter : vtkWriter
    {
        public static vtkPNGWriter New() => new vtkPNGWriter();
    }

    public class vtkTIFFWriter : vtkWriter
    {
        private int _fileDimensionality = 3;
        private bool _lzw;

        public static vtkTIFFWriter New() => new vtkTIFFWriter();

        public void SetFileDimensionality(int n) => _fileDimensionality = n;
        public void SetCompressionToLZW() => _lzw = true;
    }

    public class vtkSTLWriter : vtkWriter
    {
        private bool _binary;

        public static vtkSTLWriter New() => new vtkSTLWriter();

        public void SetFileTypeToBinary() => _binary = true;
    }
}
