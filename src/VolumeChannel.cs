/*
 * Holds one volume channel's display settings and its VTK rendering objects. Each setter only
 * stores its value and raises PropertyChanged, so the rendering objects change only when a caller
 * runs the Apply or Rebuild methods. BuildPipeline must run first: it connects the image through a
 * ray-cast mapper and a property holding the opacity and color transfer functions to the
 * vtkVolume. Until then those methods do nothing.
 */
using Kitware.VTK;
using System;

public sealed class VolumeChannel : System.ComponentModel.INotifyPropertyChanged
{
    public System.Guid Id { get; } = System.Guid.NewGuid();

    private string _name = "Channel";
    public string Name { get => _name; set { _name = value; OnChanged(nameof(Name)); } }

    private bool _isVisible = true;
    public bool IsVisible { get => _isVisible; set { _isVisible = value; OnChanged(nameof(IsVisible)); } }

    private double _overallOpacity = 1.0;
    /// <summary>
    /// Out-of-range input is clamped rather than rejected, e.g. 1.4 is stored as 1 and -0.2 as 0.
    /// </summary>
    public double OverallOpacity { get => _overallOpacity; set { _overallOpacity = Clamp01(value); OnChanged(nameof(OverallOpacity)); } }

    private double _opacityLow = 0;
    public double OpacityLow { get => _opacityLow; set { _opacityLow = value; OnChanged(nameof(OpacityLow)); } }

    private double _opacityHigh = 255;
    public double OpacityHigh { get => _opacityHigh; set { _opacityHigh = value; OnChanged(nameof(OpacityHigh)); } }

    private double _colorLow = 0;
    public double ColorLow { get => _colorLow; set { _colorLow = value; OnChanged(nameof(ColorLow)); } }

    private double _colorHigh = 255;
    public double ColorHigh { get => _colorHigh; set { _colorHigh = value; OnChanged(nameof(ColorHigh)); } }

    private string _preset = "Greyscale";
    public string Preset { get => _preset; set { _preset = value; OnChanged(nameof(Preset)); } }

    public vtkImageData Image { get; private set; }
    public vtkSmartVolumeMapper Mapper { get; private set; }
    public vtkVolumeProperty Property { get; private set; }
    public vtkVolume Volume { get; private set; }
    public vtkPiecewiseFunction OpacityTf { get; private set; }
    public vtkColorTransferFunction ColorTf { get; private set; }

    /// <summary>
    /// Creates a new set of VTK objects on each call and replaces any earlier ones.
    /// </summary>
    public void BuildPipeline(vtkImageData image)
    {
        Image = image;

        Mapper = vtkSmartVolumeMapper.New();
        Mapper.SetInput(Image);
        Mapper.SetRequestedRenderModeToRayCast();

        OpacityTf = vtkPiecewiseFunction.New();
        ColorTf = vtkColorTransferFunction.New();

        Property = vtkVolumeProperty.New();
        Property.SetInterpolationTypeToLinear();
        Property.SetScalarOpacity(OpacityTf);
        Property.SetColor(ColorTf);
        Property.ShadeOff();

        Volume = vtkVolume.New();
        Volume.SetMapper(Mapper);
        Volume.SetProperty(Property);
    }

    public void ApplyVisibility()
    {
        // Does nothing before BuildPipeline has created the volume.
        if (Volume != null) Volume.SetVisibility(IsVisible ? 1 : 0);
    }

    public void ApplyOverallOpacity()
    {
        RebuildOpacityTransferFunction();
    }

    /// <summary>
    /// Builds a ramp over scalars 0 to 255: transparent up to OpacityLow, rising linearly to
    /// OverallOpacity at OpacityHigh, then flat. With low 50, high 200 and opacity 0.5, scalar 125
    /// maps to 0.25.
    /// </summary>
    public void RebuildOpacityTransferFunction()
    {
        if (OpacityTf == null)
            return;

        OpacityTf.RemoveAllPoints();

        double a = Math.Max(0.0, Math.Min(1.0, OverallOpacity));
        OpacityTf.AddPoint(0.0, 0.0);
        OpacityTf.AddPoint(OpacityLow, 0.0);
        OpacityTf.AddPoint(OpacityHigh, 1.0 * a);
        OpacityTf.AddPoint(255.0, 1.0 * a);

        // Marking both objects modified makes the next render use the rebuilt function.
        Property?.Modified();
        Mapper?.Modified();
    }


    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void OnChanged(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
}
