using System.Drawing;
using System.Windows.Forms;

namespace CyteRix.Properties
{
    /// <summary>
    /// The library's images. There are no image files, so each is a blank placeholder of the
    /// size the controls draw it at; the check box images are drawn. Each call gives a new image,
    /// which the caller may dispose.
    /// </summary>
    public static class Resources
    {
        public static Bitmap cross { get { return blank(16); } }
        public static Bitmap network_drive { get { return blank(16); } }
        public static Bitmap fileicon { get { return blank(16); } }
        public static Icon fileIcon32 { get { return Icon.FromHandle(blank(32).GetHicon()); } }
        public static Bitmap pauseIcon { get { return blank(16); } }
        public static Bitmap playIcon { get { return blank(16); } }
        public static Bitmap stopIcon { get { return blank(16); } }
        public static Bitmap arrowSpinner { get { return blank(16); } }

        public static Bitmap blank(int side)
        {
            return new Bitmap(side, side);
        }

        /// <summary>
        /// Fills a designer image list one image at a time (Mono cannot read or write image list
        /// streams): count blank images, whose names the designer code then sets.
        /// </summary>
        public static void addBlankImages(ImageList imageList, int count)
        {
            for (int i = 0; i < count; i++)
            {
                imageList.Images.Add(blank(imageList.ImageSize.Width));
            }
        }

        /// <summary>
        /// The check box images of the trees, in their designer order: Unchecked, Checked,
        /// Intermediate and an empty one.
        /// </summary>
        public static void addStateImages(ImageList imageList)
        {
            for (int i = 0; i < 3; i++)
            {
                Bitmap box = blank(16);
                using (Graphics g = Graphics.FromImage(box))
                {
                    ControlPaint.DrawCheckBox(g, 1, 1, 13, 13, (i == 1 ? ButtonState.Checked : ButtonState.Normal) | ButtonState.Flat);
                    if (i == 2)
                    {
                        g.FillRectangle(SystemBrushes.ControlText, 4, 4, 7, 7);
                    }
                }
                imageList.Images.Add(box);
            }
            imageList.Images.Add(blank(16));
        }
    }
}
