// Stand-in for the Syncfusion WPF range slider (a paid library, not served here): two WPF sliders,
// one for the start and one for the end of the range, kept in order.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.Controls.Input
{
    public class RangeStartChagedEventArgs : EventArgs
    {
    }

    public class RangeEndChagedEventArgs : EventArgs
    {
    }

    public class SfRangeSlider : UserControl
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(double), typeof(SfRangeSlider), new PropertyMetadata(0.0, OnLimitsChanged));

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(double), typeof(SfRangeSlider), new PropertyMetadata(100.0, OnLimitsChanged));

        public static readonly DependencyProperty RangeStartProperty = DependencyProperty.Register(
            nameof(RangeStart), typeof(double), typeof(SfRangeSlider),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRangeStartChanged));

        public static readonly DependencyProperty RangeEndProperty = DependencyProperty.Register(
            nameof(RangeEnd), typeof(double), typeof(SfRangeSlider),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnRangeEndChanged));

        private readonly Slider _start = new Slider();
        private readonly Slider _end = new Slider();
        private bool _syncing;

        public SfRangeSlider()
        {
            var panel = new StackPanel();
            panel.Children.Add(_start);
            panel.Children.Add(_end);
            Content = panel;
            SyncSliders();
            // Only a thumb moved by the user is kept from passing the other one; a range set from
            // code is kept as set.
            _start.ValueChanged += (s, e) => { if (!_syncing) RangeStart = Math.Min(e.NewValue, RangeEnd); };
            _end.ValueChanged += (s, e) => { if (!_syncing) RangeEnd = Math.Max(e.NewValue, RangeStart); };
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double RangeStart
        {
            get => (double)GetValue(RangeStartProperty);
            set => SetValue(RangeStartProperty, value);
        }

        public double RangeEnd
        {
            get => (double)GetValue(RangeEndProperty);
            set => SetValue(RangeEndProperty, value);
        }

        public event EventHandler<RangeStartChagedEventArgs> RangeStartChanged;
        public event EventHandler<RangeEndChagedEventArgs> RangeEndChanged;

        private static void OnLimitsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            ((SfRangeSlider)d).SyncSliders();

        private static void OnRangeStartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = (SfRangeSlider)d;
            s.SyncSliders();
            s.RangeStartChanged?.Invoke(s, new RangeStartChagedEventArgs());
        }

        private static void OnRangeEndChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var s = (SfRangeSlider)d;
            s.SyncSliders();
            s.RangeEndChanged?.Invoke(s, new RangeEndChagedEventArgs());
        }

        private void SyncSliders()
        {
            foreach (var slider in new[] { _start, _end })
            {
                slider.Minimum = Minimum;
                slider.Maximum = Maximum;
            }
            _syncing = true;
            _start.Value = RangeStart;
            _end.Value = RangeEnd;
            _syncing = false;
        }
    }
}
