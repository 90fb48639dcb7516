/*
 * Supplies 16- and 32-pixel image lists of 134 blank 32-bit bitmaps, a bounds-checked lookup into
 * them, and a conversion of an image into an icon that falls back to a blank 16-pixel icon when
 * the image cannot be converted.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SDImages
{
    // The add-in's image lists; the art is a blank placeholder (index 133 is every window's icon).
    public static class ImageLoader
    {
        private const int _imageCount = 134;

        /// <summary>
        /// Each access builds a new list with new bitmaps.
        /// </summary>
        public static ImageList GetImageList16 { get { return NewImageList(16); } }
        public static ImageList GetImageList32 { get { return NewImageList(32); } }

        public static Image GetImageFromList(ImageList list, int index)
        {
            // A null list or an index outside 0 to Count-1 gives null, e.g. index 134 in a list of
            // 134 images.
            if (list == null || index < 0 || index >= list.Images.Count)
                return null;
            return list.Images[index];
        }

        private static ImageList NewImageList(int size)
        {
            ImageList list = new ImageList();
            list.ColorDepth = ColorDepth.Depth32Bit;
            list.ImageSize = new Size(size, size);
            for (int i = 0; i < _imageCount; i++)
                list.Images.Add(new Bitmap(size, size));
            return list;
        }
    }

    public static class GraphicsHelper
    {
        public static Icon GetIconFromImage(Image image)
        {
            try
            {
                // The icon is made from the bitmap's icon handle.
                using (Bitmap bmp = new Bitmap(image))
                    return Icon.FromHandle(bmp.GetHicon());
            }
            catch (Exception)
            {
                using (Bitmap bmp = new Bitmap(16, 16))
                    return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
