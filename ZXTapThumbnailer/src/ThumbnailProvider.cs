/*
 * Supplies shell thumbnails for tape image files over COM. The host first calls Initialize with
 * the file's stream, then calls GetThumbnail, which reads the whole stream and walks its
 * length-prefixed blocks. If a 6912-byte data block is found, it is decoded as a 256x192 screen
 * image with 8x8 colour cells. Otherwise a stock picture is drawn, listing the header blocks as
 * text. The result is handed back as a GDI bitmap handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Drawing;

namespace ZXTapThumbnailer {
    /// <summary>
    /// Tells the host how to treat the returned bitmap's alpha channel; GetThumbnail always reports
    /// WTSAT_UNKNOWN.
    /// </summary>
    public enum WTS_ALPHATYPE : int {
        WTSAT_UNKNOWN = 0,
        WTSAT_RGB = 1,
        WTSAT_ARGB = 2,
    }

    /// <summary>
    /// The GUID must match the shell's interface ID exactly, or the host cannot query this
    /// interface.
    /// </summary>
    [Guid("e357fccd-a995-4576-b01f-234630154e96")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IThumbnailProvider {
        /// <summary>
        /// The implementation ignores cx and always returns a 256x192 bitmap.
        /// </summary>
        void GetThumbnail(int cx, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType);
    }

    /// <summary>
    /// The host calls this before GetThumbnail to hand over the file as a COM stream.
    /// </summary>
    [Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IInitializeWithStream {
        void Initialize(IStream stream, int grfMode);
    }
}
namespace ZXTapThumbnailer {
    /// <summary>
    /// Initialize must run before GetThumbnail. Without it, Stream stays null, GetStreamContents
    /// returns null, and the exception that follows is swallowed, leaving no bitmap.
    /// </summary>
    [Guid("E7A3C016-F6DF-423B-A6D3-58066D7C6194")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("GALLENEX.ZXTapThumbnailer")]
    [ComVisible(true)]
    public class ThumbnailProvider: IThumbnailProvider, IInitializeWithStream {

        protected IStream Stream { get; set; }

        public void Initialize(IStream stream, int grfMode) {
            Stream = stream;
        }

        /// <summary>
        /// Reads the whole stream into one array sized from Stat. Returns null when Initialize was
        /// never called.
        /// </summary>
        protected byte[] GetStreamContents() {
            System.Runtime.InteropServices.ComTypes.STATSTG stat;
            int bytes;
            byte[] buffer;
            IntPtr pNumberOfBytesRead;

            if (this.Stream == null)
                return null;

            // Flag 1 (STATFLAG_NONAME) asks Stat not to allocate the element name, which is not
            // needed here.
            Stream.Stat(out stat, 1);
            bytes = (int)stat.cbSize;
            buffer = new byte[bytes];
            // IStream.Read writes the byte count into unmanaged memory, so space for it is
            // allocated here and released in the finally block. The count itself is not read.
            pNumberOfBytesRead = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(typeof(ulong)));

            try {
                Stream.Read(buffer, buffer.Length, pNumberOfBytesRead);
            } finally {
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pNumberOfBytesRead);
            }
            return buffer;
        }

        /// <summary>
        /// Scans the blocks to either copy a screen block or build header text, then renders one of
        /// the two pictures into a fixed 256x192 bitmap.
        /// </summary>
        public void GetThumbnail(int squareLength, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType) {
            hBitmap = IntPtr.Zero;
            bitmapType = WTS_ALPHATYPE.WTSAT_UNKNOWN;
            // Entries 0-7 are the normal colours at intensity 0xC0, and 8-15 the same colours at
            // 0xFF. The index is the colour number plus 8 when bright, so bright red is 2+8=10.
            Color[] colors = new Color[16];
            colors[0] = Color.FromArgb(255, 0x00, 0x00, 0x00);
            colors[1] = Color.FromArgb(255, 0x00, 0x00, 0xC0);
            colors[2] = Color.FromArgb(255, 0xC0, 0x00, 0x00);
            colors[3] = Color.FromArgb(255, 0xC0, 0x00, 0xC0);
            colors[4] = Color.FromArgb(255, 0x00, 0xC0, 0x00);
            colors[5] = Color.FromArgb(255, 0x00, 0xC0, 0xC0);
            colors[6] = Color.FromArgb(255, 0xC0, 0xC0, 0x00);
            colors[7] = Color.FromArgb(255, 0xC0, 0xC0, 0xC0);
            colors[8] = Color.FromArgb(255, 0x00, 0x00, 0x00);
            colors[9] = Color.FromArgb(255, 0x00, 0x00, 0xFF);
            colors[10] = Color.FromArgb(255, 0xFF, 0x00, 0x00);
            colors[11] = Color.FromArgb(255, 0xFF, 0x00, 0xFF);
            colors[12] = Color.FromArgb(255, 0x00, 0xFF, 0x00);
            colors[13] = Color.FromArgb(255, 0x00, 0xFF, 0xFF);
            colors[14] = Color.FromArgb(255, 0xFF, 0xFF, 0x00);
            colors[15] = Color.FromArgb(255, 0xFF, 0xFF, 0xFF);

            try {
                using(Bitmap bmp = new Bitmap(256, 192)) {
                    int tapFileSize;
                    byte[] tapFile;
                    // scr holds the raw 6144 pixel bytes plus 768 attribute bytes. scrn receives
                    // only the pixel bytes, reordered so that byte line*32+column is in row order.
                    byte[] scr = new byte[6 * 1152];
                    byte[] scrn = new byte[6 * 1152];
                    tapFile = GetStreamContents();
                    tapFileSize = tapFile.Length;
                    int j, k, l, headerMode = 0, m, n;
                    string headerStr = "";
                    j = 0;

                    // header handler
                    do {
                        // store current position
                        k = j;
                        // next header is next 2 bytes from current position (little-endian)
                        l = (tapFile[j + 1] * 256 + tapFile[j]) - 2;

                        // handle new block mode
                        if (tapFile[j + 2] == 0xFF && l == 6912) {
                            // The block length counts the flag byte and one trailing byte besides
                            // the payload, so l is 6912 and the payload starts at j+3.
                            for (m = 0; m < 6912; m++) {
                                scr[m] = tapFile[j + 3 + m];
                            }
                            // Scanning stops at the first screen block, so later blocks and
                            // headers are never examined.
                            headerMode = 1;
                            break;
                        } else if (tapFile[j + 2] == 0x00) {
                            // Byte j+3 selects the label. An unknown type gets no label, but its
                            // name is still appended.
                            switch (tapFile[j + 3]) {
                                case 0x00:
                                    headerStr += "Program: ";
                                    break;
                                case 0x01:
                                    headerStr += "Data: ";
                                    break;
                                case 0x02:
                                    headerStr += "Chars: ";
                                    break;
                                case 0x03:
                                    headerStr += "Code (S:";
                                    // Values are little-endian: n is the length at j+14, m the
                                    // start at j+16. Bytes 00 1B 00 40 give "Code
                                    // (S:16384,L:6912): ".
                                    n = (tapFile[j + 15] * 256 + tapFile[j + 14]);
                                    m = (tapFile[j + 17] * 256 + tapFile[j + 16]);
                                    headerStr += Convert.ToString(m) + ",L:" + Convert.ToString(n) +"): ";
                                    break;
                            }
                            // Ten name bytes at j+4..j+13 are cast straight to chars.
                            for (n = 0; n < 10; n++) {
                                headerStr += (char)(tapFile[j + 4 + n]);
                            }
                            headerStr += "\r\n";
                        }
                        // next header offset = current position + len of block + 2 bytes header len + 2 bytes block len
                        j = k + l + 4;
                    } while (j < tapFileSize);

                    // graphics mode handler
                    if (headerMode == 1) {
                        j = 0;
                        for (k = 0; k <= 2; k++) {
                            for (l = 0; l <= 7; l++) {
                                for (m = 2048 * k + l * 32; m <= 2048 * (k + 1) - 1; m += 256) {
                                    for (n = 0; n <= 31; n++) {
                                        scrn[j] = scr[m + n];
                                        j++;
                                    }
                                }
                            }
                        }

                        // z advances once per column, so it always equals line*32+column and
                        // indexes the reordered scrn.
                        int z = 0;
                        int col = 0, ink = 0, paper = 0, bright;
                        byte currentByte;
                        for (int line = 0; line <= 191; line++) {
                            for (int column = 0; column <= 31; z++, column++) {
                                bright = 0;
                                // Attributes are stored linearly, one per 8x8 cell, so they are
                                // read from scr at 6144 + (line/8)*32 + column.
                                currentByte = scr[6144 + line / 8 * 32 + column];
                                // Bit 7 is dropped, and bit 6 adds 8 to both colour indexes.
                                if ((currentByte & 128) != 0)
                                    currentByte -= 128;
                                if ((currentByte & 64) != 0) {
                                    currentByte -= 64;
                                    bright = 8;
                                }

                                // Paper is bits 3-5 and ink bits 0-2. Attribute 0x4E gives bright,
                                // paper 1+8=9, and ink 6+8=14.
                                paper = currentByte / 8;
                                ink = currentByte - paper * 8 + bright;
                                paper = paper + bright;
                                col = column * 8;
                                // Bytes 0 and 255 fill all eight pixels with one colour. For other
                                // values each bit is tested, and bit 7 is the leftmost pixel,
                                // hence col + (7 - bit).
                                switch (scrn[z]) {
                                    case 0: {
                                            for (int m2 = 0; m2 <= 7; m2++) {
                                                bmp.SetPixel(col + m2, line, colors[paper]);
                                            }
                                            break;
                                        }
                                    case 255: {
                                            for (int m2 = 0; m2 <= 7; m2++) {
                                                bmp.SetPixel(col + m2, line, colors[ink]);
                                            }
                                            break;
                                        }
                                    default: {
                                            byte bit;
                                            for (bit = 0; bit <= 7; bit++) {
                                                byte mask = (byte)Math.Pow(2, bit);
                                                if ((scrn[z] & mask) == mask)
                                                    bmp.SetPixel(col + (7 - bit), line, colors[ink]);
                                                else
                                                    bmp.SetPixel(col + (7 - bit), line, colors[paper]);
                                            }
                                            break;
                                        }
                                }
                            }
                        }
                        // GetHbitmap creates a separate GDI handle that outlives the disposed
                        // Bitmap; it passes to the caller through hBitmap.
                        hBitmap = bmp.GetHbitmap();
                    } else {
                        // Fallback picture: a black background with four 25-pixel stripes whose
                        // ends extend past the canvas and are clipped, then the header text at
                        // (4,4).
                        using(Graphics g = Graphics.FromImage(bmp)) {
                            g.Clear(Color.Black);
                            Pen redPen = new Pen(Color.FromArgb(255, 255, 0, 0), 25.0f);
                            Pen greenPen = new Pen(Color.FromArgb(255, 0, 255, 0), 25.0f);
                            Pen yellowPen = new Pen(Color.FromArgb(255, 255, 255, 0), 25.0f);
                            Pen cyanPen = new Pen(Color.FromArgb(255, 0, 255, 255), 25.0f);
                            g.DrawLine(cyanPen, 222, 201, 275, 160);
                            g.DrawLine(greenPen, 191, 201, 275, 127);
                            g.DrawLine(yellowPen, 160, 201, 275, 94);
                            g.DrawLine(redPen, 129, 201, 275, 61);
                            Font fnt = new Font("Arial", 10);
                            g.DrawString(headerStr, fnt, Brushes.White, 4, 4);
                            // The handle is taken before the pens and font are disposed, so the
                            // picture is complete when it is captured.
                            hBitmap = bmp.GetHbitmap();
                            redPen.Dispose();
                            greenPen.Dispose();
                            yellowPen.Dispose();
                            cyanPen.Dispose();
                            fnt.Dispose();
                        }
                    }
                }
            } catch {
            }
        }
    }
}
