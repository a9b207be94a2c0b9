/*
 * Tests cover the analog value that steps while a raise or lower is held, ramps to a target and
 * reports values through onAnalog, plus its static conversions and the byte, escape and hex-dump
 * helpers. Timed tests wait for the end value, then sleep so any extra late report would show up
 * in the recorded list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    public class AnalogTests
    {
        /// <summary>
        /// Bounds the value to 2..8 with short timers; the list is locked because timed steps may
        /// report while the test reads it.
        /// </summary>
        static (SOLNOTECAnalog, List<ushort>) analog(ushort start)
        {
            var a = new SOLNOTECAnalog() { Min = 2, Max = 8, startTimer = 30, incrementTimer = 20 };
            a.uShortValue = start;
            var seen = new List<ushort>();
            a.onAnalog += v => { lock (seen) seen.Add(v); };
            return (a, seen);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HeldRaiseOrLowerStepsUntilMaxOrMin(bool up)
        {
            var (a, seen) = analog(5);
            if (up) a.Raise(true); else a.Lower(true);
            Assert.True(Wait.Until(() => a.uShortValue == (up ? 8 : 2)));
            // This pause makes the exact list prove that no report follows the limit.
            Thread.Sleep(100);
            lock (seen) Assert.Equal(up ? new ushort[] { 6, 7, 8 } : new ushort[] { 4, 3, 2 }, seen);
            a.Dispose();
        }

        [Fact]
        public void ReleaseStopsTheRepeat()
        {
            var (a, seen) = analog(2);
            // A slower repeat keeps the value below Max 8 when released, so a halted repeat can't
            // be mistaken for reaching the limit.
            a.incrementTimer = 100;
            a.Raise(true);
            Assert.True(Wait.Until(() => a.uShortValue >= 4));
            a.Raise(false);
            ushort held = a.uShortValue;
            Thread.Sleep(250);
            Assert.Equal(held, a.uShortValue);
        }

        [Theory]
        [InlineData(0, 40)]
        [InlineData(40, 30)]
        public void RampReachesTheTargetAndStops(int from, int target)
        {
            var a = new SOLNOTECAnalog() { Max = 100 };
            a.uShortValue = (ushort)from;
            var seen = new List<ushort>();
            a.onAnalog += v => { lock (seen) seen.Add(v); };
            a.Ramp((ushort)target);
            Assert.True(Wait.Until(() => a.uShortValue == target));
            Thread.Sleep(500);
            lock (seen)
            {
                // The target must come exactly once and last, with every report between start and
                // target, so a ramp from 40 never dips below 30.
                Assert.Equal(target, seen.Last());
                Assert.Single(seen, v => v == target);
                Assert.All(seen, v => Assert.InRange(v, Math.Min(from, target), Math.Max(from, target)));
            }
        }

        [Fact]
        public void UpdateAndRampToTheSameValueReportOnce()
        {
            var a = new SOLNOTECAnalog();
            var seen = new List<ushort>();
            a.onAnalog += v => seen.Add(v);
            a.updateAnalog(7);
            // Ramping to the value already held still reports it, and no wait precedes the assert,
            // so both reports happen inside the calls.
            a.Ramp(7);
            Assert.Equal(new ushort[] { 7, 7 }, seen);
        }

        [Theory]
        [InlineData(-5, 0)]
        [InlineData(50, 32900)]
        [InlineData(100, 65535)]
        public void ToCrestronClampsTheEnds(int percent, int expected)
        {
            Assert.Equal(expected, SOLNOTECAnalog.ToCrestron(percent));
        }

        [Fact]
        public void FromCrestronRoundsToNearest()
        {
            Assert.Equal(1, SOLNOTECAnalog.FromCrestron(330));
        }

        [Theory]
        [InlineData(50, 0, 100, 0, 1000, 500)]
        [InlineData(5, 3, 3, 10, 20, 10)]
        public void ScaleMapsRangesAndGuardsAnEmptyOne(short v, short inLow, short inHigh, short outLow, short outHigh, short expected)
        {
            // 50 in 0..100 maps to 500 in 0..1000; the empty range 3..3 must yield outLow, 10.
            Assert.Equal(expected, SOLNOTECAnalog.Scale(v, inLow, inHigh, outLow, outHigh));
        }
    }

    public class CopyAndDumpTests
    {
        [Fact]
        public void BytesSurviveTheTripThroughAString()
        {
            byte[] all = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            Assert.Equal(all, SOLNOTECCopy.StringToBytes(SOLNOTECCopy.BytesToString(all)));
        }

        [Theory]
        [InlineData(@"a\x4a\x4Bz", "aJKz")]
        [InlineData(@"\xG1", @"\xG1")]
        [InlineData(@"ab\x4", @"ab\x4")]
        [InlineData("", "")]
        public void ToBinaryStringTurnsEachEscapeIntoOneChar(string input, string expected)
        {
            Assert.Equal(expected, SOLNOTECCopy.ToBinaryString(input));
        }

        [Fact]
        public void HexPrintsTwoDigitsAByte()
        {
            Assert.Equal("TX: 0A FF 00", SOLNOTECDump.Hex("TX: ", new byte[] { 0x0A, 0xFF, 0x00 }));
        }

        [Fact]
        public void HexMarksEveryTwentiethByteAndKeepsTheLeadAlone()
        {
            string line = SOLNOTECDump.Hex(">", new byte[21]);
            // Of 21 bytes, 20 print space-separated and the 21st appears as \x00 with no space.
            Assert.Equal(">" + string.Join(" ", Enumerable.Repeat("00", 20)) + "\\x00", line);
            Assert.Equal(">", SOLNOTECDump.Hex(">", (byte[])null));
        }
    }
}
