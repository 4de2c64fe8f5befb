/*
 * Builds .tzx files as the signature followed by raw blocks, mostly standard-speed blocks that
 * wrap the .tap blocks of TapTests. The screen must be found after blocks that can be passed over,
 * at the start of a code block loaded at 16384, in a pure data block and in a bitmap-only block,
 * and null must come back for a wrong signature, no data or an unknown block.
 */
using System.Linq;
using System.Text;
using ThumbnailHost;
using Xunit;

namespace ThumbnailTests
{
    public class TzxTests
    {
        static readonly byte[] Signature = Encoding.ASCII.GetBytes("ZXTape!\x1A\x01\x14");

        // Block 0x10, standard speed data: a pause of 1000 ms, then a tape block.
        static byte[] Standard(byte flag, byte[] data)
        {
            return new byte[] { 0x10, 0xE8, 0x03 }.Concat(TapTests.Block(flag, data)).ToArray();
        }

        static byte[] Tape(params byte[][] blocks)
        {
            return Signature.Concat(blocks.SelectMany(b => b)).ToArray();
        }

        [Fact]
        public void StandardScreenBlockAfterSkippedBlocksGivesTheScreen()
        {
            var screen = Screen.Make();
            // Block 0x30 is a length byte followed by that many characters of text; it and the
            // zero-length pause 0x20 come before the screen and must be passed over.
            var text = new byte[] { 0x30, 5 }.Concat(Encoding.ASCII.GetBytes("hello")).ToArray();
            var pause = new byte[] { 0x20, 0x00, 0x00 };
            Screen.AssertShows(screen, Program.Render(".tzx", Tape(text, pause, Standard(0xFF, screen))));
        }

        [Fact]
        public void CodeLoadingAt16384GivesTheScreenAtTheStartOfItsData()
        {
            var screen = Screen.Make();
            // The header gives 7912 bytes from 16384, so only the first 6912 may be shown and the
            // trailing 0xAA bytes must be ignored.
            var code = screen.Concat(Enumerable.Repeat((byte)0xAA, 1000)).ToArray();
            var tape = Tape(Standard(0, TapTests.Header(3, "LOADER    ", code.Length, 16384)), Standard(0xFF, code));
            Screen.AssertShows(screen, Program.Render(".tzx", tape));
        }

        [Fact]
        public void PureDataBlockGivesTheScreenXoredWith0x2E()
        {
            var screen = Screen.Make();
            // After the ID come two zero pulse lengths, 8 bits used in the last byte, a pause of 0
            // and the three-byte length 00 1B 00, which is 0x1B00 = 6912.
            var block = new byte[] { 0x14, 0, 0, 0, 0, 8, 0, 0, 0x00, 0x1B, 0x00 }.Concat(screen.Select(b => (byte)(b ^ 0x2E))).ToArray();
            Screen.AssertShows(screen, Program.Render(".tzx", Tape(block)));
        }

        [Fact]
        public void BitmapOnlyBlockIsBlackInkOnPaper7EverywhereIncludingTheFirstCell()
        {
            var screen = Screen.Make();
            var tape = Tape(Standard(0xFF, screen.Take(6144).ToArray()));
            // Attribute 56 gives ink 56 & 7 = 0 and paper (56 >> 3) & 7 = 7 with no bright, so
            // every cell must look like this.
            for (int i = 6144; i < 6912; i++)
                screen[i] = 56;
            Screen.AssertShows(screen, Program.Render(".tzx", tape));
        }

        [Fact]
        public void NoThumbnailForAnotherFileAShortOneOrAnUnknownBlock()
        {
            var screenBlock = Standard(0xFF, Screen.Make());
            Assert.Null(Program.Render(".tzx", Encoding.ASCII.GetBytes("XXTape!\x1A\x01\x14").Concat(screenBlock).ToArray()));
            // Two pauses and no data block leave nothing to show.
            Assert.Null(Program.Render(".tzx", Tape(new byte[] { 0x20, 0x00, 0x00, 0x20, 0x00, 0x00 })));
            // An unrecognised block ID before the screen block must end the search instead of
            // being passed over.
            Assert.Null(Program.Render(".tzx", Tape(new byte[] { 0x1A }, screenBlock)));
        }
    }
}
