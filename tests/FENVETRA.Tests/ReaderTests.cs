/*
 * Tests each job of the reader driver over Modbus TCP. They share one tag-holding simulator
 * through the class fixture and open a fresh connection per test. Tests that need an empty reader,
 * unsolicited output or a closed port start their own simulator or use none. Most tests write
 * values through a setter and read them back through the matching getter.
 */
using System;
using System.Threading;
using Xunit;

namespace FENVETRA.Tests
{
    /// <summary>
    /// The reader driver over Modbus TCP against the device stand-in, one test a job.
    /// </summary>
    public class ReaderTests : IClassFixture<TagReaderSim>
    {
        /// <summary>
        /// Held as the base type; only Port-based Connect is used.
        /// </summary>
        private readonly ReaderSim sim;

        public ReaderTests(TagReaderSim sim)
        {
            this.sim = sim;
        }

        [Fact]
        public void ReadUHFTagEpc_ReturnsTheTagWithAnOddByteCount()
        {
            var tag = new READER_UHF_TAG();
            // 0 is the success code; the EPC comes back as 7 bytes, shown as 14 hex digits.
            Assert.Equal(0, sim.Connect().ReadUHFTagEpc(ref tag));
            Assert.Equal(7, tag.epclen);
            Assert.Equal(ReaderSim.Epc, tag.epc);
        }

        [Fact]
        public void ReadUHFTagEpc_WithNoTag_Returns255()
        {
            using (var empty = new ReaderSim(""))
            {
                var tag = new READER_UHF_TAG();
                // 255 means no tag was read, and epc is set to "" rather than left null.
                Assert.Equal(255, empty.Connect().ReadUHFTagEpc(ref tag));
                Assert.Equal("", tag.epc);
            }
        }

        [Fact]
        public void GetDeviceInfo_DecodesTypeVersionRssiAntennasAndIo()
        {
            var info = new READER_DEVICE_INFO();
            Assert.True(sim.Connect().GetDeviceInfo(ref info));
            Assert.Equal("V4.6.0.0", info.verSoft);
            // The simulator was started with --rssi 60, and the decoded value is negative.
            Assert.Equal(-60, info.rssi);
            Assert.Equal(100, info.opTime);
            Assert.Equal(4, info.maxAntNum);
            Assert.Equal(16, info.maxTagNum);
            Assert.True(info.bMAnt);
            Assert.True(info.bIo);
            Assert.Equal(2, info.outPortNum);
            Assert.Equal(2, info.inPortNum);
        }

        [Fact]
        public void BaseParams_AreWrittenAndReadBackWithTheModeFlags()
        {
            iUhfReader reader = sim.Connect();
            // trgMode 0x8080 is what the tests use to turn on both mode flags.
            var set = new READER_BASE_PARAMS { addr = 1, br = 5, trgMode = 0x8080, repeatTagKeepTick = 7, rfuAddr010 = 9 };
            Assert.True(reader.SetBaseParams(ref set));
            // The struct is passed by ref, so SetBaseParams fills in the flags on the caller's
            // copy.
            Assert.True(set.bEnMTag && set.bEnMAnt);

            var got = new READER_BASE_PARAMS();
            Assert.True(reader.GetBaseParams(ref got));
            Assert.Equal(set.br, got.br);
            Assert.Equal(set.repeatTagKeepTick, got.repeatTagKeepTick);
            Assert.Equal(set.rfuAddr010, got.rfuAddr010);
            Assert.True(got.bEnMTag && got.bEnMAnt);
            // The work mode read back equals the trgMode written.
            Assert.Equal(0x8080, reader.GetWorkMode());
        }

        [Fact]
        public void KeyParams_AreWrittenAndReadBack()
        {
            iUhfReader reader = sim.Connect();
            Assert.True(reader.SetKeyParams(new READER_KEY_PARAMS { opTagkeyHi = 0x1234, opTagkeyLo = 0x5678 }));
            var key = new READER_KEY_PARAMS();
            Assert.True(reader.GetKeyParams(ref key));
            Assert.Equal(0x1234, key.opTagkeyHi);
            Assert.Equal(0x5678, key.opTagkeyLo);
        }

        [Fact]
        public void MTagParams_AreWrittenAndReadBack_AndItsMemoryRead()
        {
            iUhfReader reader = sim.Connect();
            var set = new READER_MTAG_PARAMS { mode = 3, bankMemAddr = 0x20, bankMemNum = 6, stopIdleNum = 4, stopTagNum = 10 };
            // The bank part (0x04F0 to 0x04F2) and the stop part (0x04F3 to 0x04F4) are separate
            // writes, and both getters are needed before the whole struct compares equal.
            Assert.True(reader.SetMTagBankParams(set));
            Assert.True(reader.SetMTagStopParams(set));

            var got = new READER_MTAG_PARAMS();
            Assert.True(reader.GetMTagBankParams(ref got));
            Assert.True(reader.GetMTagStopParams(ref got));
            Assert.Equal(set, got);

            string err = "";
            // Five raw registers from the bank address come back as mode, bankMemAddr, bankMemNum,
            // stopIdleNum and stopTagNum, so the two parts are contiguous.
            Assert.Equal(new ushort[] { 3, 0x20, 6, 4, 10 },
                reader.ReadMTagMemory(ref err, iUhfReader.READER_HOLDREG_MTAG_PARAMS_BANK_ADDR, 5));
        }

        [Fact]
        public void RwAddrParams_AreWrittenAndReadBack_AndPowerRead()
        {
            iUhfReader reader = sim.Connect();
            Assert.True(reader.SetRwAddrParams(new READER_RWADDR_PARAMS { opTagRegAddr = 2, opTagRegNum = 8 }));
            var got = new READER_RWADDR_PARAMS();
            Assert.True(reader.GetRwAddrParams(ref got));
            Assert.Equal(2, got.opTagRegAddr);
            Assert.Equal(8, got.opTagRegNum);

            // SetUHFPowerParams takes only rfPower from the struct, and GetRwPower reads the same
            // value back as power.
            Assert.True(reader.SetUHFPowerParams(new READER_UHF_PARAMS { rfPower = 27 }));
            var power = new READER_UHF_POWER();
            Assert.True(reader.GetRwPower(ref power));
            Assert.Equal(27, power.power);
        }

        [Fact]
        public void UhfParams_AreWrittenAndReadBack_WholeAndEachPart()
        {
            iUhfReader reader = sim.Connect();
            var set = new READER_UHF_PARAMS
            {
                rfPower = 26, frqRegion = 2, startFreqPoint = 1, endFreqPoint = 50,
                startFrq = 0x000D2F00, rtlThrld = 12, linkMode = 3
            };
            Assert.True(reader.SetUHFAllParams(set));
            // Two raw registers at that address become temperature 41 and rtl 15, in that order.
            Assert.True(reader.WriteHoldRegs(new ushort[] { 41, 15 }, iUhfReader.READER_UHF_RFTEMPR_PARAMS_ADDR));

            var all = new READER_UHF_PARAMS();
            Assert.True(reader.GetUHFAllParams(ref all));
            // Set so the whole-struct comparison covers every field the getter reads.
            set.temperature = 41;
            set.rtl = 15;
            Assert.Equal(set, all);

            // Each part is set from a fresh struct, so its other fields are zero. The final
            // comparison also leaves startFreqPoint and endFreqPoint at zero.
            Assert.True(reader.SetUHFPowerParams(new READER_UHF_PARAMS { rfPower = 20 }));
            Assert.True(reader.SetUHFFrequentParams(new READER_UHF_PARAMS { frqRegion = 4, startFrq = 0x00010002 }));
            Assert.True(reader.SetUHFReturnLossThrldParams(new READER_UHF_PARAMS { rtlThrld = 8 }));
            Assert.True(reader.SetUHFLinkParams(new READER_UHF_PARAMS { linkMode = 1 }));
            // Read back piece by piece into one struct; temperature and rtl still hold the 41 and
            // 15 written above.
            var part = new READER_UHF_PARAMS();
            Assert.True(reader.GetUHFPowerParams(ref part));
            Assert.True(reader.GetUHFFrequentParams(ref part));
            Assert.True(reader.GetUHFReturnLossThrldParams(ref part));
            Assert.True(reader.GetUHFLinkParams(ref part));
            Assert.True(reader.GetUHFTemprParams(ref part));
            Assert.True(reader.GetUHFReturnLossParams(ref part));
            Assert.Equal(new READER_UHF_PARAMS { rfPower = 20, frqRegion = 4, startFrq = 0x00010002, rtlThrld = 8, linkMode = 1, temperature = 41, rtl = 15 }, part);
        }

        [Fact]
        public void AntennaParams_AreWrittenAndReadBack()
        {
            iUhfReader reader = sim.Connect();
            var info = new READER_MANT_INFO { curAntIndex = 2, mAnt1Pwr = 10, mAnt2Pwr = 20, mAnt3Pwr = 25, mAnt4Pwr = 30 };
            Assert.True(reader.SetCurAntInfo(info));
            var gotInfo = new READER_MANT_INFO();
            Assert.True(reader.GetCurAntInfo(ref gotInfo));
            Assert.Equal(info, gotInfo);

            // The array has room for READER_MANT_MAX_NUM entries, but the count passed is 4, and
            // only index 3 gets non-zero values.
            var set = new READER_MANTPARAMS { antAddrLo = 0x1500, antAddrHi = 1, antOpRegParams = new READER_ANT_OPREG_PARAMS[iUhfReader.READER_MANT_MAX_NUM] };
            set.antOpRegParams[3] = new READER_ANT_OPREG_PARAMS { bank = 3, start = 4, num = 5 };
            Assert.True(reader.SetMAntParams(set, 4));
            var got = new READER_MANTPARAMS { antOpRegParams = new READER_ANT_OPREG_PARAMS[iUhfReader.READER_MANT_MAX_NUM] };
            Assert.True(reader.GetMAntParams(ref got, 4));
            Assert.Equal(0x1500, got.antAddrLo);
            Assert.Equal(1, got.antAddrHi);
            Assert.Equal(set.antOpRegParams[3], got.antOpRegParams[3]);

            string err = "";
            // Fourteen registers cover the two address words plus 4 antennas × 3, and antenna 3's
            // triple sits at 11 to 13.
            ushort[] mem = reader.ReadMAntMemory(ref err, (ushort)iUhfReader.READER_MANT_PARAMS_ADDR, 14);
            Assert.Equal(new ushort[] { 3, 4, 5 }, new[] { mem[11], mem[12], mem[13] });
        }

        [Fact]
        public void ErrMode_IsWrittenAndReadBack()
        {
            iUhfReader reader = sim.Connect();
            Assert.True(reader.SetReadTagErrMode(2));
            int mode = 0;
            Assert.True(reader.GetReadTagRspErrMode(ref mode));
            Assert.Equal(2, mode);
        }

        [Fact]
        public void ReceiveAutoTagInfo_ReturnsWhatTheReaderSendsByItself()
        {
            // This simulator sends the given text on its own, without a request.
            using (var auto = new ReaderSim("--auto TAG:" + ReaderSim.Epc))
            {
                iUhfReader reader = auto.Connect();
                // Gives the unsolicited text time to arrive before it is read.
                Thread.Sleep(300);
                Assert.Equal("TAG:" + ReaderSim.Epc, reader.ReceiveAutoTagInfo());
                // Once read, the text is gone, and a second call returns "".
                Assert.Equal("", reader.ReceiveAutoTagInfo());
            }
        }

        [Fact]
        public void TagMemory_IsWrittenAndReadBack()
        {
            iUhfReader reader = sim.Connect();
            string err = "";
            Assert.True(reader.WriteTagMemory(ref err, iUhfReader.READER_HOLDREG_TAGUSER_ADDR, new ushort[] { 0xAA55, 0x0102 }));
            Assert.Equal(new ushort[] { 0xAA55, 0x0102 }, reader.ReadTagMemory(ref err, iUhfReader.READER_HOLDREG_TAGUSER_ADDR, 2));
            // err stays "" when both the write and the read succeed.
            Assert.Equal("", err);
        }

        [Fact]
        public void Io_ParamsAndOutputAreWritten_AndInputRead()
        {
            iUhfReader reader = sim.Connect();
            Assert.True(reader.WriteIoParams(new READER_IOPARAMS { mode = 1, chkTime = 100 }));
            var io = new READER_IOPARAMS();
            Assert.True(reader.ReadIoParams(ref io));
            Assert.Equal(new READER_IOPARAMS { mode = 1, chkTime = 100 }, io);

            // Written as 0x1FF but read back as 0xFF, so only the low eight bits are kept.
            Assert.True(reader.WriteOutValue(0x1FF));
            Assert.Equal(new ushort[] { 0xFF }, reader.ReadHoldRegs(iUhfReader.READER_OUT_VALUE_ADDR, 1));
            // The input value is put in place with a raw write so that ReadInValue has a known 3
            // to return.
            Assert.True(reader.WriteHoldRegs(new ushort[] { 3 }, iUhfReader.READER_IN_VALUE_ADDR));
            int inValue = 0;
            Assert.True(reader.ReadInValue(ref inValue));
            Assert.Equal(3, inValue);
        }

        [Fact]
        public void ResetParams_WritesCoil4_AndFailsWithNoLink()
        {
            Assert.True(sim.Connect().ResetParams(true));
            // A reader that was never connected returns false rather than throwing.
            Assert.False(new iUhfReader().ResetParams(true));
        }

        [Fact]
        public void RawRegisters_AreWrittenAndReadBack_WithinTheReplyTimeout()
        {
            iUhfReader reader = sim.Connect();
            // Sets the reply timeout before the exchange; the three-register write and read below
            // must each come back within it.
            reader.ReaderSetRspTimeout(500);
            Assert.True(reader.WriteHoldRegs(new ushort[] { 1, 2, 3 }, 0x3000));
            Assert.Equal(new ushort[] { 1, 2, 3 }, reader.ReadHoldRegs(0x3000, 3));
        }

        [Fact]
        public void ReadPastTheRegisterMap_ReturnsNullAndTheSlaveExceptionCode()
        {
            iUhfReader reader = sim.Connect();
            string err = "";
            // A start address of 0xFFFF is beyond the register map. The read returns null and err
            // carries the slave's exception code 2, which Modbus defines as an illegal data
            // address.
            Assert.Null(reader.ReadTagMemory(ref err, 0xFFFF, 2));
            Assert.Contains("Exception Code: 2", err);
            // ReadHoldRegs reports the same failure only as null, since it has no error
            // out-parameter.
            Assert.Null(reader.ReadHoldRegs(0xFFFF, 2));
            // The link stays usable after the exception reply.
            Assert.Equal(new ushort[] { 7 }, reader.ReadHoldRegs(iUhfReader.READER_UHF_EPCINFO_ADDR, 1));
        }

        [Fact]
        public void ConnectTcpServer_FailsOnAClosedOrBadPort()
        {
            var reader = new iUhfReader();
            // A closed port, an empty port and a non-numeric port all return -1 without throwing.
            Assert.Equal(-1, reader.ReaderConnectTcpServer("127.0.0.1", ReaderSim.FreePort().ToString(), 1));
            Assert.Equal(-1, reader.ReaderConnectTcpServer("127.0.0.1", "", 1));
            Assert.Equal(-1, reader.ReaderConnectTcpServer("127.0.0.1", "abc", 1));
        }

        [Fact]
        public void OpenCom_WithNoNameOrBaudRate_ReturnsMinusOne()
        {
            var reader = new iUhfReader();
            // An empty port name and a blank baud rate each return -1 instead of throwing.
            Assert.Equal(-1, reader.ReaderOpenCom("", "115200", 1));
            Assert.Equal(-1, reader.ReaderOpenCom("/dev/ttyS9", " ", 1));
        }
    }
}
