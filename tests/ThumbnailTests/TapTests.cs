/*
 * Builds .tap files from header and data blocks and checks what Program.Render makes of them: the
 * screen from a screen block, a picture that depends on the name from headers alone, and null from
 * an empty file.
 */
using System.Drawing;
using System.Linq;
using System.Text;
using ThumbnailHost;
using Xunit;

namespace ThumbnailTests
{
    public class TapTests
    {
        // A tape block: its length, the flag byte, the data and the checksum.
        internal static byte[] Block(byte flag, byte[] data)
        {
            var body = new[] { flag }.Concat(data).ToArray();
            // The checksum is the XOR of the flag and every data byte, so a block's flag, data and
            // checksum together XOR to zero.
            byte checksum = body.Aggregate((byte)0, (sum, b) => (byte)(sum ^ b));
            // The length counts the flag, the data and the checksum, and is stored low byte first:
            // a 17-byte header with its flag gives 19, stored as 13 00.
            int length = body.Length + 1;
            return new[] { (byte)length, (byte)(length >> 8) }.Concat(body).Concat(new[] { checksum }).ToArray();
        }

        // A 17-byte tape header: type, 10-character name, length, start and a second parameter.
        internal static byte[] Header(byte type, string name, int length, int start)
        {
            // Only a name of exactly ten ASCII characters keeps the header at 17 bytes, since the
            // length and start follow the name directly.
            return new[] { type }.Concat(Encoding.ASCII.GetBytes(name))
                .Concat(new[] { (byte)length, (byte)(length >> 8), (byte)start, (byte)(start >> 8), (byte)0, (byte)0x80 }).ToArray();
        }

        static Bitmap Listing(string name)
        {
            // The tape holds a program header and a code header but no data block, so the provider
            // has no screen to show.
            return Program.Render(".tap", Block(0, Header(0, name, 100, 10)).Concat(Block(0, Header(3, "CODE      ", 6000, 24000))).ToArray());
        }

        [Fact]
        public void ScreenBlockGivesTheScreen()
        {
            var screen = Screen.Make();
            var tape = Block(0, Header(3, "SCREEN    ", 6912, 16384)).Concat(Block(0xFF, screen)).ToArray();
            Screen.AssertShows(screen, Program.Render(".tap", tape));
        }

        [Fact]
        public void HeadersOnlyGiveTheListingBesideTheStripes()
        {
            var picture = Listing("ABCDEFGHIJ");
            Assert.Equal(Color.Black.ToArgb(), picture.GetPixel(10, 150).ToArgb());
            Assert.Equal(Color.FromArgb(0, 255, 255).ToArgb(), picture.GetPixel(248, 181).ToArgb());
        }

        [Fact]
        public void ListingShowsTheNameWithAllTenCharacters()
        {
            var full = Listing("ABCDEFGHIJ");
            var ninth = Listing("ABCDEFGHI ");
            // The two names differ only in their tenth character, so some pixel in the top 20 rows
            // differs only if that character is drawn.
            Assert.Contains(Enumerable.Range(0, 256 * 20), i => full.GetPixel(i % 256, i / 256) != ninth.GetPixel(i % 256, i / 256));
        }

        [Fact]
        public void EmptyFileGivesNoThumbnail()
        {
            // A null here is what makes Main print "no thumbnail" and return 1.
            Assert.Null(Program.Render(".tap", new byte[0]));
        }
    }
}
