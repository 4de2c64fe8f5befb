/*
 * Produces Windows shell thumbnails for .z80 ZX Spectrum snapshot files. The shell hands over the
 * file as a COM stream through Initialize, which only stores it. GetThumbnail then reads the whole
 * stream through GetStreamContents and finds the 6912-byte screen image. In a version 1 snapshot
 * it sits right after the header; in later versions it is in the memory block numbered 8. Any ED
 * ED run-length encoding is expanded, and the interleaved screen bytes are reordered into plain
 * rows. Those rows are painted with their attribute colours into a 256 by 192 bitmap returned as a
 * GDI handle, and any exception yields a zero handle instead.
 */
using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;
using System.IO;
using Microsoft.Win32;

namespace ZXz80Thumbnailer
{
    /// <summary>
    /// Alpha kinds reported with the thumbnail, using the shell's WTS_ALPHATYPE numbering;
    /// GetThumbnail leaves WTSAT_UNKNOWN in place.
    /// </summary>
    public enum WTS_ALPHATYPE
    {
        WTSAT_UNKNOWN = 0,
        WTSAT_RGB = 1,
        WTSAT_ARGB = 2
    }
    [
        ComVisible(true),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("e357fccd-a995-4576-b01f-234630154e96")
    ]
    public interface IThumbnailProvider
    {
        /// <summary>
        /// The shell asks for a thumbnail whose longest side is cx pixels and receives a bitmap
        /// handle plus its alpha kind.
        /// </summary>
        void GetThumbnail(int cx, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType);
    }

    /// <summary>
    /// Lets the shell pass the file as a stream before any thumbnail is requested; the GUID is the
    /// shell's interface ID for stream initialisation.
    /// </summary>
    [
        ComVisible(true),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
        Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f")
    ]
    public interface IInitializeWithStream
    {
        void Initialize(IStream stream, int grfMode);
    }

    /// <summary>
    /// COM class the shell creates by this CLSID. Initialize has to run before GetThumbnail,
    /// because GetThumbnail reads only from the stream that Initialize stores.
    /// </summary>
    [
        ComVisible(true),
        ClassInterface(ClassInterfaceType.None),
        ProgId("GALLENEX.ZXz80Thumbnailer"),
        Guid("446986ae-9faf-4cab-904d-005390a3ae8e")
    ]
    public class ThumbnailProvider : IThumbnailProvider, IInitializeWithStream
    {
        /// <summary>
        /// Set by Initialize and read on each GetThumbnail call; it stays null until Initialize
        /// runs.
        /// </summary>
        protected IStream Stream { get; set; }

        public void Initialize(IStream stream, int grfMode)
        {
            // Only the reference is kept; grfMode is not looked at and nothing is read until
            // GetThumbnail.
            this.Stream = stream;
        }

        /// <summary>
        /// Returns the full stream contents in one array sized from the cbSize reported by Stat, or
        /// null when no stream has been supplied.
        /// </summary>
        protected byte[] GetStreamContents()
        {
            if (this.Stream == null)
            {
                return (null);
            }
            else
            {
                System.Runtime.InteropServices.ComTypes.STATSTG OutputFileInfo;
                this.Stream.Stat(out OutputFileInfo, 1); // STATFLAG_NONAME
                byte[] FileBytes = new byte[OutputFileInfo.cbSize];
                // Read wants a pointer for its bytes-read count, so 8 bytes of COM memory are
                // borrowed and released in the finally block; the count is not read back.
                IntPtr FileBytesRead = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(System.Runtime.InteropServices.Marshal.SizeOf(typeof(UInt64)));
                try
                {
                    this.Stream.Read(FileBytes, FileBytes.Length, FileBytesRead);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeCoTaskMem(FileBytesRead);
                }
                return FileBytes;
            }
        }

        /// <summary>
        /// Always renders the full 256 by 192 screen whatever squareLength asks for, filling it red
        /// when no screen data is found.
        /// </summary>
        public void GetThumbnail(int squareLength, out IntPtr hBitmap, out WTS_ALPHATYPE bitmapType)
        {
            // These defaults are what the caller gets if anything below throws: a zero handle
            // means no thumbnail.
            hBitmap = IntPtr.Zero;
            bitmapType = WTS_ALPHATYPE.WTSAT_UNKNOWN;

            // Indices 0 to 7 are the normal colours at intensity 192, in the Spectrum order black,
            // blue, red, magenta, green, cyan, yellow, white.
            System.Drawing.Color[] Palette = new System.Drawing.Color[16];
            Palette[0] = System.Drawing.Color.FromArgb(255, 0, 0, 0);
            Palette[1] = System.Drawing.Color.FromArgb(255, 0, 0, 192);
            Palette[2] = System.Drawing.Color.FromArgb(255, 192, 0, 0);
            Palette[3] = System.Drawing.Color.FromArgb(255, 192, 0, 192);
            Palette[4] = System.Drawing.Color.FromArgb(255, 0, 192, 0);
            Palette[5] = System.Drawing.Color.FromArgb(255, 0, 192, 192);
            Palette[6] = System.Drawing.Color.FromArgb(255, 192, 192, 0);
            Palette[7] = System.Drawing.Color.FromArgb(255, 192, 192, 192);
            // Indices 8 to 15 repeat the same order at full intensity 255 for the bright
            // attribute; bright black stays black.
            Palette[8] = System.Drawing.Color.FromArgb(255, 0, 0, 0);
            Palette[9] = System.Drawing.Color.FromArgb(255, 0, 0, 255);
            Palette[10] = System.Drawing.Color.FromArgb(255, 255, 0, 0);
            Palette[11] = System.Drawing.Color.FromArgb(255, 255, 0, 255);
            Palette[12] = System.Drawing.Color.FromArgb(255, 0, 255, 0);
            Palette[13] = System.Drawing.Color.FromArgb(255, 0, 255, 255);
            Palette[14] = System.Drawing.Color.FromArgb(255, 255, 255, 0);
            Palette[15] = System.Drawing.Color.FromArgb(255, 255, 255, 255);
 
            try
            {
                using (Bitmap image = new Bitmap(256, 192))
                {
                    // Initialise values
                    byte pFlagData = 0; // whether we have or haven't found the pixel data
                    byte[] z80Bytes; // bytes read from file
                    // Holds 6144 pixel bytes in the screen's memory order, followed by 768
                    // attribute bytes (32 columns by 24 character rows).
                    byte[] pData = new byte[6912]; // an array to hold the .scr pixel and attribute data
                    // Only the first 6144 bytes are used: the pixel bytes reordered so that row y,
                    // column x sits at y * 32 + x.
                    byte[] pDataLayout = new byte[6912]; // an array to hold the laid-out pixel and attribute data
                    // A null result here makes the Length access throw, which the catch turns into
                    // a zero handle.
                    z80Bytes = GetStreamContents();
                    int z80Length = z80Bytes.Length;
                    int curPos = 0, buffCount;

                    // A non-zero program counter in the header marks a version 1 snapshot
                    if (z80Bytes[6] != 0 || z80Bytes[7] != 0)
                    {
                        // if the memory data is compressed
                        if ((z80Bytes[12] & 32) == 32)
                        {
                            // We need to decompress
                            curPos = 30; // the data follows the 30-byte header
                            buffCount = 0;
                            do
                            {
                                // An ED ED n b sequence stands for n copies of b; for example ED
                                // ED 05 00 writes five zero bytes and advances curPos by 4, while
                                // every other byte is copied singly.
                                if ((z80Bytes[curPos] == 0xED) && (z80Bytes[(curPos + 1)] == 0xED)) // compression tag
                                {
                                    int pNoOfTags = z80Bytes[(curPos + 2)];
                                    for (int i = 0; i < pNoOfTags; i++)
                                    {
                                        pData[buffCount] = z80Bytes[(curPos + 3)];
                                        buffCount++;
                                        // This break only leaves the for loop; the tag is still
                                        // consumed, and the do loop then ends because buffCount
                                        // has reached 6912.
                                        if (buffCount >= 6912)
                                        {
                                            break;
                                        }
                                    }
                                    curPos += 4;
                                }
                                else // no compression tag
                                {
                                    pData[buffCount] = z80Bytes[(curPos)];
                                    buffCount++;
                                    curPos++;
                                } // end curPos 

                            } while (buffCount < 6912);
                            // A version 1 snapshot stores memory from address 16384 onward, so its
                            // first 6912 bytes are the screen.
                            pFlagData = 1;
                        }
                        else
                        {
                            // The memory data is stored uncompressed after the header
                            for (int i = 0; i < 6912; i++)
                            {
                                // The screen is the first 6912 bytes after the header when no
                                // compression flag is set.
                                pData[i] = z80Bytes[30 + i];
                            }
                            pFlagData = 1;
                        }


                    }
                    else if (z80Bytes[30] == 23)
                    {
                        // Extended header of 23 bytes: the first memory block starts at 55
                        curPos = 55;
                    }
                    else
                    {
                        // Longer extended header (54 or 55 bytes): the first memory block follows it
                        curPos = 32 + z80Bytes[30];
                    }


                    // Only later-version snapshots reach this point, with curPos on the first
                    // memory block header.
                    if (pFlagData != 1)
                    {
                        // Now we find and load the RAM data
                        int pIDBlockID = 0;
                        int pIDSize = 0;
                        // The loop below ends once page 8 is loaded or curPos reaches the end of
                        // the data; without a page 8, pFlagData stays 0 and the red fill is drawn,
                        // and reading past the array throws into the catch.
                        bool Comp = false;


                        // loop through blocks until we find ram pages
                        do
                        {
                            pIDBlockID = z80Bytes[curPos + 2];
                            // Each block header is a little-endian 16-bit length followed by a
                            // page number; for example the bytes 34 12 08 describe a 0x1234-byte
                            // block for page 8.
                            pIDSize = z80Bytes[(curPos)] + (z80Bytes[(curPos + 1)] * 256);

                            // A length of 0xFFFF marks a block stored uncompressed at its full
                            // 16384 bytes.
                            if (pIDSize == 65535)
                            {
                                pIDSize = 16384;
                                Comp = false;
                            }
                            else
                            {
                                Comp = true;
                            }

                            // Step past the 3-byte header so curPos points at the block data.
                            curPos += 3;

                            // Skip every block except page 8, which holds the screen memory
                            if (pIDBlockID != 0x08)
                            {
                                // Jump over this block's data straight to the next block header.
                                curPos += pIDSize;
                            }
                            else
                            {
                                // This block is compressed
                                if (Comp == true)
                                {
                                    // We need to decompress
                                    buffCount = 0;
                                    do
                                    {
                                        // Same ED ED n b expansion as the version 1 branch,
                                        // stopping once 6912 bytes are filled.
                                        if ((z80Bytes[curPos] == 0xED) && (z80Bytes[(curPos + 1)] == 0xED)) // compression tag
                                        {
                                            int pNoOfTags = z80Bytes[(curPos + 2)];
                                            for (int i = 0; i < pNoOfTags; i++)
                                            {
                                                pData[buffCount] = z80Bytes[(curPos + 3)];
                                                buffCount++;
                                                if (buffCount >= 6912)
                                                {
                                                    break;
                                                }
                                            }
                                            curPos += 4;
                                        }
                                        else // no compression tag
                                        {
                                            pData[buffCount] = z80Bytes[(curPos)];
                                            buffCount++;
                                            curPos++;
                                        } // end curPos 

                                    } while (buffCount < 6912);
                                    pFlagData = 1;
                                }
                                else
                                {
                                    // the block is stored uncompressed
                                    for (int i = 0; i < 6912; i++)
                                    {
                                        // Only the first 6912 of the 16384 bytes are copied, since
                                        // the screen occupies the start of the page.
                                        pData[i] = z80Bytes[curPos + i];
                                    }
                                    pFlagData = 1;
                                }

                            }
                        } while (pFlagData != 1 && curPos < z80Length);
                    }

                    if (pFlagData == 1)
                    {
                        // pCntr is the write index into pDataLayout and runs from 0 to 6143 in
                        // display-row order.
                        int pCntr = 0;
                        int pBtmp = 0;
                        int pC = 0;
                        int pD = 0;

                        // we must reorganise the data back into the displayable file layout
                        for (pBtmp = 0; pBtmp <= 2; pBtmp++)
                        {
                            for (pC = 0; pC <= 7; pC++)
                            {
                                for (pD = (2048 * pBtmp) + (pC * 32); pD <= (2048 * (pBtmp + 1)) - 1; pD += 256)
                                {
                                    for (int pE = 0; pE <= 31; pE++)
                                    {
                                        pDataLayout[pCntr] = pData[pD + pE];
                                        pCntr++;
                                    }
                                }
                            }
                        }

                        // Render the processed image to the bitmap
                        pCntr = 0;

                        int pX = 0;
                        int pInk = 0;
                        int pPaper = 0;
                        int pBright = 0;
                        int y = 0;
                        int pAttMap = 0;
                        for (y = 0; y <= 191; y++)
                        {
                            for (int x = 0; x <= 31; x++)
                            {
                                pBright = 0;
                                // Each 8 by 8 cell shares one attribute byte: row y uses attribute
                                // row y / 8, so y = 13, x = 4 reads pData[6144 + 32 + 4].
                                pAttMap = pData[6144 + (((y / 8) * 32) + x)];
                                // Bit 7 is cleared and plays no part in the colour.
                                if ((pAttMap & 128) != 0)
                                {
                                    pAttMap -= 128;
                                }
                                if ((pAttMap & 64) != 0)
                                {
                                    pAttMap -= 64;
                                    pBright = 8;
                                }
                                // Bits 5 to 3 give paper and bits 2 to 0 give ink, and bright adds
                                // 8 to both. For example, 0x4A has bit 6 set, leaving 10 with
                                // bright 8: paper is 1 + 8 = 9 (bright blue) and ink is 2 + 8 = 10
                                // (bright red).
                                pPaper = pAttMap / 8;
                                pInk = pAttMap - (pPaper * 8) + pBright;
                                pPaper += pBright;
                                pX = x * 8;
                                // A byte of all zeros or all ones paints eight pixels of a single
                                // colour without testing each bit.
                                switch (pDataLayout[pCntr])
                                {
                                    case 0:
                                        for (int pB = 0; pB <= 7; pB++)
                                        {
                                            image.SetPixel(pX + pB, y, Palette[pPaper]);
                                        }
                                        break;
                                    case 255:
                                        for (int pB = 0; pB <= 7; pB++)
                                        {
                                            image.SetPixel(pX + pB, y, Palette[pInk]);
                                        }
                                        break;
                                    default:

                                        for (byte i = 0; i <= 7; i++)
                                        {
                                            // Bit i maps to pixel 7 - i, so the most significant
                                            // bit is the leftmost pixel of the byte.
                                            byte bitwise = (byte)(Math.Pow(2, i));
                                            if ((pDataLayout[pCntr] & bitwise) == bitwise)
                                            {
                                                image.SetPixel(pX + (7 - i), y, Palette[pInk]);
                                            }
                                            else
                                            {
                                                image.SetPixel(pX + (7 - i), y, Palette[pPaper]);
                                            }
                                        }
                                        break;
                                }
                                // One layout byte is consumed per 8-pixel cell, matching the
                                // row-major order written above.
                                pCntr += 1;
                            }
                        }
                    }
                    else
                    {
                        // Fill bitmap with red to show there's been an error
                        using (Graphics g = Graphics.FromImage(image))
                        {
                            // A red fill marks a snapshot in which no screen data was found, as
                            // distinct from the zero handle returned when an exception occurs.
                            g.Clear(System.Drawing.Color.Red);
                        }
                    }
                    // GetHbitmap makes a separate GDI bitmap, so the handle is still valid after
                    // the using block disposes image.
                    hBitmap = image.GetHbitmap();
                }
            }
            catch
            {
                // return no thumbnail
            }

        } // end of GetThumbnail

    } // end of class
} // end of namespace
