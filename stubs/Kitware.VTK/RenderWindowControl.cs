// Stand-in for ActiViz .NET's RenderWindowControl (Windows build only): a WinForms control holding
// a VTK render window with one renderer from the start, which it keeps at its own size and hands its
// mouse events to; nothing is drawn.
using System.Windows.Forms;

namespace Kitware.VTK
{
    public class RenderWindowControl : UserControl
    {
        public vtkRenderWindow RenderWindow { get; } = vtkRenderWindow.New();

        public RenderWindowControl()
        {
            RenderWindow.AddRenderer(vtkRenderer.New());
        }

        public double ActualWidth => Width;
        public double ActualHeight => Height;

        public void UpdateLayout() => PerformLayout();
        public void RefreshLayout() => Invalidate();
        public void SetNeedsRedraw() => Invalidate();

        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            RenderWindow.SetSize(ClientSize.Width, ClientSize.Height);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            vtkRenderWindowInteractor iren = RenderWindow.GetInteractor();
            iren.SetEventInformationFlipY(e.X, e.Y);
            iren.InvokeLeftButtonPress();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            vtkRenderWindowInteractor iren = RenderWindow.GetInteractor();
            iren.SetEventInformationFlipY(e.X, e.Y);
            iren.InvokeMouseMove();
        }
    }
}
