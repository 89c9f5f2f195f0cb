/*
 * Describes an image to embed: its source path or URL, size, corner coordinates, type and tray id.
 */
namespace EvdeVik.Entity
{
    public class EmbeddeImage
    {
        public int EmbeddeImageID { get; set; }
        public string Path { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
        public string URL { get; set; }
        public int X1Coordinate { get; set; }
        public int X2Coordinate { get; set; }
        public int Y1Coordinate { get; set; }
        public int Y2Coordinate { get; set; }
        public string Type { get; set; }
        public int TrayID { get; set; }
        /// <summary>
        /// A new instance starts at 400 wide by 600 tall until callers set other sizes.
        /// </summary>
        public EmbeddeImage()
        {
            Width = 400;
            Height = 600;
        }
    }
}
