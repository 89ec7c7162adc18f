/*
 * Defines volume-rendering transfer-function presets, made of opacity and RGB control points keyed
 * by a 0–255 scalar, and stores them as indented JSON files, one per preset, under the user's
 * roaming application-data folder. Loading and saving both run Normalize, so stored and returned
 * presets have sorted, clamped lists of at least two points. Save, Exists and Delete find a file
 * from the sanitized preset name, while LoadAll reads every .json file and takes each name from
 * the file's contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace _3D_Viewer_V2
{
    public sealed class TransferOpacityPoint
    {
        public double Scalar { get; set; }
        public double Opacity { get; set; }
    }

    public sealed class TransferColorPoint
    {
        public double Scalar { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }

        /// <summary>
        /// Derived from the bytes and left out of the JSON; R=255, G=128, B=0 gives "#FF8000".
        /// </summary>
        [JsonIgnore]
        public string Hex => $"#{R:X2}{G:X2}{B:X2}";
    }

    public sealed class AdvancedTransferFunctionPreset
    {
        public string Name { get; set; } = "Custom";
        public List<TransferOpacityPoint> OpacityPoints { get; set; } = new List<TransferOpacityPoint>();
        public List<TransferColorPoint> ColorPoints { get; set; } = new List<TransferColorPoint>();

        /// <summary>
        /// Deep copy: new point objects are built, so edits to the clone's points leave this preset
        /// untouched.
        /// </summary>
        public AdvancedTransferFunctionPreset Clone()
        {
            return new AdvancedTransferFunctionPreset
            {
                Name = Name,
                OpacityPoints = OpacityPoints.ConvertAll(p => new TransferOpacityPoint
                {
                    Scalar = p.Scalar,
                    Opacity = p.Opacity
                }),
                ColorPoints = ColorPoints.ConvertAll(p => new TransferColorPoint
                {
                    Scalar = p.Scalar,
                    R = p.R,
                    G = p.G,
                    B = p.B
                })
            };
        }

        /// <summary>
        /// Mutates in place: null lists become empty, values are clamped, lists are re-sorted by
        /// Scalar, and any list left with fewer than two points is replaced by a default ramp.
        /// </summary>
        public void Normalize()
        {
            if (OpacityPoints == null) OpacityPoints = new List<TransferOpacityPoint>();
            if (ColorPoints == null) ColorPoints = new List<TransferColorPoint>();

            foreach (var p in OpacityPoints)
            {
                // Out-of-range values are pinned, so Scalar 300 becomes 255 and Opacity -0.2
                // becomes 0.
                p.Scalar = Clamp(p.Scalar, 0, 255);
                p.Opacity = Clamp(p.Opacity, 0, 1);
            }

            foreach (var p in ColorPoints)
                p.Scalar = Clamp(p.Scalar, 0, 255);

            // Sorting happens after clamping so pinned points end up at the ends, and OrderBy is
            // stable, so points with equal Scalar keep their relative order.
            OpacityPoints = OpacityPoints.OrderBy(p => p.Scalar).ToList();
            ColorPoints = ColorPoints.OrderBy(p => p.Scalar).ToList();

            // A lone point is discarded rather than extended: one point at Scalar 100, Opacity 0.5
            // becomes the ramp 0→0, 255→1, and colour falls back to black-to-white the same way.
            if (OpacityPoints.Count < 2)
            {
                OpacityPoints.Clear();
                OpacityPoints.Add(new TransferOpacityPoint { Scalar = 0, Opacity = 0 });
                OpacityPoints.Add(new TransferOpacityPoint { Scalar = 255, Opacity = 1 });
            }

            if (ColorPoints.Count < 2)
            {
                ColorPoints.Clear();
                ColorPoints.Add(new TransferColorPoint { Scalar = 0, R = 0, G = 0, B = 0 });
                ColorPoints.Add(new TransferColorPoint { Scalar = 255, R = 255, G = 255, B = 255 });
            }
        }

        private static double Clamp(double v, double lo, double hi) =>
            v < lo ? lo : (v > hi ? hi : v);
    }

    public static class AdvancedTransferFunctionStore
    {
        /// <summary>
        /// Recomputed on each access, and only Save creates the folder.
        /// </summary>
        public static string FolderPath
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(root, "Galsavel Scientific", "3D Viewer V2", "TransferFunctions");
            }
        }

        /// <summary>
        /// Best-effort: a missing folder yields an empty list, and a file that is unreadable,
        /// malformed or holds a JSON null is skipped silently.
        /// </summary>
        public static IReadOnlyList<AdvancedTransferFunctionPreset> LoadAll()
        {
            var list = new List<AdvancedTransferFunctionPreset>();
            try
            {
                if (!Directory.Exists(FolderPath))
                    return list;

                foreach (var file in Directory.GetFiles(FolderPath, "*.json"))
                {
                    try
                    {
                        string json = File.ReadAllText(file);
                        var preset = JsonConvert.DeserializeObject<AdvancedTransferFunctionPreset>(json);
                        if (preset == null) continue;
                        preset.Normalize();
                        list.Add(preset);
                    }
                    catch { }
                }
            }
            catch { }

            // Sorted by Name ignoring case, so two files carrying the same Name both appear.
            return list.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Normalizes the caller's object before checking the name, so even a rejected save leaves
        /// the preset modified, and a later save with the same sanitized name overwrites the
        /// earlier file.
        /// </summary>
        public static void Save(AdvancedTransferFunctionPreset preset)
        {
            if (preset == null) throw new ArgumentNullException(nameof(preset));
            preset.Normalize();

            string name = (preset.Name ?? "").Trim();
            if (string.IsNullOrWhiteSpace(name))
                throw new InvalidOperationException("Enter a preset name first.");

            Directory.CreateDirectory(FolderPath);

            string path = Path.Combine(FolderPath, MakeSafeFileName(name) + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(preset, Formatting.Indented));
        }

        /// <summary>
        /// Trims before sanitizing so the path matches the one Save built for the same name.
        /// </summary>
        public static bool Exists(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            string path = Path.Combine(FolderPath, MakeSafeFileName(name.Trim()) + ".json");
            return File.Exists(path);
        }

        public static void Delete(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            string path = Path.Combine(FolderPath, MakeSafeFileName(name.Trim()) + ".json");
            if (File.Exists(path))
                File.Delete(path);
        }

        /// <summary>
        /// Each character the platform forbids in file names becomes '_', so "Bone/Soft" maps to
        /// "Bone_Soft.json".
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');

            return name.Trim();
        }
    }
}
