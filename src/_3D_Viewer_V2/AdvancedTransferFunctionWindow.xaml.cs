/*
 * Provides an editor window for a transfer function made of two point lists over the scalar range
 * 0–255: opacity points (scalar, opacity 0–1) and colour points (scalar, RGB). Mouse handlers on
 * two canvases add, select and drag points, while buttons apply exact typed values, replace a
 * whole list with a fixed shape, or save, load and delete named presets through
 * AdvancedTransferFunctionStore. Each edit works on the shared _preset and then runs some mix of
 * Normalize, RedrawAll and SyncEditors. It then raises TransferFunctionChanged with a Clone, so
 * listeners never receive the field itself. The padding constants and the conversion helpers at
 * the end map between scalar/opacity values and canvas pixels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace _3D_Viewer_V2
{
    public partial class AdvancedTransferFunctionWindow : Window
    {
        /// <summary>
        /// Working preset edited in place; the selected-point fields refer to items inside its
        /// lists, and drawing finds the selected point with ReferenceEquals, so replacing a list
        /// must also reset those fields.
        /// </summary>
        private AdvancedTransferFunctionPreset _preset;
        private TransferOpacityPoint _selectedOpacity;
        private TransferColorPoint _selectedColour;
        /// <summary>
        /// Set on mouse down over a canvas and cleared on mouse up; MouseMove ignores movement
        /// unless the matching flag is set and the left button is still pressed.
        /// </summary>
        private bool _dragOpacity;
        private bool _dragColour;

        /// <summary>
        /// Inset of the plot area inside each canvas. PadBottom also sets the height of the colour
        /// gradient bar, and PadLeft is reused as the fixed y (28 px) of the colour-stop handles.
        /// </summary>
        private const double PadLeft = 28;
        private const double PadRight = 12;
        private const double PadTop = 12;
        private const double PadBottom = 24;

        /// <summary>
        /// Receives a Clone of the preset after each Normalize, so a listener that keeps or changes
        /// it does not hand back the window's own _preset object.
        /// </summary>
        public event Action<AdvancedTransferFunctionPreset> TransferFunctionChanged;

        public AdvancedTransferFunctionWindow(AdvancedTransferFunctionPreset initial)
        {
            InitializeComponent();
            // A null initial preset falls back to the linear/greyscale default; a non-null one is
            // cloned so edits here do not touch the caller's object.
            _preset = initial?.Clone() ?? CreateDefault();
            _preset.Normalize();

            // Drawing reads ActualWidth/ActualHeight of the canvases, so the first draw and the
            // first change notification are deferred to Loaded.
            Loaded += (_, __) =>
            {
                RefreshSavedList();
                SelectInitialPoints();
                RedrawAll();
                RaiseChanged();
            };
        }

        /// <summary>
        /// Hands out a clone; changing it does not affect the editor.
        /// </summary>
        public AdvancedTransferFunctionPreset CurrentPreset => _preset.Clone();

        /// <summary>
        /// Default is a linear opacity ramp from 0 to 1 and a black-to-white colour ramp, matching
        /// the text that Reset shows.
        /// </summary>
        private static AdvancedTransferFunctionPreset CreateDefault()
        {
            return new AdvancedTransferFunctionPreset
            {
                Name = "Custom",
                OpacityPoints = new List<TransferOpacityPoint>
                {
                    new TransferOpacityPoint { Scalar = 0, Opacity = 0.0 },
                    new TransferOpacityPoint { Scalar = 255, Opacity = 1.0 }
                },
                ColorPoints = new List<TransferColorPoint>
                {
                    new TransferColorPoint { Scalar = 0, R = 0, G = 0, B = 0 },
                    new TransferColorPoint { Scalar = 255, R = 255, G = 255, B = 255 }
                }
            };
        }

        /// <summary>
        /// Selects the first point of each list; on an empty list the selection becomes null and
        /// SyncEditors leaves that editor's fields untouched.
        /// </summary>
        private void SelectInitialPoints()
        {
            _selectedOpacity = _preset.OpacityPoints.FirstOrDefault();
            _selectedColour = _preset.ColorPoints.FirstOrDefault();
            SyncEditors();
        }

        /// <summary>
        /// Lists stored preset names only; selectName chooses an item by string equality, so it is
        /// used after Save to show the name just written.
        /// </summary>
        private void RefreshSavedList(string selectName = null)
        {
            cmbSaved.Items.Clear();
            foreach (var p in AdvancedTransferFunctionStore.LoadAll())
                cmbSaved.Items.Add(p.Name);
            if (!string.IsNullOrWhiteSpace(selectName))
                cmbSaved.SelectedItem = selectName;
        }

        private void cmbSaved_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection only. Load button does the loading.
        }

        private void btnLoad_Click(object sender, RoutedEventArgs e)
        {
            // The Load button acts on whatever name is selected in the combo box; nothing happens
            // with no selection.
            string name = cmbSaved.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) return;

            // Reads the store again rather than caching, and matches the name ignoring case; a
            // name that has vanished from the store is skipped silently.
            var p = AdvancedTransferFunctionStore.LoadAll()
                .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            if (p == null) return;

            // Cloned so editing does not change the loaded object; the store only changes when
            // Save is pressed.
            _preset = p.Clone();
            txtPresetName.Text = _preset.Name;
            SelectInitialPoints();
            RedrawAll();
            RaiseChanged();
            txtStatus.Text = $"Loaded '{_preset.Name}'. Edit it freely, then Save to update it.";
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // A null text box value is treated as empty, and surrounding spaces are trimmed before
            // the name is used or checked.
            string name = (txtPresetName.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "Enter a name for this colour + opacity transfer function.", "Save transfer function", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Overwriting an existing name needs a Yes answer; any other answer cancels the save
            // before the preset is renamed.
            if (AdvancedTransferFunctionStore.Exists(name))
            {
                var result = MessageBox.Show(this, $"A preset named '{name}' already exists. Overwrite it?", "Save transfer function", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
            }

            // The name is written into the live preset before saving, so the editor's preset takes
            // the saved name.
            _preset.Name = name;
            AdvancedTransferFunctionStore.Save(_preset);
            RefreshSavedList(name);
            txtStatus.Text = $"Saved '{name}'.";
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Deletes the preset selected in the combo box, not the one currently being edited;
            // the working preset stays as it is.
            string name = cmbSaved.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(name)) return;
            var result = MessageBox.Show(this, $"Delete saved transfer function '{name}'?", "Delete transfer function", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;
            AdvancedTransferFunctionStore.Delete(name);
            RefreshSavedList();
            txtStatus.Text = $"Deleted '{name}'.";
        }

        private void btnApplyOpacityPreset_Click(object sender, RoutedEventArgs e)
        {
            // Replaces every opacity point with a fixed shape as (scalar, opacity) pairs. Index 0,
            // no selection (-1) or any unlisted index gives the linear ramp.
            switch (cmbOpacityPreset.SelectedIndex)
            {
                // Zero up to 70, rising to full opacity at 150.
                case 1: SetOpacity((0, 0), (70, 0), (150, 1), (255, 1)); break;
                // Plateau of full opacity from 90 to 180, zero outside 55–220.
                case 2: SetOpacity((0, 0), (55, 0), (90, 1), (180, 1), (220, 0), (255, 0)); break;
                // Single triangular peak of 1 at 128, zero below 70 and above 190.
                case 3: SetOpacity((0, 0), (70, 0), (128, 1), (190, 0), (255, 0)); break;
                // Two peaks (0.8 at 75 and 1 at 155) with lows of 0.1 between and after them.
                case 4: SetOpacity((0, 0), (45, 0), (75, .8), (105, .1), (155, 1), (205, .1), (255, 0)); break;
                // Inverse ramp: fully opaque at 0, transparent at 255.
                case 5: SetOpacity((0, 1), (255, 0)); break;
                default: SetOpacity((0, 0), (255, 1)); break;
            }
        }

        /// <summary>
        /// Replaces the list outright and selects its first point. Drawing happens before the list
        /// is normalized; DrawOpacity sorts its own copy by scalar, so the curve is still drawn in
        /// order, and RaiseChanged normalizes before notifying.
        /// </summary>
        private void SetOpacity(params (double x, double a)[] pts)
        {
            _preset.OpacityPoints = pts.Select(p => new TransferOpacityPoint { Scalar = p.x, Opacity = p.a }).ToList();
            _selectedOpacity = _preset.OpacityPoints.FirstOrDefault();
            RedrawAll();
            SyncEditors();
            RaiseChanged();
        }

        private void btnApplyColourPreset_Click(object sender, RoutedEventArgs e)
        {
            // Same scheme for colour: (scalar, R, G, B) tuples, with index 0 or no selection
            // giving black to white.
            switch (cmbColourShape.SelectedIndex)
            {
                case 1:
                    // Inverted greyscale: white at 0, black at 255.
                    SetColours((0, 255, 255, 255), (255, 0, 0, 0));
                    break;
                case 2:
                    SetColours((0, 0, 80, 180), (255, 255, 210, 40));
                    break;
                case 3:
                    // Blue through near-white at 128 to red.
                    SetColours((0, 0, 70, 200), (128, 245, 245, 245), (255, 220, 45, 20));
                    break;
                case 4:
                    // Black-red-orange-yellow-white ramp over five stops.
                    SetColours((0, 10, 0, 0), (70, 110, 0, 0), (130, 245, 45, 0), (195, 255, 180, 20), (255, 255, 255, 255));
                    break;
                case 5:
                    // Hue sweep at quarter steps: red, yellow, green, cyan, blue.
                    SetColours((0, 255, 0, 0), (64, 255, 255, 0), (128, 0, 255, 0), (192, 0, 255, 255), (255, 0, 0, 255));
                    break;
                default:
                    SetColours((0, 0, 0, 0), (255, 255, 255, 255));
                    break;
            }
        }

        /// <summary>
        /// Replaces the colour stops and selects the first one; normalization again comes from
        /// RaiseChanged after the redraw.
        /// </summary>
        private void SetColours(params (double x, byte r, byte g, byte b)[] pts)
        {
            _preset.ColorPoints = pts.Select(p => new TransferColorPoint { Scalar = p.x, R = p.r, G = p.g, B = p.b }).ToList();
            _selectedColour = _preset.ColorPoints.FirstOrDefault();
            RedrawAll();
            SyncEditors();
            RaiseChanged();
        }

        private void cnvOpacity_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point m = e.GetPosition(cnvOpacity);
            // Hit radius is 12 px around each drawn point; missing every point adds a new one at
            // the click position instead.
            var nearby = FindOpacityPoint(m, 12);
            if (nearby == null)
            {
                // The conversion helpers clamp, so a click in the padding still gives a point in
                // 0–255 and 0–1; unlike a drag, the new values are not rounded here.
                double scalar = PixelToScalar(m.X, cnvOpacity);
                double opacity = PixelToOpacity(m.Y, cnvOpacity);
                nearby = new TransferOpacityPoint { Scalar = scalar, Opacity = opacity };
                _preset.OpacityPoints.Add(nearby);
            }
            _selectedOpacity = nearby;
            _dragOpacity = true;
            // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving even when the
            // pointer leaves the canvas mid-drag.
            cnvOpacity.CaptureMouse();
            // No change event here; a new or picked point reaches listeners through MouseMove or
            // MouseLeftButtonUp.
            NormalizeAndDraw();
        }

        private void cnvOpacity_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragOpacity || _selectedOpacity == null || e.LeftButton != MouseButtonState.Pressed) return;
            Point m = e.GetPosition(cnvOpacity);
            // Rounded to 0.1 in scalar and 0.0001 in opacity. Example: with a plot width of 300
            // px, x = 28 + 150 maps to 0.5 × 255 = 127.5.
            _selectedOpacity.Scalar = Math.Round(Clamp(PixelToScalar(m.X, cnvOpacity), 0, 255), 1);
            _selectedOpacity.Opacity = Math.Round(Clamp(PixelToOpacity(m.Y, cnvOpacity), 0, 1), 4);
            NormalizeAndDraw();
            RaiseChanged();
        }

        private void cnvOpacity_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Runs on any left-button release over the canvas, dragging or not, and then syncs the
            // text fields and notifies listeners.
            _dragOpacity = false;
            cnvOpacity.ReleaseMouseCapture();
            SyncEditors();
            RaiseChanged();
        }

        private void btnAddOpacityPoint_Click(object sender, RoutedEventArgs e)
        {
            // New points always start at scalar 128, opacity 0.5, and become the selection.
            _selectedOpacity = new TransferOpacityPoint { Scalar = 128, Opacity = 0.5 };
            _preset.OpacityPoints.Add(_selectedOpacity);
            NormalizeAndDraw();
            SyncEditors();
            RaiseChanged();
        }

        private void btnDeleteOpacityPoint_Click(object sender, RoutedEventArgs e)
        {
            // At least two opacity points are kept; deleting moves the selection to the first
            // remaining point.
            if (_selectedOpacity == null || _preset.OpacityPoints.Count <= 2) return;
            _preset.OpacityPoints.Remove(_selectedOpacity);
            _selectedOpacity = _preset.OpacityPoints.FirstOrDefault();
            NormalizeAndDraw();
            SyncEditors();
            RaiseChanged();
        }

        private void btnApplyOpacityValues_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedOpacity == null) return;
            // The X text is parsed first, so an invalid X stops the handler before the opacity
            // text is read.
            if (!TryDouble(txtOpacityX.Text, out double x) || !TryDouble(txtOpacityY.Text, out double a))
            {
                txtStatus.Text = "Enter valid opacity point values."; return;
            }
            // Rounding to 3 and 5 decimals matches the "0.###" and "0.#####" formats in
            // SyncEditors, so the text shown after Apply is the stored value.
            _selectedOpacity.Scalar = Math.Round(Clamp(x, 0, 255), 3);
            _selectedOpacity.Opacity = Math.Round(Clamp(a, 0, 1), 5);
            NormalizeAndDraw();
            SyncEditors();
            RaiseChanged();
        }

        private void cnvColour_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point m = e.GetPosition(cnvColour);
            // Colour stops are hit-tested with a 13 px radius around their handle at y = PadLeft.
            var nearby = FindColourPoint(m, 13);
            if (nearby == null)
            {
                double scalar = Math.Round(Clamp(PixelToScalar(m.X, cnvColour), 0, 255), 1);
                // A new stop takes the colour already interpolated at that scalar, so adding it
                // does not change the gradient until it is edited or moved.
                var sample = SampleColour(scalar);
                nearby = new TransferColorPoint { Scalar = scalar, R = sample.R, G = sample.G, B = sample.B };
                _preset.ColorPoints.Add(nearby);
            }
            _selectedColour = nearby;
            _dragColour = true;
            cnvColour.CaptureMouse();
            // On a double-click the first click has already added or selected the stop, so the
            // colour dialog opens for that stop.
            if (e.ClickCount >= 2) ChooseColour();
            NormalizeAndDraw();
        }

        private void cnvColour_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragColour || _selectedColour == null || e.LeftButton != MouseButtonState.Pressed) return;
            Point m = e.GetPosition(cnvColour);
            // Dragging only moves a colour stop along the scalar axis; its colour is unchanged.
            _selectedColour.Scalar = Math.Round(Clamp(PixelToScalar(m.X, cnvColour), 0, 255), 1);
            NormalizeAndDraw();
            RaiseChanged();
        }

        private void cnvColour_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dragColour = false;
            cnvColour.ReleaseMouseCapture();
            SyncEditors();
            RaiseChanged();
        }

        private void btnAddColourPoint_Click(object sender, RoutedEventArgs e)
        {
            // Colour is sampled before the stop is added, so it matches the gradient as it was at
            // 128.
            var sample = SampleColour(128);
            _selectedColour = new TransferColorPoint { Scalar = 128, R = sample.R, G = sample.G, B = sample.B };
            _preset.ColorPoints.Add(_selectedColour);
            NormalizeAndDraw();
            SyncEditors();
            RaiseChanged();
        }

        private void btnDeleteColourPoint_Click(object sender, RoutedEventArgs e)
        {
            // Like opacity points, at least two colour stops are kept.
            if (_selectedColour == null || _preset.ColorPoints.Count <= 2) return;
            _preset.ColorPoints.Remove(_selectedColour);
            _selectedColour = _preset.ColorPoints.FirstOrDefault();
            NormalizeAndDraw();
            SyncEditors();
            RaiseChanged();
        }

        private void btnChooseColour_Click(object sender, RoutedEventArgs e) => ChooseColour();

        private void ChooseColour()
        {
            if (_selectedColour == null) return;
            // Uses the Windows Forms colour dialog, disposed by the using block; FullOpen shows
            // the custom-colour section.
            using (var dlg = new System.Windows.Forms.ColorDialog())
            {
                dlg.FullOpen = true;
                dlg.Color = System.Drawing.Color.FromArgb(_selectedColour.R, _selectedColour.G, _selectedColour.B);
                // Cancelling returns with the stop unchanged and raises no change.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                _selectedColour.R = dlg.Color.R;
                _selectedColour.G = dlg.Color.G;
                _selectedColour.B = dlg.Color.B;
            }
            NormalizeAndDraw();
            SyncEditors();
            RaiseChanged();
        }

        private void btnApplyColourValues_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedColour == null) return;
            // Only the scalar position is typed; RGB is set through ChooseColour.
            if (!TryDouble(txtColourX.Text, out double x))
            {
                txtStatus.Text = "Enter a valid colour-stop scalar."; return;
            }
            // Rounded to 3 decimals to match the "0.###" display format.
            _selectedColour.Scalar = Math.Round(Clamp(x, 0, 255), 3);
            NormalizeAndDraw();
            SyncEditors();
            RaiseChanged();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Resets to the default preset without saving anything to the store.
            _preset = CreateDefault();
            SelectInitialPoints();
            RedrawAll();
            RaiseChanged();
            txtStatus.Text = "Reset to linear opacity + greyscale.";
        }

        private void btnClose_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Every pixel mapping depends on the canvas size, so a resize needs a full redraw.
        /// </summary>
        private void Graph_SizeChanged(object sender, SizeChangedEventArgs e) => RedrawAll();

        /// <summary>
        /// Normalizes, redraws and syncs the text fields, but does not notify listeners; callers
        /// raise the change themselves.
        /// </summary>
        private void NormalizeAndDraw()
        {
            _preset.Normalize();
            RedrawAll();
            SyncEditors();
        }

        private void RaiseChanged()
        {
            // Normalized again so listeners get a normalized copy even after paths that skipped
            // NormalizeAndDraw, such as SetOpacity.
            _preset.Normalize();
            TransferFunctionChanged?.Invoke(_preset.Clone());
        }

        private void SyncEditors()
        {
            if (_selectedOpacity != null)
            {
                // Invariant culture here pairs with the invariant-first parse in TryDouble.
                txtOpacityX.Text = _selectedOpacity.Scalar.ToString("0.###", CultureInfo.InvariantCulture);
                txtOpacityY.Text = _selectedOpacity.Opacity.ToString("0.#####", CultureInfo.InvariantCulture);
            }
            if (_selectedColour != null)
            {
                txtColourX.Text = _selectedColour.Scalar.ToString("0.###", CultureInfo.InvariantCulture);
                // The selected stop's colour is shown as a swatch rather than as text.
                brdSelectedColour.Background = new SolidColorBrush(Color.FromRgb(_selectedColour.R, _selectedColour.G, _selectedColour.B));
            }
        }

        private void RedrawAll()
        {
            DrawOpacity();
            DrawColour();
        }

        private void DrawOpacity()
        {
            // Returns early while the canvas field is still null.
            if (cnvOpacity == null) return;
            cnvOpacity.Children.Clear();
            DrawGrid(cnvOpacity, true);

            // Sorted copy, so the polyline runs left to right whatever order the list is in.
            var pts = _preset.OpacityPoints.OrderBy(p => p.Scalar).ToList();
            if (pts.Count > 0)
            {
                Polyline line = new Polyline { Stroke = Brushes.White, StrokeThickness = 2 };
                foreach (var p in pts)
                    line.Points.Add(new Point(ScalarToPixel(p.Scalar, cnvOpacity), OpacityToPixel(p.Opacity, cnvOpacity)));
                cnvOpacity.Children.Add(line);
            }

            foreach (var pt in pts)
            {
                bool selected = ReferenceEquals(pt, _selectedOpacity);
                // Selected point is drawn gold and 11 px wide; the others are white and 8 px.
                AddPointEllipse(cnvOpacity, ScalarToPixel(pt.Scalar, cnvOpacity), OpacityToPixel(pt.Opacity, cnvOpacity), selected ? Brushes.Gold : Brushes.White, selected ? 11 : 8);
            }
        }

        private void DrawColour()
        {
            if (cnvColour == null) return;
            cnvColour.Children.Clear();
            DrawGrid(cnvColour, false);

            double w = GraphWidth(cnvColour);
            // GraphWidth is floored at 1, so this check never stops the drawing.
            if (w <= 0) return;

            var stops = new GradientStopCollection();
            foreach (var c in _preset.ColorPoints.OrderBy(p => p.Scalar))
                stops.Add(new GradientStop(Color.FromRgb(c.R, c.G, c.B), Clamp(c.Scalar / 255.0, 0, 1)));

            var rect = new Rectangle
            {
                Width = w,
                Height = PadBottom,
                Fill = new LinearGradientBrush(stops, new Point(0, .5), new Point(1, .5)),
                Stroke = Brushes.DimGray,
                StrokeThickness = 1
            };
            Canvas.SetLeft(rect, PadLeft);
            // Bar covers y from 14 to 38; stop handles at y = PadLeft (28) sit on it.
            Canvas.SetTop(rect, PadTop + 2);
            cnvColour.Children.Add(rect);

            // RGB channel curves are drawn 40 px below PadTop, under the bar.
            DrawChannelCurve(Colors.Red, p => p.R, 40);
            DrawChannelCurve(Colors.LimeGreen, p => p.G, 40);
            DrawChannelCurve(Colors.DodgerBlue, p => p.B, 40);

            foreach (var p in _preset.ColorPoints.OrderBy(p => p.Scalar))
            {
                double x = ScalarToPixel(p.Scalar, cnvColour);
                double y = PadLeft;
                bool selected = ReferenceEquals(p, _selectedColour);
                Ellipse e = new Ellipse
                {
                    Width = selected ? 15 : 11,
                    Height = selected ? 15 : 11,
                    Fill = new SolidColorBrush(Color.FromRgb(p.R, p.G, p.B)),
                    Stroke = selected ? Brushes.Gold : Brushes.White,
                    StrokeThickness = selected ? 3 : 1.5
                };
                Canvas.SetLeft(e, x - e.Width / 2);
                Canvas.SetTop(e, y - e.Height / 2);
                cnvColour.Children.Add(e);
            }
        }

        /// <summary>
        /// Plots one channel of each stop as a polyline. Example: channel 255 lands at y = PadTop +
        /// 40 = 52, channel 0 at 52 + height; height is at least 20 px.
        /// </summary>
        private void DrawChannelCurve(Color color, Func<TransferColorPoint, byte> channel, double topOffset)
        {
            var pts = _preset.ColorPoints.OrderBy(p => p.Scalar).ToList();
            if (pts.Count == 0) return;
            double height = Math.Max(20, cnvColour.ActualHeight - PadBottom - (PadTop + topOffset));

            Polyline line = new Polyline { Stroke = new SolidColorBrush(color), StrokeThickness = 1.6, Opacity = 0.9 };
            foreach (var p in pts)
            {
                double x = ScalarToPixel(p.Scalar, cnvColour);
                double y = PadTop + topOffset + (1 - channel(p) / 255.0) * height;
                line.Points.Add(new Point(x, y));
            }
            cnvColour.Children.Add(line);
        }

        private void DrawGrid(Canvas canvas, bool opacityLabels)
        {
            double left = PadLeft;
            // Right and bottom edges are kept at least 1 px past left and top, so small canvases
            // still draw.
            double right = Math.Max(left + 1, canvas.ActualWidth - PadRight);
            double top = PadTop;
            double bottom = Math.Max(top + 1, canvas.ActualHeight - PadBottom);

            // Vertical grid lines and labels at quarter steps of the scalar range.
            int[] xs = { 0, 64, 128, 192, 255 };
            foreach (int x in xs)
            {
                double px = ScalarToPixel(x, canvas);
                canvas.Children.Add(new Line { X1 = px, X2 = px, Y1 = top, Y2 = bottom, Stroke = Brushes.DimGray, StrokeThickness = .6 });
                TextBlock label = new TextBlock { Text = x.ToString(), Foreground = Brushes.Gray, FontSize = 10 };
                Canvas.SetLeft(label, Math.Max(0, px - 10));
                Canvas.SetTop(label, bottom + 3);
                canvas.Children.Add(label);
            }

            if (opacityLabels)
            {
                // Horizontal lines at opacity 0, 0.25, 0.5, 0.75 and 1; labels use the current
                // culture.
                for (int i = 0; i <= 4; i++)
                {
                    double a = i / 4.0;
                    double y = OpacityToPixel(a, canvas);
                    canvas.Children.Add(new Line { X1 = left, X2 = right, Y1 = y, Y2 = y, Stroke = Brushes.DimGray, StrokeThickness = .6 });
                    TextBlock label = new TextBlock { Text = a.ToString("0.00"), Foreground = Brushes.Gray, FontSize = 10 };
                    Canvas.SetLeft(label, 1);
                    Canvas.SetTop(label, y - 7);
                    canvas.Children.Add(label);
                }
            }
        }

        /// <summary>
        /// Returns the nearest point whose drawn position lies within radius pixels, or null; the
        /// ordering makes the nearest one win when several overlap.
        /// </summary>
        private TransferOpacityPoint FindOpacityPoint(Point mouse, double radius)
        {
            return _preset.OpacityPoints
                .OrderBy(p => Distance(mouse, new Point(ScalarToPixel(p.Scalar, cnvOpacity), OpacityToPixel(p.Opacity, cnvOpacity))))
                .FirstOrDefault(p => Distance(mouse, new Point(ScalarToPixel(p.Scalar, cnvOpacity), OpacityToPixel(p.Opacity, cnvOpacity))) <= radius);
        }

        /// <summary>
        /// Orders by horizontal distance only, then keeps the first whose full distance to its
        /// handle at y = PadLeft lies within radius.
        /// </summary>
        private TransferColorPoint FindColourPoint(Point mouse, double radius)
        {
            double y = PadLeft;
            return _preset.ColorPoints
                .OrderBy(p => Math.Abs(mouse.X - ScalarToPixel(p.Scalar, cnvColour)))
                .FirstOrDefault(p => Distance(mouse, new Point(ScalarToPixel(p.Scalar, cnvColour), y)) <= radius);
        }

        /// <summary>
        /// Linear interpolation between the stops on each side of scalar. Example: stops (0, black)
        /// and (255, white), scalar 128 gives m = 0.502 and R = G = B = 128.
        /// </summary>
        private Color SampleColour(double scalar)
        {
            var pts = _preset.ColorPoints.OrderBy(p => p.Scalar).ToList();
            if (pts.Count == 0) return Colors.White;
            if (scalar <= pts[0].Scalar) return Color.FromRgb(pts[0].R, pts[0].G, pts[0].B);
            if (scalar >= pts[pts.Count - 1].Scalar)
            {
                var last = pts[pts.Count - 1];
                return Color.FromRgb(last.R, last.G, last.B);
            }

            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i];
                var b = pts[i + 1];
                if (scalar < a.Scalar || scalar > b.Scalar) continue;
                // Floor on the range keeps two stops at the same scalar from dividing by zero.
                double range = Math.Max(0.000000001, b.Scalar - a.Scalar);
                double m = (scalar - a.Scalar) / range;
                return Color.FromRgb(
                    (byte)Math.Round(a.R + ((b.R - a.R) * m)),
                    (byte)Math.Round(a.G + ((b.G - a.G) * m)),
                    (byte)Math.Round(a.B + ((b.B - a.B) * m)));
            }
            return Colors.White;
        }

        private static void AddPointEllipse(Canvas c, double x, double y, Brush fill, double size)
        {
            Ellipse e = new Ellipse { Width = size, Height = size, Fill = fill, Stroke = Brushes.Black, StrokeThickness = 1 };
            Canvas.SetLeft(e, x - size / 2);
            Canvas.SetTop(e, y - size / 2);
            c.Children.Add(e);
        }

        private static double Distance(Point a, Point b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Parses with invariant culture first and falls back to the current culture, so "0.5" and
        /// a locale's "0,5" are both accepted.
        /// </summary>
        private static bool TryDouble(string text, out double v)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out v);

        /// <summary>
        /// Width and height are floored at 1 so the pixel conversions below never divide by zero.
        /// </summary>
        private static double GraphWidth(Canvas c) => Math.Max(1, c.ActualWidth - PadLeft - PadRight);
        private static double GraphHeight(Canvas c) => Math.Max(1, c.ActualHeight - PadTop - PadBottom);
        /// <summary>
        /// Example: a canvas 340 px wide has plot width 340 − 28 − 12 = 300, so scalar 255 maps to
        /// x = 328.
        /// </summary>
        private static double ScalarToPixel(double scalar, Canvas c) => PadLeft + Clamp(scalar / 255.0, 0, 1) * GraphWidth(c);
        private static double PixelToScalar(double x, Canvas c) => Clamp((x - PadLeft) / GraphWidth(c), 0, 1) * 255;
        /// <summary>
        /// The y axis is inverted: opacity 1 sits at the top (PadTop), opacity 0 at the bottom of
        /// the plot area.
        /// </summary>
        private static double OpacityToPixel(double opacity, Canvas c) => PadTop + (1 - Clamp(opacity, 0, 1)) * GraphHeight(c);
        private static double PixelToOpacity(double y, Canvas c) => 1 - Clamp((y - PadTop) / GraphHeight(c), 0, 1);
        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
