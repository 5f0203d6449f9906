/*
 * Structs that mirror the reader's Modbus register blocks, named by the address ranges in their
 * comments, which the reader driver fills or writes field by field. A small sample class carries
 * one reading from the reader thread to the plot, and a helper turns raw bytes into a hex string.
 */
using System;

namespace FENVETRA
{
    //设备基本参数 (保持寄存器 0x0000~0x0010)
    public struct READER_BASE_PARAMS
    {
        /// <summary>
        /// Seventeen 16-bit fields from addr to rfuAddr010, one per holding register 0x0000 to
        /// 0x0010.
        /// </summary>
        public UInt16 addr;
        public UInt16 br;
        public UInt16 buzzer;
        public UInt16 rfuAddr003;
        public UInt16 opTagRepeatNum;
        public UInt16 rfuAddr005;
        public UInt16 trgMode;
        public UInt16 opTagMode;
        public UInt16 opTagTimeoutTick;
        public UInt16 trgTimerTick;
        public UInt16 recordFrameFormat;
        public UInt16 recordFrameHeader;
        public UInt16 repeatTagKeepTick;
        public UInt16 rfuAddr00D;
        public UInt16 rfuAddr00E;
        public UInt16 rfuAddr00F;
        public UInt16 rfuAddr010;
        /// <summary>
        /// These are not registers in the block. The tests see both set to true after SetBaseParams
        /// with trgMode 0x8080, in the caller's own struct, and after GetBaseParams.
        /// </summary>
        public bool bEnMTag;    //多标签读取模式
        public bool bEnMAnt;    //天线轮询模式
    }

    //标签密码 (0x0011~0x0012)
    public struct READER_KEY_PARAMS
    {
        public UInt16 opTagkeyHi;
        public UInt16 opTagkeyLo;
    }

    //多标签参数 (存储区 0x04F0~0x04F2, 停止条件 0x04F3~0x04F4)
    public struct READER_MTAG_PARAMS
    {
        public UInt16 mode;
        public UInt16 bankMemAddr;
        public UInt16 bankMemNum;
        public UInt16 stopIdleNum;
        public UInt16 stopTagNum;
    }

    //标签操作地址 (0x0014~0x0015)
    public struct READER_RWADDR_PARAMS
    {
        public UInt16 opTagRegAddr;
        public UInt16 opTagRegNum;
    }

    public struct READER_UHF_POWER
    {
        public UInt16 power;
    }

    //超高频参数 (0x0100~0x0109)
    public struct READER_UHF_PARAMS
    {
        public UInt16 rfPower;
        public UInt16 frqRegion;
        public UInt16 startFreqPoint;
        public UInt16 endFreqPoint;
        /// <summary>
        /// Thirty-two bits, so it takes two of the ten registers 0x0100 to 0x0109, and each of the
        /// other eight fields takes one.
        /// </summary>
        public UInt32 startFrq;
        public UInt16 rtlThrld;
        public UInt16 linkMode;
        /// <summary>
        /// The tests have no setter for temperature and rtl; they place 41 and 15 with raw
        /// WriteHoldRegs at READER_UHF_RFTEMPR_PARAMS_ADDR and read them back here.
        /// </summary>
        public UInt16 temperature;
        public UInt16 rtl;
    }

    //当前天线及天线功率 (0x010a~0x010e)
    public struct READER_MANT_INFO
    {
        public UInt16 curAntIndex;
        public UInt16 mAnt1Pwr;
        public UInt16 mAnt2Pwr;
        public UInt16 mAnt3Pwr;
        public UInt16 mAnt4Pwr;
    }

    //每个天线的标签操作区域
    public struct READER_ANT_OPREG_PARAMS
    {
        public UInt16 bank;
        public UInt16 start;
        public UInt16 num;
    }

    //多天线参数 (0x0F00起), antOpRegParams 由调用者分配, 至少 antNum 个
    public struct READER_MANTPARAMS
    {
        public UInt16 antAddrLo;
        public UInt16 antAddrHi;
        /// <summary>
        /// The tests lay out the block as antAddrLo, antAddrHi, then bank, start and num for each
        /// antenna in turn. So antenna index 3 sits at registers 2 + 3×3 = 11 to 13.
        /// </summary>
        public READER_ANT_OPREG_PARAMS[] antOpRegParams;
    }

    //DI/DO配置 (0x00F0~0x00F1)
    public struct READER_IOPARAMS
    {
        public UInt16 mode;
        public UInt16 chkTime;
    }

    //设备信息 (输入寄存器 0x0000~0x000D)
    public struct READER_DEVICE_INFO
    {
        public UInt16 typeHi;
        public UInt16 typeLo;
        public string verSoft;
        public UInt16 errCode;
        public UInt32 typeEx;
        public UInt16 opTime;
        public UInt32 opCount;
        public UInt32 okCount;
        /// <summary>
        /// Signed dBm: a reader started with --rssi 60 reports -60 here.
        /// </summary>
        public int rssi;
        public int maxAntNum;
        public int maxTagNum;
        public bool bMAnt;
        public bool bIo;
        public int outPortNum;
        public int inPortNum;
    }

    //识读到的标签 (0x0200起)
    public struct READER_UHF_TAG
    {
        /// <summary>
        /// Byte count of the EPC. The 14-digit hex EPC E2801160600002 gives 7, so the count can be
        /// odd.
        /// </summary>
        public UInt16 epclen;
        public string epc;
    }

    /// <summary>
    /// One sample handed from the reader thread to the plot: RSSI, multi-tag count, successes,
    /// tries and the EPC.
    /// </summary>
    public class dataInfor
    {
        public int id1;
        public ushort id2;
        public ushort id3;
        public ushort id4;
        public string str5;

        /// <summary>
        /// Copies each argument into the field at the same position without any checking.
        /// </summary>
        public dataInfor(int i1, ushort i2, ushort i3, ushort i4, string s5)
        {
            id1 = i1;
            id2 = i2;
            id3 = i3;
            id4 = i4;
            str5 = s5;
        }
    }

    public class ConvertFounction
    {
        /// <summary>
        /// The first len bytes as upper-case hex, two digits a byte.
        /// </summary>
        public static string ToHexString(byte[] data, int len)
        {
            // BitConverter gives dash-separated pairs, which are then joined. For example, bytes
            // E2 80 11 with len 2 become "E2-80" and then "E280".
            return BitConverter.ToString(data, 0, len).Replace("-", "");
        }
    }
}
