namespace BDWriter
{
    /// <summary>
    /// The six thumbnail places of the motion menu on its 1920x1080 page: three columns, two rows.
    /// </summary>
    public static class MenuCoordinates
    {
        public static readonly int[] xLocation = { 120, 720, 1320, 120, 720, 1320 };
        public static readonly int[] yLocation = { 250, 250, 250, 610, 610, 610 };
        public const int videoWidth = 480;
        public const int videoHeight = 270;
    }
}
