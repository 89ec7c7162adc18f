using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// The plane a measurement is drawn on. The cmbPlane tags XY_Min … YZ_Max are built from these
    /// names, and Free3D leaves the points where they are picked.
    /// </summary>
    public enum MeasurementPlane
    {
        None,
        XY,
        XZ,
        YZ,
        Free3D
    }

    /// <summary>
    /// A distance line between P1 and P2, in data coordinates. A change of P1, P2, IsVisible or
    /// ColorBrush is announced so the line and its label are redrawn.
    /// </summary>
    public class Measurement : INotifyPropertyChanged
    {
        private double[] _p1 = { 0, 0, 0 };
        private double[] _p2 = { 0, 0, 0 };
        private bool _isVisible = true;
        private Brush _colorBrush = Brushes.Red;

        public Guid Id { get; } = Guid.NewGuid();

        public string Name { get; set; }

        /// <summary>The first point; {0,0,0} means no point has been picked yet.</summary>
        public double[] P1
        {
            get => _p1;
            set { _p1 = value; OnPropertyChanged(nameof(P1)); }
        }

        public double[] P2
        {
            get => _p2;
            set { _p2 = value; OnPropertyChanged(nameof(P2)); }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); }
        }

        public Brush ColorBrush
        {
            get => _colorBrush;
            set { _colorBrush = value; OnPropertyChanged(nameof(ColorBrush)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>The measurements of the loaded volume, as lstMeasurements shows them.</summary>
    public class MeasurementsViewModel
    {
        public ObservableCollection<Measurement> Items { get; } = new ObservableCollection<Measurement>();
    }
}
