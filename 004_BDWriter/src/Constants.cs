namespace BDWriter
{
    public static class Constants
    {
        public enum ImageType
        {
            DISK_NAME,
            TITLE_MENU,
            DURATION
        }

        /// <summary>
        /// SAVE writes the pictures into a folder, GET hands them back to the caller.
        /// </summary>
        public enum ManipulationMode
        {
            SAVE,
            GET
        }
    }
}
