// Stand-in for VTK (ActiViz .NET, VTK 5 API): import, export and writers. The import copies the
// bytes it is handed into its image and the export copies the image's bytes out. The writers write
// their input to their files: PNG (with .NET's zlib), TIFF (with BitMiracle.LibTiff.NET) and STL.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using BitMiracle.LibTiff.Classic;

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

        // On (the default): the rows are written as stored, row 0 first; Off: the last row first.
        public void ImageLowerLeftOn() => _imageLowerLeft = true;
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

    public abstract class vtkWriter : vtkAlgorithm
    {
        private string _fileName;

        public void SetFileName(string fileName) => _fileName = fileName;

        // The input is brought up to date and written to the file.
        public void Write() => WriteData(GetInputData(0), _fileName);

        protected abstract void WriteData(vtkDataObject input, string fileName);

        // The rows of one z slice, top row of the picture first: VTK's first row is the bottom one.
        internal static IEnumerable<byte[]> RowsTopFirst(vtkImageData image, int z)
        {
            int[] d = image.GetDimensions();
            int row = d[0] * image.GetScalarSize() * image.GetNumberOfScalarComponents();
            for (int y = d[1] - 1; y >= 0; y--)
            {
                var bytes = new byte[row];
                Buffer.BlockCopy(image.Scalars, (z * d[1] + y) * row, bytes, 0, row);
                yield return bytes;
            }
        }
    }

    public class vtkPNGWriter : vtkWriter
    {
        public static vtkPNGWriter New() => new vtkPNGWriter();

        // An unsigned char image of 1, 3 or 4 components as a grey, RGB or RGBA PNG of its first
        // slice.
        protected override void WriteData(vtkDataObject input, string fileName)
        {
            var image = (vtkImageData)input;
            int[] d = image.GetDimensions();
            int components = image.GetNumberOfScalarComponents();
            byte colourType = components == 4 ? (byte)6 : components == 3 ? (byte)2 : (byte)0;

            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
                foreach (byte[] row in RowsTopFirst(image, 0))
                {
                    zlib.WriteByte(0); // filter: none
                    zlib.Write(row, 0, row.Length);
                }

            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, d[0]);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), d[1]);
            // Every PNG written here has 8 bits a sample, whatever the image's scalar type; VTK's
            // PNG writer also writes unsigned short images, at 16 bits a sample.
            header[8] = 8; // bits per sample
            header[9] = colourType;

            using (var file = File.Create(fileName))
            {
                file.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
                WriteChunk(file, "IHDR", header);
                WriteChunk(file, "IDAT", pixels.ToArray());
                WriteChunk(file, "IEND", Array.Empty<byte>());
            }
        }

        private static void WriteChunk(Stream file, string type, byte[] data)
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            file.Write(length);
            byte[] typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            file.Write(typeAndData);
            var crc = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32.HashToUInt32(typeAndData));
            file.Write(crc);
        }
    }

    public class vtkTIFFWriter : vtkWriter
    {
        private int _fileDimensionality = 3;
        private bool _lzw;

        public static vtkTIFFWriter New() => new vtkTIFFWriter();

        /// <summary>
        /// The dimensionality is stored but never read, and every z slice becomes a page of the one
        /// file; in VTK it decides whether the slices go into one file or into one file each.
        /// </summary>
        public void SetFileDimensionality(int n) => _fileDimensionality = n;
        public void SetCompressionToLZW() => _lzw = true;

        // One page per z slice, 8 or 16 bits a sample as the image's scalars are.
        protected override void WriteData(vtkDataObject input, string fileName)
        {
            var image = (vtkImageData)input;
            int[] d = image.GetDimensions();
            int components = image.GetNumberOfScalarComponents();
            using (Tiff tiff = Tiff.Open(fileName, "w"))
            {
                for (int z = 0; z < d[2]; z++)
                {
                    tiff.SetField(TiffTag.IMAGEWIDTH, d[0]);
                    tiff.SetField(TiffTag.IMAGELENGTH, d[1]);
                    tiff.SetField(TiffTag.BITSPERSAMPLE, 8 * image.GetScalarSize());
                    tiff.SetField(TiffTag.SAMPLESPERPIXEL, components);
                    tiff.SetField(TiffTag.PHOTOMETRIC, components >= 3 ? Photometric.RGB : Photometric.MINISBLACK);
                    tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                    // Without SetCompressionToLZW nothing is compressed in this stub, while VTK's
                    // TIFF writer uses PackBits by default.
                    tiff.SetField(TiffTag.COMPRESSION, _lzw ? Compression.LZW : Compression.NONE);
                    tiff.SetField(TiffTag.ROWSPERSTRIP, d[1]);
                    if (components == 4) tiff.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
                    if (d[2] > 1)
                    {
                        tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
                        tiff.SetField(TiffTag.PAGENUMBER, z, d[2]);
                    }
                    int y = 0;
                    foreach (byte[] row in RowsTopFirst(image, z))
                        tiff.WriteScanline(row, y++);
                    tiff.WriteDirectory();
                }
            }
        }
    }

    public class vtkSTLWriter : vtkWriter
    {
        private bool _binary;

        public static vtkSTLWriter New() => new vtkSTLWriter();

        public void SetFileTypeToBinary() => _binary = true;

        // The polygons as triangles, a polygon of more than three points as a fan from its first.
        protected override void WriteData(vtkDataObject input, string fileName)
        {
            var poly = (vtkPolyData)input;
            var triangles = new List<double[][]>();
            // Only the polygon cells are written in this stub; VTK's STL writer also writes the
            // triangles of triangle strips.
            foreach (List<long> cell in poly.Polys?.Cells ?? Enumerable.Empty<List<long>>())
                for (int i = 1; i + 1 < cell.Count; i++)
                    triangles.Add(new[] { poly.Points.GetPoint(cell[0]), poly.Points.GetPoint(cell[i]), poly.Points.GetPoint(cell[i + 1]) });

            using (var file = File.Create(fileName))
            {
                if (_binary)
                {
                    var writer = new BinaryWriter(file);
                    // The binary header is 80 zero bytes here, where VTK writes its header text
                    // into those bytes.
                    writer.Write(new byte[80]);
                    writer.Write((uint)triangles.Count);
                    foreach (double[][] t in triangles)
                    {
                        foreach (double[] v in new[] { Normal(t) }.Concat(t))
                            foreach (double c in v) writer.Write((float)c);
                        writer.Write((ushort)0);
                    }
                    writer.Flush();
                    return;
                }
                var text = new StreamWriter(file);
                text.WriteLine("solid ascii");
                foreach (double[][] t in triangles)
                {
                    text.WriteLine(" facet normal " + Coordinates(Normal(t)));
                    text.WriteLine("  outer loop");
                    foreach (double[] v in t) text.WriteLine("   vertex " + Coordinates(v));
                    text.WriteLine("  endloop");
                    text.WriteLine(" endfacet");
                }
                text.WriteLine("endsolid");
                text.Flush();
            }
        }

        private static double[] Normal(double[][] t)
        {
            double[] a = { t[1][0] - t[0][0], t[1][1] - t[0][1], t[1][2] - t[0][2] };
            double[] b = { t[2][0] - t[0][0], t[2][1] - t[0][1], t[2][2] - t[0][2] };
            double[] n = { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
            double length = Math.Sqrt(n[0] * n[0] + n[1] * n[1] + n[2] * n[2]);
            return length == 0 ? n : new[] { n[0] / length, n[1] / length, n[2] / length };
        }

        private static string Coordinates(double[] v) =>
            string.Join(" ", v.Select(c => c.ToString("e", CultureInfo.InvariantCulture)));
    }
}
