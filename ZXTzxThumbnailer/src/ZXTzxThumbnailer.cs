/*
 * Produces a Windows shell thumbnail for a ZX Spectrum TZX tape image by finding the first block
 * that holds a screen dump and drawing it as a 256×192 bitmap. The shell supplies the file through
 * IInitializeWithStream.Initialize, which only stores the COM stream, so Initialize must be called
 * before GetThumbnail. GetThumbnail reads the whole stream into a byte array via
 * GetStreamContents. It then walks the TZX blocks after the 10-byte header, skipping each by its
 * computed length, until one carries 6144 or 6912 screen bytes. Those bytes are de-interleaved
 * into linear rows, painted pixel by pixel in the attribute colours, and returned as a GDI bitmap
 * handle, or a zero handle when nothing is found.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;



namespace ZXTzxThumbnailer
{
        /// <summary>
        /// COM declaration of the shell's thumbnail interface; because it is IUnknown-based, its
        /// methods and signatures have to stay in the native vtable order.
        /// </summary>
        [Guid("e357fccd-a995-4576-b01f-234630154e96")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComVisible(true)]
        public interface IThumbnailProvider
        {
            /// <summary>
            /// The shell passes the requested edge length in cx and gets the bitmap handle and its
            /// alpha type back through the out parameters.
            /// </summary>
            void GetThumbnail(int cx,
                                  out IntPtr hBitmap,
                                  out WTS_ALPHATYPE bitmapType);

        }
        /// <summary>
        /// Alpha kinds that can be reported with the returned bitmap; GetThumbnail below only ever
        /// reports WTSAT_UNKNOWN.
        /// </summary>
        public enum WTS_ALPHATYPE
        {
            WTSAT_UNKNOWN = 0,
            WTSAT_RGB = 1,
            WTSAT_ARGB = 2
        }
        /// <summary>
        /// COM declaration of the stream initialization interface, also IUnknown-based, through
        /// which the shell hands over the file before asking for a thumbnail.
        /// </summary>
        [Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [ComVisible(true)]
        public interface IInitializeWithStream
        {
            void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, int grfMode);

        }



        /// <summary>
        /// Shell-facing COM class that keeps the stream from Initialize and turns it into a bitmap
        /// in GetThumbnail; with ClassInterfaceType.None, COM clients reach it only through the two
        /// interfaces it implements.
        /// </summary>
        [Guid("81d0c41a-0c2e-4629-88f0-33b0b7e97b8f"), ClassInterface(ClassInterfaceType.None), ProgId("GALLENEX.ZXTzxThumbnailer"), ComVisible(true)]
        public class ThumbnailProvider : IThumbnailProvider, IInitializeWithStream
        {


            /// <summary>
            /// Set by Initialize and read by GetStreamContents; it stays null until the shell
            /// initializes the object.
            /// </summary>
            protected System.Runtime.InteropServices.ComTypes.IStream Stream { get; set; }

            public void Initialize(System.Runtime.InteropServices.ComTypes.IStream stream, int grfMode)
            {
                // Only the reference is kept; nothing is read from the stream until GetThumbnail
                // runs.
                this.Stream = stream;
            }

            /// <summary>
            /// Reads the entire stream into a new array sized from Stat, or returns null when no
            /// stream has been supplied.
            /// </summary>
            protected byte[] GetStreamContents()
            {
                if (Stream == null)
                {
                    return null;
                }
                System.Runtime.InteropServices.ComTypes.STATSTG fileIn;
                // STATFLAG_NONAME tells Stat not to allocate the name string, so only cbSize is
                // used and nothing needs freeing.
                this.Stream.Stat(out fileIn, (int)System.Runtime.InteropServices.ComTypes.STATFLAG.STATFLAG_NONAME);

                byte[] data = new byte[fileIn.cbSize];
                // Unmanaged slot that Read fills with the number of bytes read; it exists only
                // because Read takes a pointer, and the finally frees it even if Read throws.
                IntPtr p = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(UInt64)));

                try
                {
                    this.Stream.Read(data, data.Length, p);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(p);
                }
                return data;

            }
            /// <summary>
            /// Parses the TZX image, finds a screen and renders it; both out parameters are set
            /// first so every early return and the catch leave a zero handle.
            /// </summary>
            public void GetThumbnail(int squareLength, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType)
            {

                hBitmap = System.IntPtr.Zero;
                bitmapType = WTS_ALPHATYPE.WTSAT_UNKNOWN;

                // Spectrum palette indexed by colour number: 0 to 7 are the normal colours at
                // intensity 192 and 8 to 15 the bright ones at 255, each half ordered black, blue,
                // red, magenta, green, cyan, yellow, white.
                var zxColours = new Color[]
    {Color.FromArgb(255, 0, 0, 0),
        Color.FromArgb(255, 0, 0, 192),
        Color.FromArgb(255, 192, 0, 0),
        Color.FromArgb(255, 192, 0, 192),
        Color.FromArgb(255, 0, 192, 0),
        Color.FromArgb(255, 0, 192, 192),
        Color.FromArgb(255, 192, 192, 0),
        Color.FromArgb(255, 192, 192, 192),
        Color.FromArgb(255, 0, 0, 0),
        Color.FromArgb(255, 0, 0, 255),
        Color.FromArgb(255, 255, 0, 0),
        Color.FromArgb(255, 255, 0, 255),
        Color.FromArgb(255, 0, 255, 0),
        Color.FromArgb(255, 0, 255, 255),
        Color.FromArgb(255, 255, 255, 0),
        Color.FromArgb(255, 255, 255, 255) };

                // Any exception from parsing or drawing, such as an index past the end of a
                // truncated file, is swallowed by the empty catch, leaving hBitmap zero.
                try
                {
                    // Holds the screen in Spectrum memory layout, 6144 bitmap bytes then 768
                    // attribute bytes; the 8 spare bytes let block 0x11 copy up to 6919 bytes
                    // without overrunning.
                    byte[] zxScreenBytes = new byte[6920];
                    // Receives the 6144 bitmap bytes reordered into top-to-bottom rows of 32
                    // bytes; only that part of the array is filled and read.
                    byte[] zxScreenBytesRef = new byte[6912];

                    // Spectrum screen resolution; the using disposes the managed bitmap, while the
                    // handle made by GetHbitmap stays valid for the caller.
                    using (Bitmap bmp = new Bitmap(256, 192))
                    {
                        int tzxFileSize;
                        byte[] tzxFile;
                        // Set to 1 by whichever block supplies screen bytes; it ends the block
                        // loop and gates drawing.
                        byte screenFound = 0;

                        // A null result makes the Length read below throw, which the catch
                        // absorbs.
                        tzxFile = GetStreamContents();
                        tzxFileSize = tzxFile.Length;

                        // Set to 1 when a standard header announces a large code block at address
                        // 16384, so the next 0x10 block is taken as a screen even though it is
                        // longer than 6912 bytes.
                        byte stateExpectingheader = 0;

                        // Files under 20 bytes give no thumbnail.
                        if (tzxFileSize < 20)
                        {
                            return;
                        }

                        // Checks two characters of the TZX signature, the Z at offset 0 and the !
                        // at offset 6.
                        if (tzxFile[0] != 'Z' || tzxFile[6] != '!')
                        {
                            return;
                        }

                        int blockID;
                        // Scanning starts after the 10-byte TZX header; currentPointer sits on a
                        // block ID and, after the increment below, on that block's body.
                        int currentPointer = 10;
                        int sectionSize;

                        do
                        {
                            blockID = tzxFile[currentPointer];
                            // Each case measures its offsets from here, the byte after the ID, and
                            // sets sectionSize to the body length to skip.
                            currentPointer++;
                            switch (blockID)
                            {

                                case 0x10:
                                    // Standard speed block: bytes +2 and +3 hold the little-endian
                                    // data length, plus 4 for the pause and length fields. The
                                    // data starts at +4 with a flag byte, so sectionSize - 6 is
                                    // the payload without flag and final checksum; a 6914-byte
                                    // data block gives 6912.
                                    sectionSize = (tzxFile[currentPointer + 2] + (tzxFile[currentPointer + 3] << 8) + 4);

                                    // The previous 0x10 block announced a large code block loading
                                    // at 16384; the first 6912 bytes of this one are taken as the
                                    // screen, since loading there fills screen memory.
                                    if (stateExpectingheader == 1)
                                    {
                                        stateExpectingheader = 0;
                                        if ((sectionSize - 6) > 6912)
                                        {
                                            for (int sectionBytes = 0; sectionBytes < 6912; sectionBytes++)
                                            {
                                                zxScreenBytes[sectionBytes] = tzxFile[currentPointer + 5 + sectionBytes];
                                            }
                                            screenFound = 1;
                                            // Moving currentPointer past the end makes the
                                            // do-while condition false, so continue leaves the
                                            // loop.
                                            currentPointer = tzxFileSize + 1;
                                            continue;

                                        }
                                    }

                                    // A payload of exactly 6144 bytes (bitmap only) or 6912 bytes
                                    // (bitmap and attributes) counts as a screen dump.
                                    if (((sectionSize - 6) == 6144) || ((sectionSize - 6) == 6912))
                                    {
                                        for (int sectionBytes = 0; sectionBytes < (sectionSize - 6); sectionBytes++)
                                        {
                                            zxScreenBytes[sectionBytes] = tzxFile[currentPointer + 5 + sectionBytes];

                                        }
                                        // A bitmap-only block of 6144 bytes has no attributes.
                                        // Filling them with 56 (paper 7, ink 0) draws black on
                                        // white.
                                        if ((sectionSize - 6) == 6144)
                                        {
                                            for (int sectionBytes = 6144; sectionBytes < 6912; sectionBytes++)
                                            {
                                                zxScreenBytes[sectionBytes] = 56;

                                            }
                                        }
                                        screenFound = 1;
                                        currentPointer = tzxFileSize + 1;
                                        continue;

                                    }
                                    else if (((sectionSize - 6) == 17) && (tzxFile[currentPointer + 4] == 0) && (tzxFile[currentPointer + 5] == 3) &&
                                                    (((tzxFile[currentPointer + 19] * 256) + tzxFile[currentPointer + 18]) == 16384) &&
                                                     (((tzxFile[currentPointer + 17] * 256) + tzxFile[currentPointer + 16]) > 6912))
                                    {
                                        // Matched a 17-byte header with flag 0, type 3, start
                                        // address 16384 from +18/+19 and a length above 6912 from
                                        // +16/+17; the next 0x10 block is then handled by the
                                        // branch above.
                                        stateExpectingheader = 1;
                                    }
                                    break;

                                case 0x11:

                                    // Turbo block: a 24-bit data length at +15 to +17 plus an
                                    // 18-byte fixed part; the copy below starts at +21 and runs
                                    // for sectionSize - 21 bytes.
                                    sectionSize = (tzxFile[currentPointer + 15] + (tzxFile[currentPointer + 16] << 8) + (tzxFile[currentPointer + 17] << 16) + 18);

                                    // Accepts 6144 or 6912 to 6919 bytes; bytes past 6912 land
                                    // only in the spare tail of zxScreenBytes, which drawing never
                                    // reads.
                                    if ((sectionSize - 21) == 6144 ||
                                           ((sectionSize - 21) > 6911 && (sectionSize - 21) < 6920))
                                    {

                                        for (int sectionBytes = 0; sectionBytes < (sectionSize - 21); sectionBytes++)
                                        {
                                            zxScreenBytes[sectionBytes] = tzxFile[currentPointer + 21 + sectionBytes];

                                        }
                                        if ((sectionSize - 21) == 6144)
                                        {
                                            for (int sectionBytes = 6144; sectionBytes < 6912; sectionBytes++)
                                            {
                                                zxScreenBytes[sectionBytes] = 56;

                                            }
                                        }
                                        screenFound = 1;
                                        currentPointer = tzxFileSize + 1;
                                    }

                                    // Counts of 6914 and 6146 drop the last two bytes before
                                    // copying; 6914 also matches the range above, so both copies
                                    // run and this one rewrites the same first 6912 bytes.
                                    if ((sectionSize - 21) == 6914 ||
                                      (sectionSize - 21) == 6146)
                                    {
                                        for (int sectionBytes = 0; sectionBytes < (sectionSize - 21 - 2); sectionBytes++)
                                        {
                                            zxScreenBytes[sectionBytes] = tzxFile[currentPointer + 21 + sectionBytes];

                                        }
                                        if ((sectionSize - 21) == 6146)
                                        {
                                            for (int sectionBytes = 6144; sectionBytes < 6912; sectionBytes++)
                                            {
                                                zxScreenBytes[sectionBytes] = 56;

                                            }
                                        }
                                        screenFound = 1;
                                        currentPointer = tzxFileSize + 1;
                                    }
                                    break;

                                // From here on, most cases only skip their block, setting
                                // sectionSize from a fixed body size or from a count or length
                                // read at the start of the body.
                                case 0x12:
                                    sectionSize = 4;
                                    break;

                                case 0x13:
                                    // One count byte followed by two bytes per pulse; 3 pulses
                                    // give 1 + 6 = 7.
                                    sectionSize = 1 + (tzxFile[currentPointer] * 2);
                                    break;
                                case 0x14:
                                    // Pure data block: a 24-bit length at +7 to +9 after a 10-byte
                                    // fixed part, with the payload starting at +10.
                                    sectionSize = (tzxFile[currentPointer + 7] + (tzxFile[currentPointer + 8] << 8) + (tzxFile[currentPointer + 9] << 16) + 10);

                                    if ((sectionSize - 10 == 6144) ||
                                          (sectionSize - 10 == 6912))
                                    {

                                        for (int sectionBytes = 0; sectionBytes < (sectionSize - 10); sectionBytes++)
                                        {

                                            // Each byte is XORed with 0x2E as it is stored, then
                                            // goes through the same drawing path as the other
                                            // blocks.
                                            zxScreenBytes[sectionBytes] = (byte)(tzxFile[currentPointer + 10 + sectionBytes] ^ 0x2E);


                                        }
                                        if ((sectionSize - 10) == 6144)
                                        {
                                            for (int sectionBytes = 6144; sectionBytes < 6912; sectionBytes++)
                                            {
                                                zxScreenBytes[sectionBytes] = 56;

                                            }
                                        }
                                        screenFound = 1;
                                        currentPointer = tzxFileSize + 1;
                                    }

                                    break;
                                case 0x15:
                                    sectionSize = (tzxFile[currentPointer + 5] + (tzxFile[currentPointer + 6] << 8) + (tzxFile[currentPointer + 7] << 16) + 8);
                                    break;
                                case 0x16:
                                case 0x17:
                                case 0x18:
                                case 0x19:
                                    // Blocks 0x16 to 0x19 have a 4-byte little-endian length followed by the
                                    // body. The 24-bit shift means a length with the top bit set
                                    // makes the result negative, and the sectionSize < 1 check
                                    // then stops the scan.
                                    sectionSize = (tzxFile[currentPointer] + (tzxFile[currentPointer + 1] << 8) + (tzxFile[currentPointer + 2] << 16) + (tzxFile[currentPointer + 3] << 24) + 4);
                                    break;
                                case 0x20:
                                    sectionSize = 2;
                                    break;
                                case 0x21:
                                    sectionSize = tzxFile[currentPointer] + 1;
                                    break;
                                case 0x22:
                                    // 999999 marks a block with no body: it passes the sectionSize
                                    // < 1 test and is then reset to 0, so the pointer already
                                    // rests on the next block ID.
                                    sectionSize = 999999;
                                    break;
                                case 0x23:
                                    sectionSize = 2;
                                    break;
                                case 0x24:
                                    sectionSize = 2;
                                    break;
                                case 0x25:
                                    sectionSize = 999999;
                                    break;
                                case 0x26:
                                    sectionSize = (tzxFile[currentPointer] + (tzxFile[currentPointer + 1] << 8)) * 2 + 2;
                                    break;
                                case 0x27:
                                    sectionSize = 999999;
                                    break;
                                case 0x28:
                                    sectionSize = tzxFile[currentPointer] + (tzxFile[currentPointer + 1] << 8) + 2;
                                    break;
                                case 0x2A:
                                    sectionSize = 4;
                                    break;
                                case 0x2B:
                                    sectionSize = 5;
                                    break;
                                case 0x30:
                                    sectionSize = tzxFile[currentPointer] + 1;
                                    break;
                                case 0x31:
                                    sectionSize = tzxFile[currentPointer + 1] + 2;
                                    break;
                                case 0x32:
                                    sectionSize = tzxFile[currentPointer] + (tzxFile[currentPointer + 1] << 8) + 2;
                                    break;
                                case 0x33:
                                    sectionSize = (tzxFile[currentPointer]) * 3 + 1;
                                    break;
                                case 0x34:
                                    sectionSize = 8;
                                    break;
                                case 0x35:
                                    // A 16-byte field comes before the 32-bit length at +16 to
                                    // +19, so the fixed part is 20 bytes.
                                    sectionSize = (tzxFile[currentPointer + 16] + (tzxFile[currentPointer + 17] << 8) + (tzxFile[currentPointer + 18] << 16) + (tzxFile[currentPointer + 19] << 24) + 20);
                                    break;
                                case 0x40:
                                    sectionSize = (tzxFile[currentPointer + 1] + (tzxFile[currentPointer + 2] << 8) + (tzxFile[currentPointer + 3] << 16) + 4);
                                    break;
                                case 0x5A:
                                    sectionSize = 9;
                                    break;
                                case 0x1A:
                                case 0x1B:
                                case 0x1C:
                                case 0x1D:
                                case 0x1E:
                                case 0x1F:
                                case 0x29:
                                case 0x2C:
                                case 0x2D:
                                case 0x2E:
                                case 0x2F:
                                case 0x36:
                                case 0x37:
                                case 0x38:
                                case 0x39:
                                case 0x3A:
                                case 0x3B:
                                case 0x3C:
                                case 0x3D:
                                case 0x3E:
                                case 0x3F:
                                default:
                                    // Unrecognised IDs give 0, which ends the scan with no
                                    // thumbnail.
                                    sectionSize = 0;
                                    break;
                            }
                            // A zero or negative size means the block cannot be skipped, so the
                            // method returns with hBitmap still zero.
                            if (sectionSize < 1)
                            {
                                return;
                            }

                            if (sectionSize == 999999)
                            {
                                sectionSize = 0;
                            }
                            // For 0x11 and 0x14 screen blocks this still adds the size, but the
                            // pointer has already been pushed past the end.
                            currentPointer = currentPointer + sectionSize;

                            // Stops once a screen has been copied; the 0x11 and 0x14 cases arrive
                            // here instead of using continue.
                            if (screenFound == 1)
                            {
                                break;

                            }
                        } while (currentPointer < tzxFileSize);
                        if (screenFound == 1)
                        {
                            int countZX = 0;
                            // Undoes the Spectrum screen interleave: the 6144 bytes form three
                            // 2048-byte thirds, and inside a third the pixel line l of character
                            // row r starts at r*32 + l*256. i1 picks the third, i2 the character
                            // row and i3 steps by 256 through that row's 8 lines.
                            for (int i1 = 0; i1 <= 2; i1++)
                            {

                                for (int i2 = 0; i2 <= 7; i2++)
                                {
                                    for (int i3 = (2048 * i1) + (i2 * 32); i3 <= 2048 * (i1 + 1) - 1; i3 = i3 + 256)
                                    {
                                        for (int pixPosition = 0; pixPosition <= 31; pixPosition++)
                                        {
                                            zxScreenBytesRef[countZX] = zxScreenBytes[i3 + pixPosition];
                                            countZX++;
                                        }
                                    }
                                }
                            }
                            // countZX now indexes the reordered bytes, one per 8-pixel cell,
                            // advancing together with x.
                            countZX = 0;
                            int xx = 0;
                            int ink = 0;
                            int paper = 0;
                            for (int y = 0; y <= 191; y++)
                            {

                                for (int x = 0; x <= 31; x++, countZX++)
                                {
                                    int bright = 0;
                                    // Each 8×8 cell shares one attribute byte; row y uses
                                    // attribute row y / 8, so rows 0 to 7 all read from offsets
                                    // 6144 to 6175.
                                    var zxColourCode = zxScreenBytes[6144 + (y / 8) * 32 + x];
                                    // Bit 7 is cleared and plays no part in the colours.
                                    if ((zxColourCode & 0x80) != 0)
                                    {
                                        zxColourCode -= 0x80;
                                    }
                                    // Bit 6 picks the bright half of the palette by adding 8 to
                                    // both ink and paper.
                                    if ((zxColourCode & 0x40) != 0)
                                    {
                                        zxColourCode -= 0x40;
                                        bright = 8;
                                    }
                                    // Bits 3 to 5 give paper and bits 0 to 2 ink. Example: 0x4F is
                                    // 79; clearing bit 6 leaves 15, so paper 1 and ink 7, which
                                    // bright turns into 9 and 15, bright blue paper under bright
                                    // white ink.
                                    paper = zxColourCode / 8;
                                    ink = zxColourCode - (paper * 8) + bright;
                                    paper = paper + bright;
                                    xx = x * 8;
                                    // Cells that are all paper (0x00) or all ink (0xff) are filled
                                    // directly, and continue moves on to the next cell.
                                    switch (zxScreenBytesRef[countZX])
                                    {
                                        case 0x00:
                                            for (int i = 0; i <= 7; i++)
                                            {
                                                bmp.SetPixel(xx + i, y, zxColours[paper]);
                                            }
                                            continue;
                                        case 0xff:
                                            for (int i = 0; i <= 7; i++)
                                            {
                                                bmp.SetPixel(xx + i, y, zxColours[ink]);
                                            }
                                            continue;
                                        default:
                                            for (byte i = 0; i <= 7; i++)
                                            {
                                                // z is the mask for bit i; bit 7 is the leftmost
                                                // pixel of the cell, hence the position xx + 7 - i.
                                                var z = (byte)Math.Pow(2, i);

                                                if ((zxScreenBytesRef[countZX] & z) == z)
                                                    bmp.SetPixel(xx + 7 - i, y, zxColours[ink]);
                                                else
                                                    bmp.SetPixel(xx + 7 - i, y, zxColours[paper]);

                                            }
                                            break;




                                    }

                                }

                            }

                            // GetHbitmap creates a separate GDI bitmap that the caller receives,
                            // so it outlives the disposal of bmp; bitmapType stays WTSAT_UNKNOWN,
                            // and without a screen hBitmap stays zero.
                            hBitmap = bmp.GetHbitmap();


                        }






                    }
                }
                catch
                {

                }




            }
        }
}
