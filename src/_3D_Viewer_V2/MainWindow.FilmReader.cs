/*
 * Reads a saved film file of camera stamps as JSON and rebuilds each stamp for the model now
 * loaded. Camera positions, focal points and crop planes are stored relative to the file's own
 * modelBounds, so each is passed with those bounds and newBounds to DenormalizeVec or
 * DenormalizeValue. Other settings are copied as stored. A missing numeric or boolean field, or an
 * axis name that matches no StampRotationAxis member, throws, so no partial list is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Markup;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.Windows.Shared;

namespace _3D_Viewer_V2
{
    public partial class MainWindow : ChromelessWindow, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Both bounds arrays need at least six entries, laid out as x pair at 0–1, y pair at 2–3
        /// and z pair at 4–5, matching the per-axis indexes used for the crop values below.
        /// </summary>
        public List<Stamp> LoadIndiFilm(string path, double[] newBounds)
        {
            string json = File.ReadAllText(path);

            // Deserializing to dynamic defers every member lookup below to run time, so a
            // misspelled JSON key fails only when it is read.
            dynamic stampFile = JsonConvert.DeserializeObject<dynamic>(json);

            // The file must hold modelBounds as a JSON array.
            double[] oldBounds = ((JArray)stampFile.modelBounds).ToObject<double[]>();

            List<Stamp> stamps = new List<Stamp>();

            // Stamps keep the order they have in the file.
            foreach (var stamp in (IEnumerable<dynamic>)stampFile.stamps)
            {
                // The stored "timestamp" value becomes Timestamp, and the view-up vector is kept
                // unscaled because it is a direction, not a position. A rotation axis name is
                // matched without regard to case.
                stamps.Add(new Stamp
                {
                    Label = (string)stamp.label,
                    Timestamp = (double)stamp.timestamp,
                    RotationAxis = (StampRotationAxis)Enum.Parse(typeof(StampRotationAxis), (string)stamp.rotationAxis, true),
                    RotationDegrees = (double)stamp.rotationDegrees,
                    CameraPosition = DenormalizeVec(((JArray)stamp.camera.position).ToObject<double[]>(), oldBounds, newBounds),
                    CameraFocalPoint = DenormalizeVec(((JArray)stamp.camera.focalPoint).ToObject<double[]>(), oldBounds, newBounds),
                    CameraViewUp = ((JArray)stamp.camera.viewUp).ToObject<double[]>(),
                    ViewAngle = (double)stamp.camera.viewAngle,
                    CropX1 = DenormalizeValue((double)stamp.crop.x1, oldBounds[0], oldBounds[1], newBounds[0], newBounds[1]),
                    CropX2 = DenormalizeValue((double)stamp.crop.x2, oldBounds[0], oldBounds[1], newBounds[0], newBounds[1]),
                    CropY1 = DenormalizeValue((double)stamp.crop.y1, oldBounds[2], oldBounds[3], newBounds[2], newBounds[3]),
                    CropY2 = DenormalizeValue((double)stamp.crop.y2, oldBounds[2], oldBounds[3], newBounds[2], newBounds[3]),
                    CropZ1 = DenormalizeValue((double)stamp.crop.z1, oldBounds[4], oldBounds[5], newBounds[4], newBounds[5]),
                    CropZ2 = DenormalizeValue((double)stamp.crop.z2, oldBounds[4], oldBounds[5], newBounds[4], newBounds[5]),
                    LightingEnabled = (bool)stamp.lighting.enabled,
                    Ambient = (double)stamp.lighting.ambient,
                    Diffuse = (double)stamp.lighting.diffuse,
                    Specular = (double)stamp.lighting.specular,
                    SpecularPower = (double)stamp.lighting.specularPower
                });
            }

            // An empty stamps array yields an empty list.
            return stamps;
        }
    }
}
