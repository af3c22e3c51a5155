using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Photoshop
{
   /// <summary>
   /// Thumbnail image resource: reads a fixed header, then turns the rest of the resource data into
   /// a Bitmap.
   /// </summary>
   public class Thumbnail : ImageResource
   {
      private Bitmap m_thumbnailImage;

      public Thumbnail(ImageResource imgRes)
         : base(imgRes)
      {
         using (BinaryReverseReader reader = DataReader)
         {
            // All eight header fields are read in this order even where unused, because the image
            // data starts right after them.
            int imageFormat = reader.ReadInt32();
            int width = reader.ReadInt32();
            int height = reader.ReadInt32();
            int widthBytes = reader.ReadInt32();
            int totalSize = reader.ReadInt32();
            int sizeAfterCompression = reader.ReadInt32();
            short bitsPerPixel = reader.ReadInt16();
            short planes = reader.ReadInt16();

            if (imageFormat == 1)
            {
               // Everything left in the stream is treated as the encoded image.
               byte[] jpegBytes = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
               using (MemoryStream ms = new MemoryStream(jpegBytes))
               using (System.Drawing.Image decoded = System.Drawing.Image.FromStream(ms))
               {
                  // Image.FromStream needs its stream open for the image's lifetime, so the clone
                  // detaches the bitmap before the decoded image and the MemoryStream are disposed.
                  m_thumbnailImage = (Bitmap)decoded.Clone();
               }
            }
            else
            {
               // Unknown image format
               // Don't know how to read this so just present a blank default image.
               m_thumbnailImage = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            }
         }
      }

      public Bitmap Image
      {
         get { return m_thumbnailImage; }
         set { m_thumbnailImage = value; }
      }
   }
}
