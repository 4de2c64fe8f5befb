// Stands in for the Windows Shell's thumbnail host (Explorer), which is not on these machines.
// It does the host's part and no more: it picks the provider by the file's extension, hands it
// the file as an IStream, asks for the thumbnail and saves the HBITMAP it returns as a PNG.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace ThumbnailHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("usage: ThumbnailHost INPUT OUTPUT.png");
                return 2;
            }
            Bitmap bitmap;
            try
            {
                bitmap = Render(Path.GetExtension(args[0]), File.ReadAllBytes(args[0]));
            }
            catch (NotSupportedException e)
            {
                Console.WriteLine(e.Message);
                return 2;
            }
            if (bitmap == null)
            {
                Console.WriteLine("no thumbnail");
                return 1;
            }
            bitmap.Save(args[1], ImageFormat.Png);
            Console.WriteLine("{0}: {1}x{2}", args[1], bitmap.Width, bitmap.Height);
            return 0;
        }

        // Creates the provider registered for the extension, makes Explorer's two calls and
        // returns the picture, or null when the provider gives no thumbnail.
        public static Bitmap Render(string extension, byte[] contents)
        {
            IStream stream = new ContentsStream(contents);
            IntPtr hBitmap;
            switch (extension.ToLowerInvariant())
            {
                case ".tap":
                    var tap = new ZXTapThumbnailer.ThumbnailProvider();
                    tap.Initialize(stream, 0);
                    tap.GetThumbnail(256, out hBitmap, out ZXTapThumbnailer.WTS_ALPHATYPE _);
                    break;
                case ".tzx":
                    var tzx = new ZXTzxThumbnailer.ThumbnailProvider();
                    tzx.Initialize(stream, 0);
                    tzx.GetThumbnail(256, out hBitmap, out ZXTzxThumbnailer.WTS_ALPHATYPE _);
                    break;
                case ".z80":
                    var z80 = new ZXz80Thumbnailer.ThumbnailProvider();
                    z80.Initialize(stream, 0);
                    z80.GetThumbnail(256, out hBitmap, out ZXz80Thumbnailer.WTS_ALPHATYPE _);
                    break;
                default:
                    throw new NotSupportedException("no thumbnail provider for '" + extension + "' files");
            }
            return hBitmap == IntPtr.Zero ? null : Image.FromHbitmap(hBitmap);
        }

        // The file's contents as Explorer hands them on. The providers call Stat and Read only.
        class ContentsStream : IStream
        {
            readonly byte[] contents;
            int position;

            public ContentsStream(byte[] contents)
            {
                this.contents = contents;
            }

            public void Stat(out STATSTG pstatstg, int grfStatFlag)
            {
                pstatstg = new STATSTG { cbSize = contents.Length };
            }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                int count = Math.Min(cb, contents.Length - position);
                Array.Copy(contents, position, pv, 0, count);
                position += count;
                if (pcbRead != IntPtr.Zero)
                {
                    Marshal.WriteInt32(pcbRead, count);
                }
            }

            public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
            public void Commit(int grfCommitFlags) { throw new NotSupportedException(); }
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void Revert() { throw new NotSupportedException(); }
            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { throw new NotSupportedException(); }
            public void SetSize(long libNewSize) { throw new NotSupportedException(); }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotSupportedException(); }
            public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
        }
    }
}
