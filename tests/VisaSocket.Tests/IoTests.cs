/*
 * Checks register I/O, block moves, page-aligned reads and the memory map of a session on
 * StandIn.First, writing through one call and reading back through another. The register checks
 * show that in Bar0 narrower writes keep only their low bits and overlap the low bytes of a wider
 * word read little-endian. Block moves are sized past one packet. The buffer checks show that a
 * MoveIn with no room throws before any request goes out, so later requests and replies stay
 * paired.
 */
namespace VisaSocket.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    /// <summary>
    /// Register I/O, block moves and the memory map.
    /// </summary>
    public class IoTests
    {
        private const short Bar0 = StandIn.Bar0;

        [Fact]
        public void RegisterReadsGiveBackWhatWasWritten()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);

            session.Out32(Bar0, 0x10, 0x11223344);
            // 0x1AB keeps only its low byte 0xAB, which replaces the lowest byte of 0x11223344 and
            // gives 0x112233AB.
            session.Out8(Bar0, 0x10, 0x1AB);
            Assert.Equal(0xAB, session.In8(Bar0, 0x10));
            Assert.Equal(0x112233AB, session.In32(Bar0, 0x10));

            // 0x1FFFF keeps 0xFFFF, which In16 returns as the signed -1 and In32 as 0xFFFF.
            session.Out16(Bar0, 0x20, 0x1FFFF);
            Assert.Equal(-1, session.In16(Bar0, 0x20));
            Assert.Equal(0xFFFF, session.In32(Bar0, 0x20));

            session.Out64(Bar0, 0x30, 0x0102030405060708L);
            Assert.Equal(0x0102030405060708L, session.In64(Bar0, 0x30));
            // The low word 0x05060708 of the 64-bit value sits at the same offset, as
            // little-endian order places it.
            Assert.Equal(0x05060708, session.In32(Bar0, 0x30));
        }

        [Fact]
        public void BlockMovesLargerThanOnePacketComeBack()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);

            // Each width is written and then read back through both the returning and the filling
            // MoveIn overloads; i * 7 wraps modulo 256 in the byte cast.
            byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            session.MoveOut8(Bar0, 0x1000, bytes.Length, bytes);
            Assert.Equal(bytes, session.MoveIn8(Bar0, 0x1000, bytes.Length));
            byte[] byteCopy = new byte[bytes.Length];
            session.MoveIn8(Bar0, 0x1000, bytes.Length, byteCopy);
            Assert.Equal(bytes, byteCopy);

            short[] shorts = Enumerable.Range(0, 3000).Select(i => (short)(i * -11)).ToArray();
            session.MoveOut16(Bar0, 0x4000, shorts.Length, shorts);
            short[] shortCopy = new short[shorts.Length];
            session.MoveIn16(Bar0, 0x4000, shortCopy, shorts.Length);
            Assert.Equal(shorts, shortCopy);

            int[] ints = Enumerable.Range(0, 2500).Select(i => i * 100003).ToArray();
            session.MoveOut32(Bar0, 0x8000, ints.Length, ints);
            Assert.Equal(ints, session.MoveIn32(Bar0, 0x8000, ints.Length));
            int[] aligned = ints.Reverse().ToArray();
            // Reversed data written page-aligned at 0x10000 must be found by a plain MoveIn32 at
            // the same offset.
            session.MoveOut32PageAligned(Bar0, 0x10000, aligned.Length, aligned);
            int[] intCopy = new int[aligned.Length];
            session.MoveIn32(Bar0, 0x10000, intCopy, aligned.Length);
            Assert.Equal(aligned, intCopy);

            // i * 0x100000001 gives equal high and low halves, so i = 3 gives 0x0000000300000003.
            long[] longs = Enumerable.Range(0, 1200).Select(i => i * 0x100000001L).ToArray();
            session.MoveOut64(Bar0, 0x20000, longs.Length, longs);
            Assert.Equal(longs, session.MoveIn64(Bar0, 0x20000, longs.Length));
            long[] longCopy = new long[longs.Length];
            session.MoveIn64(Bar0, 0x20000, longs.Length, longCopy);
            Assert.Equal(longs, longCopy);
        }

        [Fact]
        public void PageAlignedReadsFillFromTheOffset()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);
            int[] ints = Enumerable.Range(1, 1500).ToArray();
            session.MoveOut32(Bar0, 0x6000, ints.Length, ints);

            Assert.Equal(ints, session.MoveIn32PageAligned(Bar0, 0x6000, ints.Length));
            int[] intCopy = Enumerable.Repeat(-1, ints.Length + 3).ToArray();
            // The last argument is the start index in the target: with 3 the first three -1
            // entries stay and the 1500 ints fill indexes 3 to 1502.
            session.MoveIn32PageAligned(Bar0, 0x6000, ints.Length, intCopy, 3);
            Assert.Equal(new[] { -1, -1, -1 }.Concat(ints), intCopy);

            short[] shortCopy = Enumerable.Repeat((short)-1, 2 + 2).ToArray();
            // The int 1 at 0x6000 reads as the shorts 1 and 0 in little-endian order, filled from
            // index 2 after two untouched -1 entries.
            session.MoveIn16PageAligned(Bar0, 0x6000, 2, shortCopy, 2);
            Assert.Equal(new short[] { -1, -1, 1, 0 }, shortCopy);

            byte[] byteCopy = Enumerable.Repeat((byte)0xEE, 1 + 4).ToArray();
            // At 0x6004 lies the int 2, so 4 bytes read as 2, 0, 0, 0 and fill from index 1,
            // leaving 0xEE at index 0.
            session.MoveIn8PageAligned(Bar0, 0x6004, 4, byteCopy, 1);
            Assert.Equal(new byte[] { 0xEE, 2, 0, 0, 0 }, byteCopy);
        }

        [Fact]
        public void MoveInToANullOrShortArrayThrowsBeforeSending()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);
            session.Out32(Bar0, 0x100, 42);

            // Each target lacks room: a null array, 3 elements for 4 values, or 5 ints from index
            // 2, where 4 values need 6.
            Assert.Throws<IOException>(() => session.MoveIn8(Bar0, 0, 4, null));
            Assert.Throws<IOException>(() => session.MoveIn16(Bar0, 0, new short[3], 4));
            Assert.Throws<IOException>(() => session.MoveIn32(Bar0, 0, new int[3], 4));
            Assert.Throws<IOException>(() => session.MoveIn64(Bar0, 0, 4, new long[3]));
            Assert.Throws<IOException>(() => session.MoveIn32PageAligned(Bar0, 0, 4, new int[5], 2));

            // Nothing went out, so the next reply is still the one for the next request.
            Assert.Equal(42, session.In32(Bar0, 0x100));
        }

        [Fact]
        public void PeekAndPokeReachTheMappedMemory()
        {
            using var standIn = new StandIn();
            using var session = standIn.Open(StandIn.First);
            IntPtr address;

            // Maps 0x100 bytes of Bar0 from offset 0x3000, and the returned address is also kept
            // in MemoryMap.
            session.MapAddress(Bar0, 0x3000, 0x100, 0, IntPtr.Zero, out address);
            Assert.NotEqual(IntPtr.Zero, address);
            Assert.Equal(address, session.MemoryMap);

            // The pokes sit at 1, 2, 4 and 8 bytes past the address, so no two widths overlap and
            // each reads back alone.
            session.Poke8(address + 1, 0x9A);
            session.Poke16(address + 2, -2);
            session.Poke32(address + 4, 0x12345678);
            session.Poke64(address + 8, -0x123456789L);
            Assert.Equal(0x9A, session.Peek8(address + 1));
            Assert.Equal(-2, session.Peek16(address + 2));
            Assert.Equal(0x12345678, session.Peek32(address + 4));
            Assert.Equal(-0x123456789L, session.Peek64(address + 8));
            // Address + 4 is Bar0 offset 0x3004, so In32 there sees the poked value; in the same
            // way Out32 at 0x3010 shows up at address + 0x10.
            Assert.Equal(0x12345678, session.In32(Bar0, 0x3004));
            session.Out32(Bar0, 0x3010, 77);
            Assert.Equal(77, session.Peek32(address + 0x10));

            session.UnmapAddress();
            Assert.Equal(IntPtr.Zero, session.MemoryMap);
        }
    }
}
