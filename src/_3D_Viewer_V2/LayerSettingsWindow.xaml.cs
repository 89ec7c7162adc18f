using System;
using System.Windows;
using System.Windows.Controls;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// Dialog for editing the settings of a single volume layer; the layout is loaded from the .xaml file.
    /// </summary>
    public partial class LayerSettingsWindow : Window
    {
        /// <summary>
        /// May be null; every handler skips the call then.
        /// </summary>
        private readonly Action _commit;
        private readonly MainWindow.VolumeLayer _layer;

        public LayerSettingsWindow(MainWindow.VolumeLayer layer, Action commit)
        {
            InitializeComponent();
            _layer = layer;
            // Bindings in the XAML resolve against the layer itself, so edits reach it before any
            // commit runs.
            DataContext = layer;
            _commit = commit;
        }

        // Helper invoked from XAML when the slider is released.
        private void Commit_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // PreviewMouseLeftButtonUp fires on release, so dragging the slider applies nothing
            // until the button is let go.
            _commit?.Invoke();
        }

        private void Commit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb && cb.SelectedItem is ComboBoxItem item)
            {
                // Only the exact labels "MIP" and "Composite" change the mode; any other item
                // leaves RenderMode as it was, but the callback below still runs.
                if (item.Content?.ToString() == "MIP") _layer.RenderMode = MainWindow.LayerRenderMode.MIP;
                if (item.Content?.ToString() == "Composite") _layer.RenderMode = MainWindow.LayerRenderMode.Composite;
            }
            _commit?.Invoke();
        }

        private void Commit_LostFocus(object sender, RoutedEventArgs e)
        {
            // This handler runs before the box's own binding writes back on lost focus, so the
            // edit is pushed to the layer first.
            (sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            _commit?.Invoke();
        }
    }
}
