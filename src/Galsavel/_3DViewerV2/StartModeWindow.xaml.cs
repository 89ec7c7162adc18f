/*
 * Modal start-up chooser: each button handler stores its mode in SelectedMode and closes the
 * window with a true DialogResult. A caller using ShowDialog should read SelectedMode only after a
 * true result, because closing the window any other way leaves the result not true.
 */
using System.Windows;

namespace Galsavel._3DViewerV2
{
    public partial class StartModeWindow : Window
    {
        public enum StartMode { PlaneViewer, Volume, STLWizards, SegmentationWizard }
        /// <summary>
        /// Stays Volume if the window closes without a button press.
        /// </summary>
        public StartMode SelectedMode { get; private set; } = StartMode.Volume;
        public bool RememberChoice { get; private set; } = false;

        public StartModeWindow()
        {
            InitializeComponent();
        }

        private void btnPlane_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = StartMode.PlaneViewer;
            DialogResult = true;
            Close();
        }

        private void btnVolume_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = StartMode.Volume;
            DialogResult = true;
            Close();
        }

        private void btnSTLViewer_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = StartMode.STLWizards;
            DialogResult = true;
            Close();
        }

        private void btnSegmentationWizard_Click(object sender, RoutedEventArgs e)
        {
            SelectedMode = StartMode.SegmentationWizard;
            DialogResult = true;
            Close();
        }
    }
}
