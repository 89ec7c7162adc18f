// Stand-in for VTK (ActiViz .NET, VTK 5 API): a renderer, not rebuilt here. Only the classes and
// members the viewer calls; data objects keep what is set on them, nothing is drawn.
using System;
using System.Collections.Generic;

namespace Kitware.mummy.Runtime
{
    public abstract class WrappedObject : IDisposable
    {
        public abstract void Dispose();
    }
}

namespace Kitware.VTK
{
    public class vtkObjectBase : Kitware.mummy.Runtime.WrappedObject
    {
        public override void Dispose() { }
    }

    public class vtkObjectEventArgs : EventArgs
    {
    }

    public class vtkObject : vtkObjectBase
    {
        public delegate void vtkObjectEventHandler(vtkObject sender, vtkObjectEventArgs e);

        private static long _clock;
        private static bool _globalWarningDisplay = true;
        private ulong _mtime;
        private int _debug;

        // One clock for all objects, as in VTK, so modification times can be compared.
        internal static ulong NextTime() => (ulong)System.Threading.Interlocked.Increment(ref _clock);

        public virtual void Modified() => _mtime = NextTime();
        public ulong GetMTime() => _mtime;

        public static void GlobalWarningDisplayOff() => _globalWarningDisplay = false;
        public void SetDebug(int debug) => _debug = debug;
    }

    public class vtkCollection : vtkObject
    {
        private readonly List<vtkObject> _items = new List<vtkObject>();
        private int _next;

        internal IEnumerable<vtkObject> Items => _items;

        public void AddItem(vtkObject item) => _items.Add(item);
        public int GetNumberOfItems() => _items.Count;
        public void InitTraversal() => _next = 0;

        public vtkObject GetNextItemAsObject()
        {
            return _next < _items.Count ? _items[_next++] : null;
        }
    }
}
