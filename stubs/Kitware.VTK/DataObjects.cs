// Stand-in for VTK (ActiViz .NET, VTK 5 API): data objects. They keep what is set on them and give
// it back.
namespace Kitware.VTK
{
    public class vtkDataObject : vtkObject
    {
    }

    public class vtkDataSet : vtkDataObject
    {
    }

    public class vtkImageData : vtkDataSet
    {
        public static vtkImageData New() => new vtkImageData();
    }
}
