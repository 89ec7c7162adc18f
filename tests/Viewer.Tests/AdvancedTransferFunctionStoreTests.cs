/*
 * Checks the advanced transfer-function preset store against a throwaway settings folder. xUnit
 * builds a fresh instance for each test, so every test gets its own uniquely named folder, which
 * Dispose deletes afterwards, and starts with no saved presets. The tests save presets and read
 * them back with LoadAll. They expect loading to clamp scalars to 0..255 and opacities to 0..1,
 * sort points by scalar, skip files that are not valid JSON, and match names with surrounding
 * spaces trimmed. They also expect blank names to be rejected, and check Normalize on its own with
 * a one-point opacity list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using _3D_Viewer_V2;
using Xunit;

namespace Viewer.Tests
{
    /// <summary>
    /// The store writes under the application-data folder, which .NET takes on Linux from
    /// XDG_CONFIG_HOME; each test points it at a temporary folder of its own.
    /// </summary>
    [Collection("AppData")]
    public sealed class AdvancedTransferFunctionStoreTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "viewer-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the value from before
        /// the constructor overwrites it; Dispose puts it back for later tests and the rest of the
        /// process.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public AdvancedTransferFunctionStoreTests()
        {
            Directory.CreateDirectory(_root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
            Directory.Delete(_root, true);
        }

        [Fact]
        public void SavedPresetLoadsBackClampedAndSortedAndCanBeDeleted()
        {
            // The points are out of order and out of range. Opacity scalars 300, -5, 100 with
            // opacities 2, -1, 0.5 should load as scalars 0, 100, 255 with opacities 0, 0.5, 1,
            // and colour scalar 400 should load as 255, after 10.
            var preset = new AdvancedTransferFunctionPreset
            {
                Name = "Bone",
                OpacityPoints = new List<TransferOpacityPoint>
                {
                    new TransferOpacityPoint { Scalar = 300, Opacity = 2 },
                    new TransferOpacityPoint { Scalar = -5, Opacity = -1 },
                    new TransferOpacityPoint { Scalar = 100, Opacity = 0.5 },
                },
                ColorPoints = new List<TransferColorPoint>
                {
                    new TransferColorPoint { Scalar = 400, R = 255 },
                    new TransferColorPoint { Scalar = 10, G = 7 },
                },
            };

            AdvancedTransferFunctionStore.Save(preset);

            var loaded = Assert.Single(AdvancedTransferFunctionStore.LoadAll());
            Assert.Equal("Bone", loaded.Name);
            Assert.Equal(new[] { 0.0, 100, 255 }, loaded.OpacityPoints.Select(p => p.Scalar));
            Assert.Equal(new[] { 0.0, 0.5, 1 }, loaded.OpacityPoints.Select(p => p.Opacity));
            Assert.Equal(new[] { 10.0, 255 }, loaded.ColorPoints.Select(p => p.Scalar));
            // G = 7 was set on the scalar-10 point, which was listed second; finding it first
            // shows that each colour's components move with its scalar when sorted.
            Assert.Equal(7, loaded.ColorPoints[0].G);
            // Spaces around the name are expected to be ignored when looking a preset up.
            Assert.True(AdvancedTransferFunctionStore.Exists(" Bone "));

            AdvancedTransferFunctionStore.Delete("Bone");

            Assert.False(AdvancedTransferFunctionStore.Exists("Bone"));
            Assert.Empty(AdvancedTransferFunctionStore.LoadAll());
        }

        [Fact]
        public void SaveWithBlankNameThrows()
        {
            var preset = new AdvancedTransferFunctionPreset { Name = "   " };

            Assert.Throws<InvalidOperationException>(() => AdvancedTransferFunctionStore.Save(preset));
        }

        [Fact]
        public void LoadAllSkipsFileThatIsNotValidJson()
        {
            AdvancedTransferFunctionStore.Save(new AdvancedTransferFunctionPreset { Name = "Good" });
            // This file is written straight into the store's folder beside the saved preset, so
            // LoadAll must pass over it and still return only Good.
            File.WriteAllText(Path.Combine(AdvancedTransferFunctionStore.FolderPath, "broken.json"), "{ not json");

            var loaded = Assert.Single(AdvancedTransferFunctionStore.LoadAll());
            Assert.Equal("Good", loaded.Name);
        }

        [Fact]
        public void NormalizeReplacesSinglePointWithDefaultRamp()
        {
            var preset = new AdvancedTransferFunctionPreset
            {
                OpacityPoints = new List<TransferOpacityPoint> { new TransferOpacityPoint { Scalar = 100, Opacity = 0.3 } },
            };

            // A single opacity point is expected to be dropped and replaced by the ramp 0 → 0, 255
            // → 1.
            preset.Normalize();

            Assert.Equal(new[] { 0.0, 255 }, preset.OpacityPoints.Select(p => p.Scalar));
            Assert.Equal(new[] { 0.0, 1 }, preset.OpacityPoints.Select(p => p.Opacity));
        }
    }
}
