using System.Drawing;
using System.Linq;
using Xunit;

namespace ThumbnailTests
{
    // A Spectrum screen of a known pattern, and the picture that its bytes call for.
    static class Screen
    {
        // Pixel byte of display line y, column x: whole lines of 0x00 and 0xFF occur, and runs
        // of eight equal bytes, which the .z80 compression packs. Each 8x8 cell has its own
        // attribute, so every ink, paper, bright and flash value occurs.
        public static byte[] Make()
        {
            var screen = new byte[6912];
            for (int y = 0; y < 192; y++)
                for (int x = 0; x < 32; x++)
                    screen[Address(y, x)] = (byte)(y * 3 + x / 8);
            for (int cell = 0; cell < 768; cell++)
                screen[6144 + cell] = (byte)cell;
            return screen;
        }

        static int Address(int y, int x)
        {
            return ((y & 0xC0) << 5) | ((y & 7) << 8) | ((y & 0x38) << 2) | x;
        }

        public static void AssertShows(byte[] screen, Bitmap picture)
        {
            Assert.NotNull(picture);
            var expected = new int[256 * 192];
            for (int y = 0; y < 192; y++)
                for (int x = 0; x < 256; x++)
                {
                    int attribute = screen[6144 + y / 8 * 32 + x / 8];
                    int bright = (attribute & 0x40) >> 3;
                    bool ink = (screen[Address(y, x / 8)] & (0x80 >> (x & 7))) != 0;
                    expected[y * 256 + x] = Colour((ink ? attribute : attribute >> 3) & 7 | bright);
                }
            AssertPixels(expected, picture);
        }

        // Spectrum colour 0 to 15: bit 0 blue, bit 1 red, bit 2 green, bit 3 bright.
        public static int Colour(int index)
        {
            int level = (index & 8) != 0 ? 255 : 192;
            return Color.FromArgb((index & 2) != 0 ? level : 0, (index & 4) != 0 ? level : 0, (index & 1) != 0 ? level : 0).ToArgb();
        }

        public static void AssertPixels(int[] expected, Bitmap picture)
        {
            Assert.Equal(256, picture.Width);
            Assert.Equal(192, picture.Height);
            var actual = Enumerable.Range(0, expected.Length).Select(i => picture.GetPixel(i % 256, i / 256).ToArgb());
            Assert.Equal(expected, actual.ToArray());
        }
    }
}
