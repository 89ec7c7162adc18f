/*
 * Holds the user-scoped settings of the plane viewer and the main window and hands them out
 * through one shared instance, Default. Each property reads and writes the ApplicationSettingsBase
 * indexer under its own name, so that name is the storage key. The attributes mark each setting as
 * per-user and give its default text, which is converted to the property's type when nothing has
 * been stored. A value changed in memory lasts past the run only once Save is called on Default.
 */
using System.Configuration;

namespace _3D_Viewer_V2.Properties
{
    /// <summary>The user's settings, kept between runs.</summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks the new instance so that access to its properties takes a lock, and
        /// it returns that same object, which is why the cast back to Settings holds; every caller
        /// shares this one instance and its in-memory values.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        // Plane viewer
        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public int ScalePercent
        {
            // The indexer returns object, so the getter unboxes to int. nameof keeps the key equal
            // to the property name, which ApplicationSettingsBase needs to find the setting's
            // metadata; renaming the property changes the key, so a value saved under the old name
            // is no longer read.
            get => (int)this[nameof(ScalePercent)];
            set => this[nameof(ScalePercent)] = value;
        }

        /// <summary>
        /// Skip is an int here, while Skips further down is a double with the same default; they
        /// are separate keys with separate stored values.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int Skip
        {
            get => (int)this[nameof(Skip)];
            set => this[nameof(Skip)] = value;
        }

        /// <summary>
        /// The default "1.0" is converted to the double 1.0 when no value is stored; SpacingY and
        /// SpacingZ follow the same pattern, so all three start equal.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1.0")]
        public double SpacingX
        {
            get => (double)this[nameof(SpacingX)];
            set => this[nameof(SpacingX)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1.0")]
        public double SpacingY
        {
            get => (double)this[nameof(SpacingY)];
            set => this[nameof(SpacingY)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1.0")]
        public double SpacingZ
        {
            get => (double)this[nameof(SpacingZ)];
            set => this[nameof(SpacingZ)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ApplyOnMouseUp
        {
            get => (bool)this[nameof(ApplyOnMouseUp)];
            set => this[nameof(ApplyOnMouseUp)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string LastFolder
        {
            get => (string)this[nameof(LastFolder)];
            set => this[nameof(LastFolder)] = value;
        }

        // Main window
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Directory
        {
            get => (string)this[nameof(Directory)];
            set => this[nameof(Directory)] = value;
        }

        /// <summary>
        /// Resize is a double defaulting to 100, while ScalePercent above is an int with the same
        /// default; the two are independent keys.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("100")]
        public double Resize
        {
            get => (double)this[nameof(Resize)];
            set => this[nameof(Resize)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public double XYVoxel
        {
            get => (double)this[nameof(XYVoxel)];
            set => this[nameof(XYVoxel)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public double ZVoxel
        {
            get => (double)this[nameof(ZVoxel)];
            set => this[nameof(ZVoxel)] = value;
        }

        /// <summary>
        /// Stored as a double although its default is a whole number, so a caller that needs an
        /// integer count has to convert it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public double Skips
        {
            get => (double)this[nameof(Skips)];
            set => this[nameof(Skips)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("30")]
        public double FOV
        {
            get => (double)this[nameof(FOV)];
            set => this[nameof(FOV)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("10")]
        public double CameraPadding
        {
            get => (double)this[nameof(CameraPadding)];
            set => this[nameof(CameraPadding)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public double GaussianSigma
        {
            get => (double)this[nameof(GaussianSigma)];
            set => this[nameof(GaussianSigma)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("25")]
        public double MovieMakerFPS
        {
            get => (double)this[nameof(MovieMakerFPS)];
            set => this[nameof(MovieMakerFPS)] = value;
        }

        /// <summary>
        /// OpacityMin and OpacityMax default to 0 and 255, and ColourMin and ColourMax below do the
        /// same; each end is stored as its own value, so nothing in this class ties a minimum to
        /// its maximum.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double OpacityMin
        {
            get => (double)this[nameof(OpacityMin)];
            set => this[nameof(OpacityMin)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("255")]
        public double OpacityMax
        {
            get => (double)this[nameof(OpacityMax)];
            set => this[nameof(OpacityMax)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double ColourMin
        {
            get => (double)this[nameof(ColourMin)];
            set => this[nameof(ColourMin)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("255")]
        public double ColourMax
        {
            get => (double)this[nameof(ColourMax)];
            set => this[nameof(ColourMax)] = value;
        }

        /// <summary>
        /// MedianKernel defaults to 3 and is kept as a double; this class puts no range or parity
        /// limit on it.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("3")]
        public double MedianKernel
        {
            get => (double)this[nameof(MedianKernel)];
            set => this[nameof(MedianKernel)] = value;
        }

        /// <summary>
        /// Each bool setting from here down defaults to "False", which converts to false, so these
        /// options start switched off for a new user.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool AutoFrame
        {
            get => (bool)this[nameof(AutoFrame)];
            set => this[nameof(AutoFrame)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Gaussian
        {
            get => (bool)this[nameof(Gaussian)];
            set => this[nameof(Gaussian)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Invert
        {
            get => (bool)this[nameof(Invert)];
            set => this[nameof(Invert)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Normalise
        {
            get => (bool)this[nameof(Normalise)];
            set => this[nameof(Normalise)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Median
        {
            get => (bool)this[nameof(Median)];
            set => this[nameof(Median)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SharpenEdges
        {
            get => (bool)this[nameof(SharpenEdges)];
            set => this[nameof(SharpenEdges)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool MovieMakerFastPreview
        {
            get => (bool)this[nameof(MovieMakerFastPreview)];
            set => this[nameof(MovieMakerFastPreview)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool IgnoreQuality
        {
            get => (bool)this[nameof(IgnoreQuality)];
            set => this[nameof(IgnoreQuality)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool MapColour
        {
            get => (bool)this[nameof(MapColour)];
            set => this[nameof(MapColour)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowOrientationCube
        {
            get => (bool)this[nameof(ShowOrientationCube)];
            set => this[nameof(ShowOrientationCube)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ShowScaleBar
        {
            get => (bool)this[nameof(ShowScaleBar)];
            set => this[nameof(ShowScaleBar)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SaveImagesOnLoad
        {
            get => (bool)this[nameof(SaveImagesOnLoad)];
            set => this[nameof(SaveImagesOnLoad)] = value;
        }

        /// <summary>
        /// The three index settings default to 0, 0 and 1; they are plain ints with no bound here,
        /// so code that uses one to index a list has to check it against that list's size.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int MovieMakerResolutionIndex
        {
            get => (int)this[nameof(MovieMakerResolutionIndex)];
            set => this[nameof(MovieMakerResolutionIndex)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ColourPresetIndex
        {
            get => (int)this[nameof(ColourPresetIndex)];
            set => this[nameof(ColourPresetIndex)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int BackColourIndex
        {
            get => (int)this[nameof(BackColourIndex)];
            set => this[nameof(BackColourIndex)] = value;
        }

        /// <summary>
        /// QualityMoving and QualityStill both default to 3 and are stored independently, so
        /// changing one leaves the other as it was.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("3")]
        public int QualityMoving
        {
            get => (int)this[nameof(QualityMoving)];
            set => this[nameof(QualityMoving)] = value;
        }

        [UserScopedSetting]
        [DefaultSettingValue("3")]
        public int QualityStill
        {
            get => (int)this[nameof(QualityStill)];
            set => this[nameof(QualityStill)] = value;
        }
    }
}
