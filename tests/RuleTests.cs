using System.Collections.Generic;
using System.Text;
using WinWare.ATR.Data;
using Xunit;

// The settings, the host's manager and the current quantity are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AMSVendingMachine.Tests
{
    /// <summary>
    /// The rules that the jobs rest on and that need no cabinet.
    /// </summary>
    public class RuleTests
    {
        private static readonly byte[] Check = Encoding.ASCII.GetBytes("123456789");

        [Theory]
        [InlineData("1-3-4", 33)]
        [InlineData("1-3-4-G3", 35)]
        [InlineData("1-3-4-GW3", 37)]
        [InlineData("1-4-9-G3", 30)]
        [InlineData("1-3-4-G3", 34, 20)]
        [InlineData("1-L-4", -1)]
        [InlineData("1-4", -1)]
        [InlineData("1-x-4", -1)]
        public void MotorNumberFromCribBin(string cribBin, int motor, int currentBinQty = 25)
        {
            // Grouped bins hold 30 over 3 motors, 10 a motor: a current quantity of 25 is two
            // motors along, an exact 20 one, a wide group skips a motor each step, and past
            // column 10 the selection wraps to the row below.
            STATION.Get(cribBin).BinCapacity = 30;
            AMSMachine._currentBinQty = currentBinQty;
            Assert.Equal(motor, cribBin.GetProductSelectionNumber(true));
        }

        [Fact]
        public void GroupedBinConfiguresItsFirstMotor()
        {
            AMSMachine._currentBinQty = 25;
            Assert.Equal(33, "1-3-4-G3".GetProductSelectionNumber(false));
        }

        [Fact]
        public void DoubleWideWhenTheNextMotorIsFree()
        {
            var bins = new List<string> { "1-3-4", "1-3-5", "1-3-10" };
            Assert.False("1-3-4".IsDoubleWide(bins));
            Assert.True("1-3-5".IsDoubleWide(bins));
            Assert.False("1-3-10".IsDoubleWide(bins));
        }

        [Fact]
        public void PacketCrcIsCrc16Arc()
        {
            Assert.Equal(0xBB3D, AMSPacket.Crc16Calc(Check));
        }

        [Theory]
        [InlineData(InitialCrcValue.Zeros, 0x31C3)]
        [InlineData(InitialCrcValue.NonZero1, 0x29B1)]
        [InlineData(InitialCrcValue.NonZero2, 0xE5CC)]
        public void Crc16CcittFromEachStartValue(InitialCrcValue initialValue, int expected)
        {
            var crc = new Crc16Ccitt(initialValue);
            Assert.Equal(expected, crc.ComputeChecksum(Check));
            Assert.Equal(new[] { (byte)(expected >> 8), (byte)expected }, crc.ComputeChecksumBytes(Check));
        }

        [Fact]
        public void ResponseWithDataLines()
        {
            var response = new AMSResponse("\u0002203*1*STATUS\r0*0*0*1\r");
            Assert.Equal(203, response.ResponseCode);
            Assert.Equal("STATUS", response.FreeFormString);
            Assert.Equal(new[] { "0*0*0*1" }, response.LineElements);
        }

        [Fact]
        public void ResponseWithNoLinesDropsTheRest()
        {
            var response = new AMSResponse("\u0002x*0*OK\rleftover\r");
            Assert.Equal(-1, response.ResponseCode);
            Assert.Empty(response.LineElements);
        }
    }
}
