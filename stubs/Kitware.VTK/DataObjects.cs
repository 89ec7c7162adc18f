// Stand-in for VTK (ActiViz .NET, VTK 5 API): data objects. They keep what is set on them and give
// it back.
using System;
using System.Collections.Generic;

namespace Kitware.VTK
{
    public class vtkDataObject : vtkObject
    {
        // The port of the algorithm that produces this data; data made by hand gets a producer
        // that hands it on (VTK 5: SetInput(data) connects to this port).
        internal vtkAlgorithmOutput ProducerPort;

        public vtkAlgorithmOutput GetProducerPort()
        {
            if (ProducerPort == null) vtkTrivialProducer.New().SetOutput(this);
            return ProducerPort;
        }

        /// <summary>
        /// This only marks the object modified, while VTK's vtkDataObject.ShallowCopy also copies
        /// the field data.
        /// </summary>
        public virtual void ShallowCopy(vtkDataObject src) => Modified();
    }

    public class vtkDataSet : vtkDataObject
    {
        public virtual long GetNumberOfPoints() => 0;
        public virtual long GetNumberOfCells() => 0;

        // Bounds of an empty data set are (1, -1, ...), as VTK reports them.
        public virtual double[] GetBounds() => new double[] { 1, -1, 1, -1, 1, -1 };
    }

    public class vtkImageData : vtkDataSet
    {
        internal const int VTK_UNSIGNED_CHAR = 3;
        internal const int VTK_UNSIGNED_SHORT = 5;
        internal const int VTK_FLOAT = 10;

        private int[] _extent = { 0, -1, 0, -1, 0, -1 };
        private double[] _spacing = { 1, 1, 1 };
        private double[] _origin = { 0, 0, 0 };
        private int _scalarType = VTK_UNSIGNED_CHAR;
        private int _components = 1;
        private byte[] _scalars;

        public static vtkImageData New() => new vtkImageData();
        public static vtkImageData SafeDownCast(vtkObjectBase o) => o as vtkImageData;

        public void SetExtent(int x0, int x1, int y0, int y1, int z0, int z1)
        {
            _extent = new[] { x0, x1, y0, y1, z0, z1 };
            Modified();
        }

        public void SetExtent(int[] e) => SetExtent(e[0], e[1], e[2], e[3], e[4], e[5]);
        public int[] GetExtent() => (int[])_extent.Clone();

        public int[] GetDimensions()
        {
            return new[] { _extent[1] - _extent[0] + 1, _extent[3] - _extent[2] + 1, _extent[5] - _extent[4] + 1 };
        }

        public void SetSpacing(double x, double y, double z)
        {
            _spacing = new[] { x, y, z };
            Modified();
        }

        public double[] GetSpacing() => (double[])_spacing.Clone();

        public void SetOrigin(double x, double y, double z)
        {
            _origin = new[] { x, y, z };
            Modified();
        }

        public double[] GetOrigin() => (double[])_origin.Clone();

        public void SetScalarType(int type) => _scalarType = type;
        public void SetScalarTypeToUnsignedChar() => _scalarType = VTK_UNSIGNED_CHAR;
        public void SetNumberOfScalarComponents(int n) => _components = n;
        public int GetNumberOfScalarComponents() => _components;

        /// <summary>
        /// Type codes not listed here, such as VTK's 64-bit integer types, count as one byte in
        /// this stub, while VTK gives their real size.
        /// </summary>
        public int GetScalarSize()
        {
            switch (_scalarType)
            {
                case 4: case VTK_UNSIGNED_SHORT: return 2;
                case 6: case 7: case 10: return 4;
                case 11: return 8;
                default: return 1;
            }
        }

        public override long GetNumberOfPoints()
        {
            int[] d = GetDimensions();
            return d[0] <= 0 || d[1] <= 0 || d[2] <= 0 ? 0 : (long)d[0] * d[1] * d[2];
        }

        // The scalars live in a pinned array, so the pointers handed out stay valid while the image
        // keeps its scalars.
        public void AllocateScalars()
        {
            _scalars = GC.AllocateArray<byte>((int)(GetNumberOfPoints() * _components * GetScalarSize()), pinned: true);
            Modified();
        }

        internal long GetDataMemorySize() => _scalars == null ? 0 : _scalars.LongLength;

        public IntPtr GetScalarPointer()
        {
            return _scalars == null || _scalars.Length == 0 ? IntPtr.Zero : System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(_scalars, 0);
        }

        /// <summary>
        /// There is no extent check, so coordinates outside the extent still give an address or
        /// throw, while VTK reports an error and returns null for them.
        /// </summary>
        public IntPtr GetScalarPointer(int x, int y, int z)
        {
            if (_scalars == null) return IntPtr.Zero;
            return System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(_scalars, (int)(PointIndex(x, y, z) * _components * GetScalarSize()));
        }

        internal long PointIndex(int x, int y, int z)
        {
            int[] d = GetDimensions();
            return ((long)(z - _extent[4]) * d[1] + (y - _extent[2])) * d[0] + (x - _extent[0]);
        }

        /// <summary>
        /// Type codes not listed are read as one unsigned byte, and SetValue writes them the same
        /// way, while VTK reads each in its own type.
        /// </summary>
        internal double GetValue(long i)
        {
            switch (_scalarType)
            {
                case 4: return BitConverter.ToInt16(_scalars, (int)(i * 2));
                case VTK_UNSIGNED_SHORT: return BitConverter.ToUInt16(_scalars, (int)(i * 2));
                case 6: return BitConverter.ToInt32(_scalars, (int)(i * 4));
                case 7: return BitConverter.ToUInt32(_scalars, (int)(i * 4));
                case 10: return BitConverter.ToSingle(_scalars, (int)(i * 4));
                case 11: return BitConverter.ToDouble(_scalars, (int)(i * 8));
                case 2: return (sbyte)_scalars[i];
                default: return _scalars[i];
            }
        }

        // Stores v as scalar i in this image's type, rounded for whole-number types and clamped to
        // the type's range.
        internal void SetValue(long i, double v)
        {
            var at = new Span<byte>(_scalars, (int)(i * GetScalarSize()), GetScalarSize());
            if (_scalarType != 10 && _scalarType != 11) v = Math.Round(v);
            switch (_scalarType)
            {
                case 4: BitConverter.TryWriteBytes(at, (short)Math.Clamp(v, short.MinValue, short.MaxValue)); break;
                case VTK_UNSIGNED_SHORT: BitConverter.TryWriteBytes(at, (ushort)Math.Clamp(v, 0, ushort.MaxValue)); break;
                case 6: BitConverter.TryWriteBytes(at, (int)Math.Clamp(v, int.MinValue, int.MaxValue)); break;
                case 7: BitConverter.TryWriteBytes(at, (uint)Math.Clamp(v, 0, uint.MaxValue)); break;
                case 10: BitConverter.TryWriteBytes(at, (float)Math.Clamp(v, float.MinValue, float.MaxValue)); break;
                case 11: BitConverter.TryWriteBytes(at, v); break;
                case 2: at[0] = (byte)(sbyte)Math.Clamp(v, sbyte.MinValue, sbyte.MaxValue); break;
                default: at[0] = (byte)Math.Clamp(v, 0, byte.MaxValue); break;
            }
        }

        public double GetScalarComponentAsDouble(int x, int y, int z, int component)
        {
            return GetValue(PointIndex(x, y, z) * _components + component);
        }

        public double[] GetScalarRange()
        {
            long n = _scalars == null ? 0 : _scalars.Length / GetScalarSize();
            if (n == 0) return new double[] { 0, 1 };
            double min = double.MaxValue, max = double.MinValue;
            if (_scalarType == VTK_UNSIGNED_CHAR)
            {
                int bmin = 255, bmax = 0;
                foreach (byte b in _scalars)
                {
                    if (b < bmin) bmin = b;
                    if (b > bmax) bmax = b;
                }
                return new double[] { bmin, bmax };
            }
            for (long i = 0; i < n; i++)
            {
                double v = GetValue(i);
                if (v < min) min = v;
                if (v > max) max = v;
            }
            return new[] { min, max };
        }

        public override double[] GetBounds()
        {
            if (GetNumberOfPoints() == 0) return base.GetBounds();
            var b = new double[6];
            for (int i = 0; i < 3; i++)
            {
                b[2 * i] = _origin[i] + _extent[2 * i] * _spacing[i];
                b[2 * i + 1] = _origin[i] + _extent[2 * i + 1] * _spacing[i];
                if (b[2 * i] > b[2 * i + 1]) { double t = b[2 * i]; b[2 * i] = b[2 * i + 1]; b[2 * i + 1] = t; }
            }
            return b;
        }

        // A shallow copy shares the scalar array; a deep copy gets its own.
        public override void ShallowCopy(vtkDataObject src)
        {
            var img = src as vtkImageData;
            if (img != null)
            {
                _extent = (int[])img._extent.Clone();
                _spacing = (double[])img._spacing.Clone();
                _origin = (double[])img._origin.Clone();
                _scalarType = img._scalarType;
                _components = img._components;
                _scalars = img._scalars;
            }
            base.ShallowCopy(src);
        }

        public void DeepCopy(vtkDataObject src)
        {
            ShallowCopy(src);
            if (_scalars != null)
            {
                byte[] copy = GC.AllocateArray<byte>(_scalars.Length, pinned: true);
                Buffer.BlockCopy(_scalars, 0, copy, 0, _scalars.Length);
                _scalars = copy;
            }
        }

        // The raw bytes, for the import, export and append stand-ins.
        internal byte[] Scalars => _scalars;
    }

    public class vtkPoints : vtkObject
    {
        private readonly List<double[]> _points = new List<double[]>();

        public static vtkPoints New() => new vtkPoints();

        public long InsertNextPoint(double x, double y, double z)
        {
            _points.Add(new[] { x, y, z });
            Modified();
            return _points.Count - 1;
        }

        public double[] GetPoint(long id) => (double[])_points[(int)id].Clone();
        public long GetNumberOfPoints() => _points.Count;
    }

    public class vtkCellArray : vtkObject
    {
        private readonly List<List<long>> _cells = new List<List<long>>();

        public static vtkCellArray New() => new vtkCellArray();

        public long InsertNextCell(int npts)
        {
            _cells.Add(new List<long>(npts));
            return _cells.Count - 1;
        }

        public void InsertCellPoint(long id) => _cells[_cells.Count - 1].Add(id);
        public long GetNumberOfCells() => _cells.Count;
        internal IEnumerable<List<long>> Cells => _cells;
    }

    public class vtkPointSet : vtkDataSet
    {
        private vtkPoints _points;

        public void SetPoints(vtkPoints points)
        {
            _points = points;
            Modified();
        }

        public override long GetNumberOfPoints() => _points == null ? 0 : _points.GetNumberOfPoints();
        internal vtkPoints Points => _points;

        public override double[] GetBounds()
        {
            if (GetNumberOfPoints() == 0) return base.GetBounds();
            double[] b = { double.MaxValue, double.MinValue, double.MaxValue, double.MinValue, double.MaxValue, double.MinValue };
            for (long i = 0; i < _points.GetNumberOfPoints(); i++)
            {
                double[] p = _points.GetPoint(i);
                for (int k = 0; k < 3; k++)
                {
                    b[2 * k] = Math.Min(b[2 * k], p[k]);
                    b[2 * k + 1] = Math.Max(b[2 * k + 1], p[k]);
                }
            }
            return b;
        }

        public override void ShallowCopy(vtkDataObject src)
        {
            var ps = src as vtkPointSet;
            if (ps != null) _points = ps._points;
            base.ShallowCopy(src);
        }
    }

    public class vtkPolyData : vtkPointSet
    {
        private vtkCellArray _lines;
        private vtkCellArray _polys;

        public static vtkPolyData New() => new vtkPolyData();
        public static vtkPolyData SafeDownCast(vtkObjectBase o) => o as vtkPolyData;

        public void SetLines(vtkCellArray lines)
        {
            _lines = lines;
            Modified();
        }

        public void SetPolys(vtkCellArray polys)
        {
            _polys = polys;
            Modified();
        }

        public long GetNumberOfPolys() => _polys == null ? 0 : _polys.GetNumberOfCells();
        internal vtkCellArray Polys => _polys;
        public long GetNumberOfLines() => _lines == null ? 0 : _lines.GetNumberOfCells();
        /// <summary>
        /// Counts only lines and polygons, the only cells this stub can hold, while VTK's
        /// vtkPolyData also counts vertices and strips.
        /// </summary>
        public override long GetNumberOfCells() => GetNumberOfPolys() + GetNumberOfLines();

        public override void ShallowCopy(vtkDataObject src)
        {
            var pd = src as vtkPolyData;
            if (pd != null)
            {
                _lines = pd._lines;
                _polys = pd._polys;
            }
            base.ShallowCopy(src);
        }
    }

    /// <summary>
    /// Tuples are stored but nothing reads them back, unlike VTK's data arrays, which give them
    /// through GetTuple.
    /// </summary>
    public class vtkDataArray : vtkObject
    {
        private readonly List<double> _values = new List<double>();
        private int _components = 1;

        public void SetNumberOfComponents(int n) => _components = n;

        public void InsertNextTuple3(double a, double b, double c)
        {
            _values.Add(a);
            _values.Add(b);
            _values.Add(c);
            Modified();
        }
    }

    public class vtkDoubleArray : vtkDataArray
    {
        public static vtkDoubleArray New() => new vtkDoubleArray();
    }
}
