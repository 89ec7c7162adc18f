// Stand-in for the Syncfusion WPF controls (a paid library, not served here): ChromelessWindow,
// UpDown and DoubleTextBox as small working controls built on WPF's own.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Shared")]
[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.Windows.Controls.Input")]

namespace Syncfusion.Windows.Shared
{
    /// <summary>A plain WPF window.</summary>
    public class ChromelessWindow : Window
    {
    }

    /// <summary>
    /// A text box holding a number: typing a number sets Value (clamped to MinValue..MaxValue),
    /// the Up and Down keys step it by one, and setting Value shows it with NumberDecimalDigits.
    /// </summary>
    public class DoubleTextBox : TextBox
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double?), typeof(DoubleTextBox),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(
            nameof(MinValue), typeof(double), typeof(DoubleTextBox), new PropertyMetadata(double.MinValue, OnLimitsChanged));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(
            nameof(MaxValue), typeof(double), typeof(DoubleTextBox), new PropertyMetadata(double.MaxValue, OnLimitsChanged));

        public static readonly DependencyProperty NumberDecimalDigitsProperty = DependencyProperty.Register(
            nameof(NumberDecimalDigits), typeof(int), typeof(DoubleTextBox), new PropertyMetadata(2, (d, e) => ((DoubleTextBox)d).ShowValue()));

        private bool _typing;
        private bool _showing;

        public DoubleTextBox()
        {
            ShowValue();
        }

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double MinValue
        {
            get => (double)GetValue(MinValueProperty);
            set => SetValue(MinValueProperty, value);
        }

        public double MaxValue
        {
            get => (double)GetValue(MaxValueProperty);
            set => SetValue(MaxValueProperty, value);
        }

        public int NumberDecimalDigits
        {
            get => (int)GetValue(NumberDecimalDigitsProperty);
            set => SetValue(NumberDecimalDigitsProperty, value);
        }

        /// <summary>Raised with the old and new Value whenever Value changes.</summary>
        public event PropertyChangedCallback ValueChanged;

        private static void OnLimitsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
            d.CoerceValue(ValueProperty);

        private static object CoerceValue(DependencyObject d, object value)
        {
            var box = (DoubleTextBox)d;
            if (value is double v)
                return Math.Max(box.MinValue, Math.Min(box.MaxValue, v));
            return value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (DoubleTextBox)d;
            if (!box._typing) box.ShowValue();
            box.ValueChanged?.Invoke(d, e);
        }

        private void ShowValue()
        {
            _showing = true;
            try { Text = Value.HasValue ? Value.Value.ToString("F" + Math.Max(0, NumberDecimalDigits), CultureInfo.CurrentCulture) : ""; }
            finally { _showing = false; }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // Text shown for a set Value is rounded to NumberDecimalDigits; only typed text sets Value.
            if (!_showing && double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double v))
            {
                _typing = true;
                try { Value = v; }
                finally { _typing = false; }
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            ShowValue();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Value = (Value ?? 0) + (e.Key == Key.Up ? 1 : -1);
                e.Handled = true;
            }
        }
    }

    /// <summary>A number box with up and down stepping; it behaves as DoubleTextBox.</summary>
    public class UpDown : DoubleTextBox
    {
    }
}
