using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace _3D_Viewer_V2
{
    /// <summary>
    /// What the main window shows about the loaded volume: the scan details in grpSampleInfo, the
    /// stamps of the film and the measurements.
    /// </summary>
    public class VolumeMetadataViewModel : INotifyPropertyChanged
    {
        private string _sizeText;
        private string _voxelText;
        private string _physicalSizeText;
        private string _loadSettingsText;

        public string SizeText
        {
            get => _sizeText;
            set { _sizeText = value; OnPropertyChanged(nameof(SizeText)); }
        }

        public string VoxelText
        {
            get => _voxelText;
            set { _voxelText = value; OnPropertyChanged(nameof(VoxelText)); }
        }

        public string PhysicalSizeText
        {
            get => _physicalSizeText;
            set { _physicalSizeText = value; OnPropertyChanged(nameof(PhysicalSizeText)); }
        }

        public string LoadSettingsText
        {
            get => _loadSettingsText;
            set { _loadSettingsText = value; OnPropertyChanged(nameof(LoadSettingsText)); }
        }

        /// <summary>The stamps of the film. lstStamps binds to this instance, so it is never replaced.</summary>
        public ObservableCollection<Stamp> Stamps { get; } = new ObservableCollection<Stamp>();

        public MeasurementsViewModel Measurements { get; set; }

        public void AddStamp(Stamp stamp)
        {
            Stamps.Add(stamp);
        }

        /// <summary>
        /// Orders Stamps in place by Timestamp, keeping the order of equal times, so the list and
        /// playback follow the edited times.
        /// </summary>
        public void SortStamps()
        {
            var sorted = Stamps.OrderBy(s => s.Timestamp).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int current = Stamps.IndexOf(sorted[i]);
                if (current != i)
                    Stamps.Move(current, i);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
