namespace _3D_Viewer_V2
{
    /// <summary>
    /// A 2D processing step waiting in a layer's Pending2DProcessings list; the next 3D update
    /// bakes the pending steps into the layer's processed volume and clears the list.
    /// </summary>
    public class Processing
    {
    }

    /// <summary>
    /// A brightness/contrast ramp over the scalar range: from minScalar over span, or down from
    /// maxScalar when inverted.
    /// </summary>
    public struct BrightnessContrast
    {
        public double minScalar;
        public double maxScalar;
        public double span;
        public bool invert;
    }

    /// <summary>
    /// A ramp over the scalar range found from the volume's maximum and minimum: from minScalar
    /// over span, or down from maxScalar when inverted.
    /// </summary>
    public struct FindMaxMinIndex
    {
        public double minScalar;
        public double maxScalar;
        public double span;
        public bool invert;
    }
}
