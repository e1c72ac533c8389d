/*
 * Draws texts onto transparent 32-bit bitmaps and composes them into menu pages. createBitmap
 * renders each string on a bitmap sized by its image type, then either hands the list back (GET)
 * or saves numbered PNGs (SAVE). createFullBitmap takes caption and duration bitmaps, such as
 * those GET returns, and stacks them eight rows to a 1920x1080 page. Both methods turn any failure
 * into a false result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BDWriter
{
    /// <summary>
    /// Draws the menu's texts, each on a transparent bitmap sized for its type, and lays captions
    /// and durations out as the text menu's pages.
    /// </summary>
    public static class BitmapManager
    {
        /// <summary>
        /// Rows are 100 px apart from y=200, so the eighth row starts at y=900.
        /// </summary>
        private const int TITLES_PER_PAGE = 8;

        /// <summary>
        /// The font height is half the bitmap height in whole pixels: 120/2 gives 60 px for the
        /// disc name, and 80/2 gives 40 px for the other two types. images is replaced only in GET
        /// mode.
        /// </summary>
        public static bool createBitmap(string folder, string[] texts, ref List<Bitmap> images, Constants.ImageType type, Constants.ManipulationMode mode)
        {
            try
            {
                Size size = type == Constants.ImageType.DISK_NAME ? new Size(1600, 120)
                          : type == Constants.ImageType.TITLE_MENU ? new Size(1100, 80)
                          : new Size(300, 80);
                List<Bitmap> drawn = new List<Bitmap>();
                using (Font font = new Font(FontFamily.GenericSansSerif, size.Height / 2, GraphicsUnit.Pixel))
                {
                    foreach (string text in texts)
                    {
                        Bitmap bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
                        using (Graphics graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.Clear(Color.Transparent);
                            // Drawing into a rectangle wraps the text within the bitmap's width
                            // and clips what runs past its height.
                            graphics.DrawString(text, font, Brushes.White, new RectangleF(0, 0, size.Width, size.Height));
                        }
                        drawn.Add(bitmap);
                    }
                }
                // In GET mode the caller receives the bitmaps undisposed and owns them.
                if (mode == Constants.ManipulationMode.GET)
                {
                    images = drawn;
                    return true;
                }
                Directory.CreateDirectory(folder);
                for (int i = 0; i < drawn.Count; i++)
                {
                    // The file name is the lower-cased enum name plus the index, so the second
                    // DURATION text becomes duration_1.png. Each bitmap is disposed once it is
                    // saved.
                    drawn[i].Save(Path.Combine(folder, type.ToString().ToLower() + "_" + i + ".png"), ImageFormat.Png);
                    drawn[i].Dispose();
                }
                return true;
            }
            catch
            {
                // A failure while drawing, creating the folder or saving ends here; files already
                // saved stay on disk.
                return false;
            }
        }

        /// <summary>
        /// Saves one transparent 1920x1080 page for every eight titles: the title's number, its
        /// caption and its duration on a row each. Two-digit numbers get a wider column.
        /// </summary>
        public static bool createFullBitmap(string folder, List<Bitmap> captions, List<Bitmap> durations, bool twoDigitNumbers)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Two-digit numbers such as "10." need a wider number column, so the captions move
                // 50 px to the right.
                int captionX = twoDigitNumbers ? 270 : 220;
                using (Font font = new Font(FontFamily.GenericSansSerif, 40, GraphicsUnit.Pixel))
                {
                    // A new page starts every eight captions: 9 captions give text_menu_0 with
                    // eight rows and text_menu_1 with one.
                    for (int first = 0; first < captions.Count; first += TITLES_PER_PAGE)
                    {
                        using (Bitmap page = new Bitmap(1920, 1080, PixelFormat.Format32bppArgb))
                        {
                            using (Graphics graphics = Graphics.FromImage(page))
                            {
                                graphics.Clear(Color.Transparent);
                                for (int i = first; i < Math.Min(first + TITLES_PER_PAGE, captions.Count); i++)
                                {
                                    // Title 10 is row 1 of page 1, so its y is 200 + 1*100 = 300.
                                    int y = 200 + (i - first) * 100;
                                    // Numbers count on across pages and start from 1, not 0.
                                    graphics.DrawString((i + 1) + ".", font, Brushes.White, 150, y);
                                    // Drawn at full size, a 1100 px caption placed at x 270 ends
                                    // at 1370, which is left of the duration column at 1470.
                                    graphics.DrawImageUnscaled(captions[i], captionX, y);
                                    // durations is read at the same index as captions, so it needs
                                    // at least as many entries; extra durations are ignored.
                                    graphics.DrawImageUnscaled(durations[i], 1470, y);
                                }
                            }
                            page.Save(Path.Combine(folder, "text_menu_" + (first / TITLES_PER_PAGE) + ".png"), ImageFormat.Png);
                        }
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
