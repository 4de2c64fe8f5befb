/*
 * Builds .z80 snapshots in memory and checks that Program.Render draws the screen at the start of
 * their memory. Version 1 puts 16384 bytes of memory, compressed or stored, after a 30-byte
 * header. Versions 2 and 3 put numbered pages after a longer header, and with no page 8 the
 * picture must be all red.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ThumbnailHost;
using Xunit;

namespace ThumbnailTests
{
    public class Z80Tests
    {
        // The .z80 compression: a run of five or more equal bytes becomes ED ED count byte.
        static byte[] Compress(byte[] data)
        {
            var packed = new List<byte>();
            for (int i = 0, run; i < data.Length; i += run)
            {
                // A run stops at the end of the data, at 255 so that the count fits in one byte,
                // or at the first different byte. Eight zeros pack to ED ED 08 00, while four
                // equal bytes are copied as they are.
                for (run = 1; i + run < data.Length && run < 255 && data[i + run] == data[i]; run++) { }
                packed.AddRange(run >= 5 ? new byte[] { 0xED, 0xED, (byte)run, data[i] } : data.Skip(i).Take(run));
            }
            return packed.ToArray();
        }

        static byte[] Version1(int pc, bool compressed, byte[] memory)
        {
            var header = new byte[30];
            // The PC goes in bytes 6 and 7, low byte first; a non-zero PC marks version 1, and
            // 0x8000 has a zero low byte, so only a check of both bytes finds it.
            header[6] = (byte)pc;
            header[7] = (byte)(pc >> 8);
            // Setting bit 5 of byte 12 marks the memory as compressed.
            header[12] = (byte)(compressed ? 32 : 0);
            return header.Concat(compressed ? Compress(memory) : memory).ToArray();
        }

        // Version 2 or 3: PC 0 and an extended header of 23, 54 or 55 bytes, then the memory pages.
        static byte[] Version2(int extendedLength, params byte[][] pages)
        {
            var header = new byte[32 + extendedLength];
            // Only the low byte of the length at bytes 30 and 31 is set, which is enough for 23,
            // 54 and 55; the PC at bytes 6 and 7 stays 0.
            header[30] = (byte)extendedLength;
            return header.Concat(pages.SelectMany(p => p)).ToArray();
        }

        // A page: its compressed length, or FFFF with 16384 bytes stored as they are.
        static byte[] Page(byte number, byte[] memory, bool compressed)
        {
            var data = compressed ? Compress(memory) : memory;
            int length = compressed ? data.Length : 0xFFFF;
            return new[] { (byte)length, (byte)(length >> 8), number }.Concat(data).ToArray();
        }

        static byte[] Memory(byte[] screen)
        {
            // Pads the 6912-byte screen with zeros to the 16384 bytes of one page.
            return screen.Concat(new byte[16384 - 6912]).ToArray();
        }

        [Fact]
        public void CompressedVersion1GivesTheScreen()
        {
            var screen = Screen.Make();
            Screen.AssertShows(screen, Program.Render(".z80", Version1(0x1234, true, Memory(screen))));
        }

        [Fact]
        public void Version1WithPcWhoseLowByteIsZeroGivesTheScreen()
        {
            var screen = Screen.Make();
            Screen.AssertShows(screen, Program.Render(".z80", Version1(0x8000, false, Memory(screen))));
        }

        [Fact]
        public void Version2GivesTheCompressedPage8AfterAnotherPage()
        {
            var screen = Screen.Make();
            // Page 4 comes first as 3 + 16384 stored bytes, so its FFFF length must be read
            // correctly to reach page 8.
            var snapshot = Version2(23, Page(4, new byte[16384], false), Page(8, Memory(screen), true));
            Screen.AssertShows(screen, Program.Render(".z80", snapshot));
        }

        [Fact]
        public void Version3With55ByteHeaderGivesTheStoredPage8()
        {
            var screen = Screen.Make();
            Screen.AssertShows(screen, Program.Render(".z80", Version2(55, Page(8, Memory(screen), false))));
        }

        [Fact]
        public void Version3WithoutPage8IsAllRed()
        {
            // The screen is in page 4 and page 5 is all zero, so neither may be taken for page 8.
            var snapshot = Version2(54, Page(4, Memory(Screen.Make()), true), Page(5, new byte[16384], true));
            Screen.AssertPixels(Enumerable.Repeat(Color.Red.ToArgb(), 256 * 192).ToArray(), Program.Render(".z80", snapshot));
        }
    }
}
