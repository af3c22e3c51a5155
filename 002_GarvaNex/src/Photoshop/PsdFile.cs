using System;
using System.Drawing;
using System.IO;
using ImageMagick;

namespace Photoshop
{
    /// <summary>
    /// A Photoshop file read through Magick.NET, which flattens it: CompositImage is the merged
    /// image.
    /// </summary>
    public class PsdFile : IDisposable
    {
        public Bitmap CompositImage { get; private set; }

        public PsdFile(string fileName)
        {
            using (MagickImage image = new MagickImage(fileName))
            using (MemoryStream ms = new MemoryStream(image.ToByteArray(MagickFormat.Png)))
            using (Bitmap b = new Bitmap(ms))
            {
                CompositImage = new Bitmap(b);
            }
        }

        public void Dispose()
        {
            if (CompositImage != null) CompositImage.Dispose();
            CompositImage = null;
        }
    }

    /// <summary>
    /// One image resource block of a Photoshop file: its data, read through DataReader.
    /// </summary>
    public class ImageResource
    {
        public byte[] Data { get; set; }

        public ImageResource(ImageResource imgRes)
        {
            Data = imgRes.Data;
        }

        public BinaryReverseReader DataReader
        {
            get { return new BinaryReverseReader(new MemoryStream(Data)); }
        }
    }

    /// <summary>
    /// Reads the big-endian integers of Photoshop files.
    /// </summary>
    public class BinaryReverseReader : BinaryReader
    {
        public BinaryReverseReader(Stream stream) : base(stream) { }

        public override short ReadInt16()
        {
            byte[] b = ReadBytes(2);
            return (short)((b[0] << 8) | b[1]);
        }

        public override int ReadInt32()
        {
            byte[] b = ReadBytes(4);
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }
    }
}
