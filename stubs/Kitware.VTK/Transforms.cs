// Stand-in for VTK (ActiViz .NET, VTK 5 API): matrices, transforms and implicit planes. They do
// the real matrix arithmetic, since the viewer reads the results back.
using System;

namespace Kitware.VTK
{
    public class vtkMatrix4x4 : vtkObject
    {
        // Row-major, as VTK keeps it.
        private readonly double[] _e = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static vtkMatrix4x4 New() => new vtkMatrix4x4();

        public double GetElement(int i, int j) => _e[4 * i + j];

        public void SetElement(int i, int j, double value)
        {
            // Modified is called even when the value does not change, unlike VTK, which marks the
            // matrix modified only when the element's value differs.
            _e[4 * i + j] = value;
            Modified();
        }

        public void Identity()
        {
            for (int i = 0; i < 16; i++) _e[i] = i % 5 == 0 ? 1 : 0;
            Modified();
        }

        public void DeepCopy(vtkMatrix4x4 source)
        {
            Array.Copy(source._e, _e, 16);
            Modified();
        }

        // c = a * b; c may be a or b.
        public static void Multiply4x4(vtkMatrix4x4 a, vtkMatrix4x4 b, vtkMatrix4x4 c)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    for (int k = 0; k < 4; k++)
                        r[4 * i + j] += a._e[4 * i + k] * b._e[4 * k + j];
            Array.Copy(r, c._e, 16);
            c.Modified();
        }

        // Gauss-Jordan elimination with partial pivoting; a singular matrix is left as it is.
        public void Invert()
        {
            var a = (double[])_e.Clone();
            var inv = new double[16];
            for (int i = 0; i < 4; i++) inv[5 * i] = 1;
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[4 * r + c]) > Math.Abs(a[4 * p + c])) p = r;
                if (a[4 * p + c] == 0) return;
                for (int k = 0; k < 4; k++)
                {
                    double t = a[4 * c + k]; a[4 * c + k] = a[4 * p + k]; a[4 * p + k] = t;
                    t = inv[4 * c + k]; inv[4 * c + k] = inv[4 * p + k]; inv[4 * p + k] = t;
                }
                double d = a[4 * c + c];
                for (int k = 0; k < 4; k++)
                {
                    a[4 * c + k] /= d;
                    inv[4 * c + k] /= d;
                }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue;
                    double f = a[4 * r + c];
                    for (int k = 0; k < 4; k++)
                    {
                        a[4 * r + k] -= f * a[4 * c + k];
                        inv[4 * r + k] -= f * inv[4 * c + k];
                    }
                }
            }
            Array.Copy(inv, _e, 16);
            Modified();
        }

        public double[] MultiplyPoint(double[] p)
        {
            var r = new double[4];
            for (int i = 0; i < 4; i++)
                r[i] = _e[4 * i] * p[0] + _e[4 * i + 1] * p[1] + _e[4 * i + 2] * p[2] + _e[4 * i + 3] * p[3];
            return r;
        }
    }

    public class vtkTransform : vtkObject
    {
        private readonly vtkMatrix4x4 _matrix = vtkMatrix4x4.New();
        private bool _postMultiply;

        public static vtkTransform New() => new vtkTransform();

        // The transform's own matrix: it follows every later change.
        public vtkMatrix4x4 GetMatrix() => _matrix;

        public void Identity()
        {
            _matrix.Identity();
            Modified();
        }

        public void PostMultiply() => _postMultiply = true;

        // Pre-multiply: the new matrix applies first (M * N); post-multiply: last (N * M).
        public void Concatenate(vtkMatrix4x4 m)
        {
            if (_postMultiply) vtkMatrix4x4.Multiply4x4(m, _matrix, _matrix);
            else vtkMatrix4x4.Multiply4x4(_matrix, m, _matrix);
            Modified();
        }

        public void Translate(double x, double y, double z)
        {
            var m = vtkMatrix4x4.New();
            m.SetElement(0, 3, x);
            m.SetElement(1, 3, y);
            m.SetElement(2, 3, z);
            Concatenate(m);
        }

        public void Scale(double x, double y, double z)
        {
            var m = vtkMatrix4x4.New();
            m.SetElement(0, 0, x);
            m.SetElement(1, 1, y);
            m.SetElement(2, 2, z);
            Concatenate(m);
        }

        // Rotation by angle degrees about the axis (x, y, z), right-handed.
        public void RotateWXYZ(double angle, double x, double y, double z)
        {
            double n = Math.Sqrt(x * x + y * y + z * z);
            if (n == 0 || angle == 0) return;
            x /= n; y /= n; z /= n;
            double a = angle * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a), t = 1 - c;
            var m = vtkMatrix4x4.New();
            m.SetElement(0, 0, t * x * x + c); m.SetElement(0, 1, t * x * y - s * z); m.SetElement(0, 2, t * x * z + s * y);
            m.SetElement(1, 0, t * x * y + s * z); m.SetElement(1, 1, t * y * y + c); m.SetElement(1, 2, t * y * z - s * x);
            m.SetElement(2, 0, t * x * z - s * y); m.SetElement(2, 1, t * y * z + s * x); m.SetElement(2, 2, t * z * z + c);
            Concatenate(m);
        }

        public void RotateX(double angle) => RotateWXYZ(angle, 1, 0, 0);
        public void RotateY(double angle) => RotateWXYZ(angle, 0, 1, 0);
        public void RotateZ(double angle) => RotateWXYZ(angle, 0, 0, 1);

        public void DeepCopy(vtkTransform source)
        {
            _matrix.DeepCopy(source._matrix);
            _postMultiply = source._postMultiply;
            Modified();
        }

        // The transform becomes its own inverse.
        public void Inverse()
        {
            _matrix.Invert();
            Modified();
        }
    }

    public class vtkPlanes : vtkObject
    {
        private vtkPoints _points;
        private vtkDataArray _normals;

        public static vtkPlanes New() => new vtkPlanes();

        public void SetPoints(vtkPoints points)
        {
            _points = points;
            Modified();
        }

        public void SetNormals(vtkDataArray normals)
        {
            _normals = normals;
            Modified();
        }
    }
}
