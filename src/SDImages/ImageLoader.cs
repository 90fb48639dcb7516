using System;
using System.Drawing;
using System.Windows.Forms;

namespace SDImages
{
    // skeleton, filled by issue 3
    public static class ImageLoader
    {
        public static ImageList GetImageList16 { get { return new ImageList(); } }
        public static ImageList GetImageList32 { get { return new ImageList(); } }
        public static Image GetImageFromList(ImageList list, int index) { throw new NotImplementedException(); }
    }

    public static class GraphicsHelper
    {
        public static Icon GetIconFromImage(Image image) { throw new NotImplementedException(); }
    }
}
