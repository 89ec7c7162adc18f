// Stand-in for VTK (ActiViz .NET, VTK 5 API): a renderer, not rebuilt here. Only the classes and
// members the viewer calls; data objects keep what is set on them, nothing is drawn.
using System;

namespace Kitware.VTK
{
    public class vtkObjectBase : IDisposable
    {
        public void Dispose() { }
    }

    public class vtkObject : vtkObjectBase
    {
        private ulong _mtime;

        public virtual void Modified() => _mtime++;
        public ulong GetMTime() => _mtime;
    }
}
