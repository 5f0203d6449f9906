/*
 * Drives a UHF RFID reader over Modbus, either RTU on a serial port or Modbus over TCP, by reading
 * and writing its holding, input and coil registers. ReaderOpenCom or ReaderConnectTcpServer must
 * run first: each closes both links, then sets comType, the matching master object and deviceAddr.
 * Register calls then go through private wrappers that pick the serial or network master by
 * comType, and most public methods first discard pending received bytes with ClearRxBuffer.
 * Register words are copied into or out of the caller's parameter structs, and exceptions become
 * false, null, -1 or numeric codes.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.Device;

namespace FENVETRA
{
    /// <summary>
    /// Holds the register map constants and one open link; the state set by the open methods is
    /// read by every register call, so one instance talks to one reader at a time.
    /// </summary>
    public class iUhfReader
    {
        //读取模式
        public const UInt16 READER_TRG_MODE_TIME = 0x0000;    //定时读取      
        /// <summary>
        /// Trigger mode values for register 0x0006; GetBaseParams and SetBaseParams test the MTAG
        /// and MANT bits with a bitwise AND, so one word can carry both flags, e.g. 0x8080.
        /// </summary>
        public const UInt16 READER_TRG_MODE_CMD = 0x0001;    //命令触发读取
        public const UInt16 READER_TRG_MODE_MTAG = 0x8000;    //定时读取多标签
        public const UInt16 READER_TRG_MODE_RPTCHKTAG = 0x3000;    //重复查询多标签
        public const UInt16 READER_TRG_MODE_MANT = 0x0080;    //天线轮询模式
        public const UInt16 READER_TRG_MODE_MSK = 0x4F7F;    //模式屏蔽

        //标签操作模式
        public const UInt16 READER_OPTAG_MODE_INVTEPC = 0x0001;    //过滤标签读取设置
        public const UInt16 READER_OPTAG_MODE_RBANK = 0x0002;    //保留区读取设置
        public const UInt16 READER_OPTAG_MODE_MSK = 0x0003;    //标签操作模式屏蔽
        public const UInt16 READER_OPTAG_RESULT_KEEP = 0x0100;    //标签操作结果保留设置
        public const UInt16 READER_RESULT_CLR_AUTO = 0x0000;
        public const UInt16 READER_RESULT_CLR_KEEP = 0x0100;

        //寄存器基址(有效值)
        public const UInt16 READER_HOLDREG_BASE_PARAMS_ADDR = 0x0000;    //设备基本参数寄存器
        /// <summary>
        /// The base parameter block spans 0x0000 to 0x0010, the 17 registers GetBaseParams reads
        /// and SetBaseParams writes; the key block starts right after it at 0x0011.
        /// </summary>
        public const UInt16 READER_HOLDREG_BASE_PARAMS_NUM = 0x0011;    //设备基本参数寄存器个数
        public const UInt16 READER_HOLDREG_KEY_PARAMS_ADDR = 0x0011;    //标签密码参数寄存器
        public const UInt16 READER_HOLDREG_KEY_PARAMS_NUM = 0x0002;    //标签密码参数寄存器个数

        /// <summary>
        /// Tag operation address pair at 0x0014-0x0015, used by GetRwAddrParams and
        /// SetRwAddrParams.
        /// </summary>
        public const UInt16 READER_HOLDREG_RWADDR_PARAMS_ADDR = 0x0014;    //标签操作寄存器寄存器
        public const UInt16 READER_HOLDREG_RWADDR_PARAMS_NUM = 0x0002;    //标签操作寄存器寄存器个数
        /// <summary>
        /// Multi-tag bank parameters take 0x04F0-0x04F2 (mode, bank address, bank count) and the
        /// stop parameters follow at 0x04F3-0x04F4, so the two blocks are adjacent.
        /// </summary>
        public const UInt16 READER_HOLDREG_MTAG_PARAMS_BANK_ADDR = 0x04F0;    //多标签存储区地址范围
        public const UInt16 READER_HOLDREG_MTAG_BANK_PARAMS_NUM = 0x0003;    //多标签存储区地址范围
        public const UInt16 READER_HOLDREG_MTAG_PARAMS_STOP_ADDR = 0x04F3;    //多标签停止参数地址范围
        public const UInt16 READER_HOLDREG_MTAG_STOP_PARAMS_NUM = 0x0002;    //多标签停止参数地址范围
        public const UInt16 READER_HOLDREG_MTAG_NUM_ADDR = 0x04FF;    //多标签超多个数    
        public const UInt16 READER_MTAG_MODE_NUM = 5; //参数位数
        /// <summary>
        /// Evaluates to 32: 512 bits / 8 = 64 bytes, then / 2 = 32 sixteen-bit registers.
        /// </summary>
        public const int READER_TAG_MEM_LEN = (512 / 8 / 2);//标签用户区512BY
        public const int READER_MTAG_NUM = 16;  //多个标签个数
        public const int READER_REG_MAX_NUM = 122;//寄存器最大个数

        //标签读取到的数据寄存器区域
        public const UInt16 READER_HOLDREG_TAGRES_ADDR = 0x221;    //标签结果寄存器 3Dh(ADDR:32)<55526>
        /// <summary>
        /// The tag result areas lie back to back: EPC begins at 0x221 + 4 = 0x225, TID at 0x225 +
        /// 0x20 = 0x245 and USER at 0x245 + 0x10 = 0x255.
        /// </summary>
        public const UInt16 READER_HOLDREG_TAGRES_SIZE = 0x004;    //标签结果寄存器个数

        public const UInt16 READER_HOLDREG_TAGEPC_ADDR = 0x225;    //标签EPC存储区寄存器 3Dh上11h(32)<55676>
        public const UInt16 READER_HOLDREG_TAGEPC_SIZE = 0x020;    //标签EPC存储区寄存器个数

        public const UInt16 READER_HOLDREG_TAGTID_ADDR = 0x245;    //标签TID寄存器3Dh上23h<55904>
        public const UInt16 READER_HOLDREG_TAGTID_SIZE = 0x010;    //标签TID寄存器个数

        public const UInt16 READER_HOLDREG_TAGUSER_ADDR = 0x255;    //标签USER存储区寄存器
        public const UInt16 READER_HOLDREG_TAGUSER_SIZE = 512;   //标签USER存储区寄存器个数

        //超高频相关
        public const UInt16 READER_UHF_RFPWR_PARAMS_ADDR = 0x0100;      //read/write相关
        /// <summary>
        /// UHF radio registers form one run from 0x0100: power, five frequency words at
        /// 0x0101-0x0105, threshold 0x0106, link 0x0107, temperature 0x0108, return loss 0x0109,
        /// antenna index 0x010A and four antenna powers 0x010B-0x010E.
        /// </summary>
        public const UInt16 READER_UHF_RFPWR_PARAMS_NUM = 0x0001;

        public const UInt16 READER_UHF_RFFRQ_PARAMS_ADDR = 0x0101;      //读写查询设备参数信息
        public const UInt16 READER_UHF_RFPRQ_PARAMS_NUM = 0x0005;            //141H
        public const UInt16 READER_UHF_RFRTLTHRD_PARAMS_ADDR = 0x0106;      //读写查询设备参数信息
        public const UInt16 READER_UHF_RFRTLTHRD_PARAMS_NUM = 0x0001;  //146h

        public const UInt16 READER_UHF_RFLNK_PARAMS_ADDR = 0x0107;      //读写查询设备参数信息
        public const UInt16 READER_UHF_RFLNK_PARAMS_NUM = 0x0001;
        public const UInt16 READER_UHF_RFTEMPR_PARAMS_ADDR = 0x0108;      //读写查询设备参数信息
        public const UInt16 READER_UHF_RFTEMPR_PARAMS_NUM = 0x0001;  //148h

        public const UInt16 READER_UHF_RTL_PARAMS_ADDR = 0x0109;      //读写查询设备参数信息
        public const UInt16 READER_UHF_RTL_PARAMS_NUM = 0x0001;  //149h

        public const UInt16 READER_UHF_SEL_ANT_ADDR = 0x010a;      //读写查询设备参数信息
        public const UInt16 READER_UHF_SEL_ANT_NUM = 0x0001;  //14ah

        public const UInt16 READER_UHF_SEL_MPWR_ADDR = 0x010b;      //读写查询设备参数信息
        public const UInt16 READER_UHF_SEL_MPWR_NUM = 0x0004;  //14bh~140h

        /// <summary>
        /// Ten read registers cover 0x0100 through 0x0109; eight write registers stop at 0x0107, so
        /// SetUHFAllParams never sends temperature or return loss.
        /// </summary>
        public const UInt16 READER_UHF_ALL_RPARAMS_NUM = 0x000A;      //设备所有参数个数 READ
        public const UInt16 READER_UHF_ALL_WPARAMS_NUM = 0x0008;      //设备所有参数个数 WRITE

        //信息测试相关
        public const UInt16 READER_INFO_PARAMS_ADDR = 0x0000;       //设备信息读取寄存器起始地址
        public const UInt16 READER_INFO_PARAMS_NUM = 0x000C;        //设备信息读取寄存器个数(不包括mant/mtag/io)
        public const UInt16 READER_INFO_PARAMS_MANTTAG_ADDR = 0x000C;       //多天线多标签个数寄存器
        public const UInt16 READER_INFO_PARAMS_MANTTAG_NUM = 0x0001;
        public const UInt16 READER_INFO_PARAMS_IO_ADDR = 0x000D;        //设备io配置个数寄存器
        public const UInt16 READER_INFO_PARAMS_IO_NUM = 0x0001;

        public const UInt16 READER_VERSION_PARAMS_ADDR = 0x0000;
        public const UInt16 READER_VERSION_PARAMS_NUM = 0x0003;
        public const UInt16 READER_VEREXT_PARAMS_ADDR = 0x0004;
        public const UInt16 READER_VEREXT_PARAMS_NUM = 0x0002;

        //应答帧信号标志定义
        public const UInt16 READER_RSP_FRAME_FLAG_PFX = 0x0001;    //前号过滤
        /// <summary>
        /// Each response frame flag is a separate bit, so several can be OR-ed into one setting
        /// word.
        /// </summary>
        public const UInt16 READER_RSP_FRAME_FLAG_ADDR = 0x0002;   //标签地址
        public const UInt16 READER_RSP_FRAME_FLAG_ANT = 0x0004;    //天线编号
        public const UInt16 READER_RSP_FRAME_FLAG_RSSI = 0x0008;   //上报信号强度
        public const UInt16 READER_RSP_FRAME_FLAG_BCC = 0x0010;    //校验码
        public const UInt16 READER_RSP_FRAME_FLAG_FRAME = 0x80;     //使能应答帧格式

        public const UInt16 READER_UHF_PWR_MAX = 30;       //核心板最大功率30dBm

        //识读到数据信息相关
        public const UInt16 READER_UHF_EPCINFO_ADDR = 0x0200;       //超高频读写器设备信息
        /// <summary>
        /// 0x21 = 33 registers: one length word plus 32 registers holding up to 64 EPC bytes, which
        /// matches the 64-byte cap applied in ReadUHFTagEpc.
        /// </summary>
        public const UInt16 READER_UHF_EPCINFO_SIZE = 0x0021;       //寄存器个数


        //错误模式
        public const UInt16 HFIIREADER_HOLDREG_ERRMOD_ADDR = 0x0019;       //错误模式设置寄存器起始地址
        public const UInt16 HFIIREADER_HOLDREG_ERRMOD_NUM = 0x0001;        //错误模式设置寄存器个数(包括mant/mtag/io)


        /// <summary>
        /// These bit values match the literals GetDeviceInfo tests: 0x80 and 0x8000 on typeHi and
        /// 0x8000 on typeLo.
        /// </summary>
        public const UInt16 READER_INREG_MTAG_FLAG = 0x80;        //天线模式和多标签模式设置
        public const UInt16 READER_INREG_MANT_FLAG = 0x8000;        //天线模式和多标签模式设置
        public const UInt16 READER_INREG_IO_FLAG = 0x8000;        //天线模式和多标签模式设置

        /// <summary>
        /// With 3 registers per antenna plus the two address words, the antenna block for n
        /// antennas is 3n + 2 registers, e.g. 14 for 4 antennas and 98 for the 32-antenna maximum.
        /// </summary>
        public const UInt16 READER_MANT_MAX_NUM = 32;       //天线寄存器最大个数
        public const UInt16 READER_ONE_ANT_REG_NUM = 3;        //每组天线寄存器的个数
        //UHF DI/DO相关
        public const int READER_IO_PARAMS_ADDR = 0x00F0;       //DI/DO配置寄存器起始地址
        public const int READER_IO_PARAMS_NUM = 0x0002;        //DI/DO寄存器个数

        /// <summary>
        /// Single input and output registers, read by ReadInValue and written by WriteOutValue.
        /// </summary>
        public const int READER_IN_VALUE_ADDR = 0x00F8;       //DI输入信号寄存器起始地址
        public const int READER_OUT_VALUE_ADDR = 0x00FC;      //DO输出信号寄存器起始地址

        //UHF 多天线相关
        public const int READER_MANT_PARAMS_ADDR = 0xF00;       //天线配置寄存器起始地址

        //V4.6 增加 MANT MTAG BASE地址
        public const int READER_HOLDREG_MANT_MEM_ADDR = 0xFFE;        //多天线模式基地址
        public const UInt16 READER_HOLDREG_MANTMTAG_REGNUM_ADDR = 0x14FE;     //多天线多标签寄存器个数
        public const UInt16 READER_HOLDREG_MANTMTAG_TAGNUM_ADDR = 0x14FF;     //多天线多标签个数
        public const UInt16 READER_HOLDREG_MANTMTAG_MEM_ADDR = 0x1500;        //多天线模式数据存储区基地址

        /*
        0x0 保留区
        0x1 EPC
        0x2 TID
        0x3 USER
        0x4 INVENTORY
           */
        //UHF 通用操作相关
        public const int READER_UHF_BANK_RSV = 0;           //0x0
        public const int READER_UHF_BANK_EPC = 1;           //0x1
        public const int READER_UHF_BANK_TID = 2;    //0x2
        public const int READER_UHF_BANK_USR = 3;    //0x3
        public const int READER_UHF_BANK_INVT = 4;    //0x4

        //线圈
        public const UInt16 HFIIREADER_COIL_ADDR_RSTPARAMS = 0x0004;        //参数恢复寄存器

        //CMD操作地址定义
        //basic
        public const UInt16 READER_ALL_PARAMS_ADDR = 0x5555;   //全部参数配置
        /// <summary>
        /// 0x7D = 125 registers read and 0x7B = 123 written for the full parameter set at address
        /// 0x5555.
        /// </summary>
        public const UInt16 READER_ALL_R_PARAMS_NUM = 0x007D;  //基本参数(55)+超高频参数(70)    //3.6倍多天线 ALL_PARAMS => 125
        public const UInt16 READER_ALL_W_PARAMS_NUM = 0x007b;  //设备写入参数(注意)


        //工作对象
        private Modbus.Device.ModbusSerialMaster master = null;  //com
        /// <summary>
        /// Only one of master and masterIp is live at a time; ReaderSetComType disposes both before
        /// a new link is made, and comType selects which one the wrappers call.
        /// </summary>
        private Modbus.Device.ModbusIpMaster masterIp = null;   //网口
        /// <summary>
        /// Public, but ReaderCloseCom closes it and sets it to null whenever the link type is set
        /// again.
        /// </summary>
        public System.IO.Ports.SerialPort serialPort = null;
        public TcpClient clientSocket = null;

        //连接类型
        public const int READER_COM_TYPE_UART = 0;  //串口通信
        public const int READER_COM_TYPE_NET = 1;   //网口通信
        /// <summary>
        /// Holds READER_COM_TYPE_UART or READER_COM_TYPE_NET; as an int field it starts at 0, the
        /// UART value, before any link is opened.
        /// </summary>
        public int comType;
        /// <summary>
        /// Modbus slave address sent with every request; replaced by the low 8 bits of the address
        /// passed to either open method.
        /// </summary>
        private byte deviceAddr=1;

        /// <summary>
        /// Reset to false at the start of every ClearRxBuffer and set to true only when that
        /// discard throws, so it reflects the most recent clearing attempt.
        /// </summary>
        public static bool bComError = false;      //对象外部访问,故标记为静态.

        /// <summary>
        /// IP
        /// </summary>
        /// <param name="idata"></param>
        /// <returns></returns>
        private string ConvertIPbyUShort(UInt16 idata)
        {
            string strIp = "";
            // Splits a 16-bit word into two dotted decimal octets, high byte first: 0xC0A8 gives
            // "192.168". A value of 0 returns the empty string rather than "0.0".
            if (idata > 0)
            {
                UInt16 ipH, ipL;
                ipH = (UInt16)((idata >> 8) & 0xff);
                ipL = (UInt16)(idata & 0xff);
                strIp = string.Format("{0}.{1}", ipH, ipL);
            }

            return strIp;
        }

        private void ConvertUShortbyIP(string strTmIp, ref UInt16[] ip)
        {
            string[] strTmIpArrary = strTmIp.Split('.');
            if (strTmIpArrary.Length == 4)
            {
                UInt16 ipBit1 = 0;
                UInt16 ipBit2 = 0;
                UInt16 ipBit3 = 0;
                UInt16 ipBit4 = 0;
                if (!string.IsNullOrWhiteSpace(strTmIpArrary[0]))
                {
                    ipBit1 = UInt16.Parse(strTmIpArrary[0]);
                }
                if (!string.IsNullOrWhiteSpace(strTmIpArrary[1]))
                {
                    ipBit2 = UInt16.Parse(strTmIpArrary[1]);
                }
                if (!string.IsNullOrWhiteSpace(strTmIpArrary[2]))
                {
                    ipBit3 = UInt16.Parse(strTmIpArrary[2]);
                }
                if (!string.IsNullOrWhiteSpace(strTmIpArrary[3]))
                {
                    ipBit4 = UInt16.Parse(strTmIpArrary[3]);
                }
                ip[0] = (UInt16)((ipBit1 << 8) + ipBit2);
                ip[1] = (UInt16)((ipBit3 << 8) + ipBit4);
            }
        }

        /// <summary>
        /// Turns dataLen bytes of register data into hex text, reading dataLen / 2 registers
        /// starting at index 3, high byte of each first.
        /// </summary>
        private string ConvertEpc(UInt16[] data, UInt16 dataLen)
        {
            string epc = "";
            int datalen = data.Length;
            int i = 0;
            int j = 0;
            int addr = 3;

            int bytelen = dataLen / 2;

            // Builds text only when the array has more than dataLen / 2 entries and no more than
            // READER_MTAG_NUM (16); otherwise the result stays empty.
            if ((datalen > bytelen) && (datalen <= READER_MTAG_NUM))
            {
                byte[] value4 = new byte[dataLen];

                for (i = 0; i < bytelen; i++)
                {
                    UInt16 value16 = data[addr++];
                    value4[j++] = (byte)((value16 >> 8) & 0xff);
                    value4[j++] = (byte)(value16 & 0xff);
                }
                
                // j advances two per register, so it equals dataLen only for an even length:
                // dataLen 12 reads data[3] to data[8] and gives 12 bytes, while dataLen 11 fills
                // 10 and returns "".
                if (j == dataLen)
                {
                    epc = ConvertFounction.ToHexString(value4, dataLen);
                }
            }

            return epc;
        }

        /// <summary>
        /// 接口公共部分
        /// </summary>
        /// <param name="mode">0:串口 1:网口</param>
        private void ReaderSetComType(int mode)
        {
            // Switching type closes both links, so that no link of the other kind is left open.
            switch (mode)
            {
                // A mode that is neither constant matches no case, so nothing is closed and
                // comType keeps its old value.
                case READER_COM_TYPE_UART://UART
                    ReaderCloseTcpServer();
                    ReaderCloseCom();
                    comType = READER_COM_TYPE_UART;
                    break;
                case READER_COM_TYPE_NET://NET
                    ReaderCloseCom();
                    ReaderCloseTcpServer();
                    comType = READER_COM_TYPE_NET;
                    break;
            }
        }

        /// <summary>
        /// 连接串口
        /// </summary>
        /// <param name="name"></param>
        /// <param name="baudrate"></param>
        /// <returns></returns>
        public int ReaderOpenCom(string name, string baudrate, int device_Addr)
        {
            // Returns 0 once the RTU master exists and -1 when the port name or baud rate is
            // blank.
            int iret = -1;

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(baudrate))
            {
                return iret;
            }
            // The switch closes and nulls serialPort, so the null check below always creates a new
            // port with the given name and rate.
            ReaderSetComType(0);
            // Convert.ToInt32 and Open are outside any try, so a non-numeric baud rate or a port
            // that cannot be opened throws to the caller.
            int nBaudRate = Convert.ToInt32(baudrate);
            if (serialPort == null)
            {
                serialPort = new SerialPort(name, nBaudRate);
            }

            serialPort.ReadTimeout = 0;
            serialPort.Open();
            master = Modbus.Device.ModbusSerialMaster.CreateRtu(serialPort);           // ResponseAddress为下位机的设备地址
            if (master != null)
            {
                // No retries and 1000 ms read and write limits, so a silent reader fails one
                // request after about a second; ReaderSetRspTimeout can change the read limit
                // later.
                master.Transport.Retries = 0;   // 不重发
                master.Transport.ReadTimeout = 1000;
                master.Transport.WriteTimeout = 1000;
                // The cast keeps only the low byte, e.g. 300 becomes 44.
                deviceAddr = (byte)(device_Addr);//restore device address;
                iret = 0;
            }

            return iret;
        }

        /// <summary>
        /// 关闭连接串口
        /// </summary>
        public void ReaderCloseCom()
        {
            // Closing errors are ignored so that the reference and the master are still cleared
            // below.
            if (serialPort != null)
            {
                try
                {
                    serialPort.Close();
                }
                catch (Exception)
                { }

                serialPort = null;
            }

            if (master != null)
            {
                // 销毁                    
                master.Dispose();
                master = null;
            }
        }

        /// <summary>
        /// Changes only the read timeout of the active master; it dereferences master or masterIp
        /// directly, so a link must already be open.
        /// </summary>
        public void ReaderSetRspTimeout(int to)
        {
            if (comType == READER_COM_TYPE_UART)
            {
                master.Transport.ReadTimeout = to;
            }
            else if (comType == READER_COM_TYPE_NET)
            {
                masterIp.Transport.ReadTimeout = to;
            }
        }


        /// <summary>
        /// 连接到TCP服务器
        /// </summary>
        /// <param name="ipStr"></param>
        /// <param name="portStr"></param>
        /// <returns></returns>
        public int ReaderConnectTcpServer(string ipStr, string portStr, int device_Addr)
        {
            // Returns 0 after connecting and creating the TCP master, and -1 on a timeout or on
            // any exception, including a port string that is not a number.
            int iCon = 0;
            int iret = -1;

            ReaderSetComType(1);
            try
            {
                iCon = Convert.ToInt32(portStr);
                clientSocket = new TcpClient();

                // The connect attempt waits at most 1000 ms and then gives up. A connect that
                // fails fast also completes, and EndConnect then throws.
                IAsyncResult ar = clientSocket.BeginConnect(ipStr, iCon, null, null);
                ar.AsyncWaitHandle.WaitOne(1000);//最大超时等待1000ms
                if (!ar.IsCompleted)
                {
                    clientSocket.Close();
                    clientSocket = null;
                    return -1;
                }
                clientSocket.EndConnect(ar);

                // The Modbus TCP master is created only after EndConnect succeeds, with the same
                // no-retry, 1000 ms settings as the serial path.
                masterIp = ModbusIpMaster.CreateIp(clientSocket);  // 创建Modbus主机
                masterIp.Transport.Retries = 0;   //don't have to do retries
                masterIp.Transport.ReadTimeout = 1000;
                masterIp.Transport.WriteTimeout = 1000;
                deviceAddr = (byte)device_Addr;//restore device address;

                return 0;

            }
            catch (Exception)
            {
                // On failure the half-made client is closed and dropped; masterIp stays null, as
                // ReaderSetComType left it.
                if (clientSocket != null)
                    clientSocket.Close();
                clientSocket = null;
            }

            return iret;
        }

        /// <summary>
        /// 断开TCP服务器
        /// </summary>
        public void ReaderCloseTcpServer()
        {
            // The client is closed only if it still reports Connected, but the reference is
            // cleared either way; masterIp is disposed afterwards.
            if (clientSocket != null)
            {
                if (clientSocket.Connected)
                {
                    try
                    {
                        clientSocket.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                clientSocket = null;
            }

            if (masterIp != null)
            {
                // 销毁                    
                masterIp.Dispose();
                masterIp = null;
            }
        }

        /// <summary>
        /// Discards bytes already waiting on the link before a request, so a Modbus response is not
        /// read together with leftover data. Returns false, with bComError set, only when the
        /// discard throws; an unknown comType returns true.
        /// </summary>
        private bool ClearRxBuffer()
        {
            bool result = true;
            bComError = false;
            try
            {
                if (comType == READER_COM_TYPE_UART)
                {
                    serialPort.ReadExisting();
                    return result;
                }
                else if (comType == READER_COM_TYPE_NET)
                {
                    // Poll with a zero timeout does not wait; when it reports readable, one
                    // Receive of up to ReceiveBufferSize bytes is thrown away, and any bytes
                    // beyond that single read stay queued.
                    if (clientSocket.Client.Poll(0, SelectMode.SelectRead))
                    {
                        byte[] readBuf = new byte[clientSocket.ReceiveBufferSize];
                        clientSocket.Client.Receive(readBuf);
                        return result;
                    }
                    return result;
                }
                return result;
            }
            catch (Exception)
            {
                bComError = true;
                return false;
            }
        }
        /// <summary>
        /// The three wrappers send to the master matching comType and return null, or do nothing
        /// for writes, when comType is neither value; library exceptions are not caught here, so
        /// each caller's catch handles timeouts and Modbus errors.
        /// </summary>
        private UInt16[] ReadHoldingRegisters(byte slaveAddress, UInt16 startAddress, UInt16 numberOfPoints)
        {
            if (comType == READER_COM_TYPE_UART)
            {
                return master.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints);
            }
            else if (comType == READER_COM_TYPE_NET)
            {
                return masterIp.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints);
            }
            return null;
        }
        private void WriteMultipleRegisters(byte slaveAddress, UInt16 startAddress, UInt16[] data)
        {
            if (comType == READER_COM_TYPE_UART)
            {
                master.WriteMultipleRegisters(slaveAddress, startAddress, data);
            }
            else if (comType == READER_COM_TYPE_NET)
            {
                masterIp.WriteMultipleRegisters(slaveAddress, startAddress, data);
            }
        }
        private UInt16[] ReadInputRegisters(byte slaveAddress, UInt16 startAddress, UInt16 numberOfPoints)
        {
            if (comType == READER_COM_TYPE_UART)
            {
                return master.ReadInputRegisters(slaveAddress, startAddress, numberOfPoints);
            }
            else if (comType == READER_COM_TYPE_NET)
            {
                return masterIp.ReadInputRegisters(slaveAddress, startAddress, numberOfPoints);
            }
            return null;
        }

        /// <summary>
        /// Reads register 0x0006, the trigger mode word that GetBaseParams stores in trgMode, and
        /// returns it as 0 to 65535, or -1 on a clear failure, an exception or a null read.
        /// </summary>
        public int GetWorkMode()
        {
            int iret = -1;

            if (!ClearRxBuffer())
            {
                return -1;
            }

            UInt16[] deviceParams = new UInt16[17];

            try
            {
                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0006, 0x0001);
                if (deviceParams != null)
                {
                    return deviceParams[0];
                }
                return iret;
            }
            catch (Exception err)
            {
                return -1;
            }
        }

        /// <summary>
        /// Reads the 17 base registers 0x0000-0x0010 into devParams in register order and derives
        /// bEnMTag and bEnMAnt from trgMode.
        /// </summary>
        public bool GetBaseParams(ref READER_BASE_PARAMS devParams)
        {
            //clear param
            if (!ClearRxBuffer())
            {
                return false;
            }
            // The flags are cleared before the read, so they stay false whenever the read fails or
            // returns null.
            devParams.bEnMAnt = false;
            devParams.bEnMTag = false;

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[17];
            //3.74以上协议
            try
            {
                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0000, 0x0011);
                if (deviceParams != null)
                {
                    devParams.addr = deviceParams[0];
                    devParams.br = deviceParams[1];
                    devParams.buzzer = deviceParams[2];
                    devParams.rfuAddr003 = deviceParams[3];
                    devParams.opTagRepeatNum = deviceParams[4];
                    devParams.rfuAddr005 = deviceParams[5];

                    devParams.trgMode = deviceParams[6];
                    devParams.opTagMode = deviceParams[7];
                    devParams.opTagTimeoutTick = deviceParams[8];
                    devParams.trgTimerTick = deviceParams[9];

                    devParams.recordFrameFormat = deviceParams[10];
                    devParams.recordFrameHeader = deviceParams[11];
                    devParams.repeatTagKeepTick = deviceParams[12];

                    devParams.rfuAddr00D = deviceParams[13];
                    devParams.rfuAddr00E = deviceParams[14];
                    devParams.rfuAddr00F = deviceParams[15];
                    devParams.rfuAddr010 = deviceParams[16];

                    // Each flag is tested separately: trgMode 0x8080 sets both, 0x0080 only
                    // bEnMAnt, 0x0001 neither.
                    if ((devParams.trgMode & READER_TRG_MODE_MTAG) == READER_TRG_MODE_MTAG)//多标签读取模式
                    {
                        devParams.bEnMTag = true;
                    }
                    if ((devParams.trgMode & READER_TRG_MODE_MANT) == READER_TRG_MODE_MANT)//天线轮询模式
                    {
                        devParams.bEnMAnt = true;
                        return bResult;
                    }

                    return bResult;
                }
                else
                {
                    // A null read, which happens only when comType is neither link type, still
                    // returns true with the fields unchanged.
                    return bResult;
                }
            }

            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the 17 struct fields to 0x0000-0x0010 in the same order GetBaseParams reads them,
        /// then sets bEnMTag and bEnMAnt from the trgMode just written rather than from a
        /// read-back.
        /// </summary>
        public bool SetBaseParams(ref READER_BASE_PARAMS devParams)
        {
            //clear param
            if (!ClearRxBuffer())
            {
                return false;
            }
            devParams.bEnMAnt = false;
            devParams.bEnMTag = false;

            bool bResult = true;

            //3.74以上协议
            UInt16[] deviceParams = new UInt16[] { devParams.addr,devParams.br, devParams.buzzer,
                                                   devParams.rfuAddr003,devParams.opTagRepeatNum,
                                                   devParams.rfuAddr005,
                                                   devParams.trgMode, devParams.opTagMode, devParams.opTagTimeoutTick,devParams.trgTimerTick,
                                                   devParams.recordFrameFormat, devParams.recordFrameHeader,
                                                   devParams.repeatTagKeepTick, devParams.rfuAddr00D,
                                                   devParams.rfuAddr00E, devParams.rfuAddr00F, devParams.rfuAddr010};
            try
            {
                // If the write throws, the flags stay false, as they were cleared above.
                WriteMultipleRegisters(deviceAddr, 0x0000, deviceParams);

                if ((devParams.trgMode & READER_TRG_MODE_MTAG) == READER_TRG_MODE_MTAG)//多标签读取模式
                {
                    devParams.bEnMTag = true;
                }
                if ((devParams.trgMode & READER_TRG_MODE_MANT) == READER_TRG_MODE_MANT)//天线轮询模式
                {
                    devParams.bEnMAnt = true;
                    return bResult;
                }
                return bResult;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the two key words at 0x0011-0x0012, high word first; like the other getters it
        /// returns true with keyParams unchanged on a null read.
        /// </summary>
        public bool GetKeyParams(ref READER_KEY_PARAMS keyParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[2];

            try
            {
                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0011, 0x0002);
                if (deviceParams != null)
                {
                    keyParams.opTagkeyHi = deviceParams[0];
                    keyParams.opTagkeyLo = deviceParams[1];

                    return bResult;
                }
                else
                {
                    return bResult;
                }
            }

            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the high then the low key word to 0x0011-0x0012 in one request.
        /// </summary>
        public bool SetKeyParams(READER_KEY_PARAMS keyParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[] { keyParams.opTagkeyHi, keyParams.opTagkeyLo };

            try
            {
                WriteMultipleRegisters(deviceAddr, 0x0011, deviceParams);

                return bResult;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads mode, bank address and bank count from 0x04F0-0x04F2 into the three mtagParams
        /// fields.
        /// </summary>
        public bool GetMTagBankParams(ref READER_MTAG_PARAMS mtagParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[3];

            try
            {
                deviceParams = ReadHoldingRegisters(deviceAddr, (UInt16)READER_HOLDREG_MTAG_PARAMS_BANK_ADDR, 0x0003);
                if (deviceParams != null)
                {
                    mtagParams.mode = deviceParams[0];
                    mtagParams.bankMemAddr = deviceParams[1];
                    mtagParams.bankMemNum = deviceParams[2];

                    return bResult;
                }
                else
                {
                    return bResult;
                }
            }

            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the same three fields back to 0x04F0-0x04F2 in one request.
        /// </summary>
        public bool SetMTagBankParams(READER_MTAG_PARAMS mtagParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[] { mtagParams.mode, mtagParams.bankMemAddr, mtagParams.bankMemNum };

            try
            {
                WriteMultipleRegisters(deviceAddr, (UInt16)READER_HOLDREG_MTAG_PARAMS_BANK_ADDR, deviceParams);

                return bResult;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fills only the stop fields from 0x04F3-0x04F4; the bank fields filled by
        /// GetMTagBankParams are left as they were, so both calls can share one struct.
        /// </summary>
        public bool GetMTagStopParams(ref READER_MTAG_PARAMS mtagParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[2];

            try
            {
                deviceParams = ReadHoldingRegisters(deviceAddr, (UInt16)READER_HOLDREG_MTAG_PARAMS_STOP_ADDR, 0x0002);
                if (deviceParams != null)
                {
                    mtagParams.stopIdleNum = deviceParams[0];
                    mtagParams.stopTagNum = deviceParams[1];

                    return bResult;
                }
                else
                {
                    return bResult;
                }
            }

            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes stopIdleNum then stopTagNum to 0x04F3-0x04F4.
        /// </summary>
        public bool SetMTagStopParams(READER_MTAG_PARAMS mtagParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[] { mtagParams.stopIdleNum, mtagParams.stopTagNum };

            try
            {
                WriteMultipleRegisters(deviceAddr, (UInt16)READER_HOLDREG_MTAG_PARAMS_STOP_ADDR, deviceParams);

                return bResult;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the tag operation register address and count from 0x0014-0x0015.
        /// </summary>
        public bool GetRwAddrParams(ref READER_RWADDR_PARAMS rwAddrParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[2];

            try
            {
                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0014, 0x0002);
                if (deviceParams != null)
                {
                    rwAddrParams.opTagRegAddr = deviceParams[0];
                    rwAddrParams.opTagRegNum = deviceParams[1];

                    return bResult;
                }
                else
                {
                    return bResult;
                }
            }

            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the power register 0x0100 into rwPower.power; GetUHFPowerParams reads the same
        /// register into a different struct.
        /// </summary>
        public bool GetRwPower(ref READER_UHF_POWER rwPower)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[1];
            try
            {
                deviceParams = ReadHoldingRegisters(deviceAddr, READER_UHF_RFPWR_PARAMS_ADDR, READER_UHF_RFPWR_PARAMS_NUM);
                if (deviceParams != null)
                {
                    rwPower.power = deviceParams[0];
                    return bResult;
                }
                else
                {
                    return bResult;
                }
            }

            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the address then the count to 0x0014-0x0015.
        /// </summary>
        public bool SetRwAddrParams(READER_RWADDR_PARAMS rwAddrParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = true;

            UInt16[] deviceParams = new UInt16[] { rwAddrParams.opTagRegAddr, rwAddrParams.opTagRegNum };

            try
            {
                WriteMultipleRegisters(deviceAddr, 0x0014, deviceParams);

                return bResult;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// The UHF getters from here on return true after any read that does not throw, even when
        /// the wrapper gave null and no field was set; only a clear failure or an exception gives
        /// false.
        /// </summary>
        public bool GetUHFPowerParams(ref READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[1];
                deviceParams = ReadHoldingRegisters(deviceAddr, READER_UHF_RFPWR_PARAMS_ADDR, READER_UHF_RFPWR_PARAMS_NUM);
                if (deviceParams != null)
                {
                    uhfParams.rfPower = deviceParams[0];
                }
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes rfPower alone to 0x0100, the register GetUHFPowerParams reads.
        /// </summary>
        public bool SetUHFPowerParams(READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[] { uhfParams.rfPower };
                WriteMultipleRegisters(deviceAddr, 0x0100, deviceParams);
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the return loss threshold at 0x0106 into rtlThrld.
        /// </summary>
        public bool GetUHFReturnLossThrldParams(ref READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = null;


                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0106, 0x0001);//0x0106
                if (deviceParams != null)
                {
                    uhfParams.rtlThrld = deviceParams[0];
                }
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the return loss at 0x0109 into rtl.
        /// </summary>
        public bool GetUHFReturnLossParams(ref READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[1];
                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0109, 0x0001);//修改为此地址不兼容
                if (deviceParams != null)
                {
                    uhfParams.rtl = deviceParams[0];
                }
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the antenna index at 0x010A, then the four antenna powers at 0x010B-0x010E.
        /// </summary>
        public bool GetCurAntInfo(ref READER_MANT_INFO mAntInfo)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = null;

                deviceParams = ReadHoldingRegisters(deviceAddr, 0x010a, 0x0001);
                if (deviceParams != null)
                {
                    mAntInfo.curAntIndex = deviceParams[0];

                    // The power read runs only after the index read gives data; if it throws,
                    // curAntIndex is already updated but the method returns false.
                    deviceParams = ReadHoldingRegisters(deviceAddr, 0x010b, 0x0004);
                    if (deviceParams != null)
                    {
                        mAntInfo.mAnt1Pwr = deviceParams[0];
                        mAntInfo.mAnt2Pwr = deviceParams[1];
                        mAntInfo.mAnt3Pwr = deviceParams[2];
                        mAntInfo.mAnt4Pwr = deviceParams[3];
                    }
                }
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends two separate write requests, index then powers; if the second throws, the index
        /// change has already reached the reader and the method still returns false.
        /// </summary>
        public bool SetCurAntInfo(READER_MANT_INFO mAntInfo)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[] { (UInt16)mAntInfo.curAntIndex };
                WriteMultipleRegisters(deviceAddr, 0x010a, deviceParams);

                deviceParams = new UInt16[] {(UInt16)mAntInfo.mAnt1Pwr,
                                                    (UInt16)mAntInfo.mAnt2Pwr,
                                                    (UInt16)mAntInfo.mAnt3Pwr,
                                                    (UInt16)mAntInfo.mAnt4Pwr};
                WriteMultipleRegisters(deviceAddr, 0x010b, deviceParams);

                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads ten registers from 0x0100 to 0x0109 in one request, filling every UHF field
        /// including temperature and return loss.
        /// </summary>
        public bool GetUHFAllParams(ref READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[10];
                deviceParams = ReadHoldingRegisters(deviceAddr, READER_UHF_RFPWR_PARAMS_ADDR, READER_UHF_ALL_RPARAMS_NUM);
                if (deviceParams != null)
                {
                    uhfParams.rfPower = deviceParams[0];
                    uhfParams.frqRegion = deviceParams[1];
                    uhfParams.startFreqPoint = deviceParams[2];
                    uhfParams.endFreqPoint = deviceParams[3];
                    // Two registers form one 32-bit value, high word first: 0x000D and 0x7A20 give
                    // 0x000D7A20.
                    uhfParams.startFrq = ((UInt32)deviceParams[4] << 16) + deviceParams[5];
                    uhfParams.rtlThrld = deviceParams[6];
                    uhfParams.linkMode = deviceParams[7];
                    uhfParams.temperature = deviceParams[8];
                    uhfParams.rtl = deviceParams[9];
                }
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes mode to 0x0019; the cast keeps the low 16 bits, so 0x10001 becomes 1.
        /// </summary>
        public bool SetReadTagErrMode(int mode)
        {
            bool bResult = true;
            if (!ClearRxBuffer())
            {
                return false;
            }

            try
            {
                UInt16[] deviceParams = new UInt16[] { (UInt16)mode };
                WriteMultipleRegisters(deviceAddr, 0x0019, deviceParams);
                return bResult;
            }
            catch (Exception err)
            {
                string strErr = err.Message;
                return false;
            }
        }

        /// <summary>
        /// Unlike the UHF getters, a null read returns false here and mode is left unchanged.
        /// </summary>
        public bool GetReadTagRspErrMode(ref int mode)
        {
            bool bResult = true;
            if (!ClearRxBuffer())
            {
                return false;
            }

            try
            {
                UInt16[] deviceParams = null;
                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0019, 0x0001);
                if (deviceParams == null)
                {
                    return false;
                }
                mode = deviceParams[0];
                return bResult;
            }
            catch (Exception err)
            {
                string strErr = err.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes eight registers from 0x0100 to 0x0107 in one request; temperature and rtl are not
        /// sent.
        /// </summary>
        public bool SetUHFAllParams(READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                // startFrq is split high word first, 0x000D7A20 becoming 0x000D then 0x7A20,
                // matching how GetUHFAllParams rejoins it.
                UInt16[] deviceParams = new UInt16[] {uhfParams.rfPower,
                                                    uhfParams.frqRegion,
                                                    uhfParams.startFreqPoint,
                                                    uhfParams.endFreqPoint,
                                                    (UInt16)(uhfParams.startFrq>>16),
                                                    (UInt16)(uhfParams.startFrq & 0xffff),
                                                    uhfParams.rtlThrld,
                                                    uhfParams.linkMode};
                WriteMultipleRegisters(deviceAddr, 0x0100, deviceParams);
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes rtlThrld alone to 0x0106.
        /// </summary>
        public bool SetUHFReturnLossThrldParams(READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[] { uhfParams.rtlThrld };
                WriteMultipleRegisters(deviceAddr, 0x0106, deviceParams);
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the temperature register 0x0108 into temperature.
        /// </summary>
        public bool GetUHFTemprParams(ref READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[1];
                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0108, 0x0001);
                if (deviceParams != null)
                {
                    uhfParams.temperature = deviceParams[0];
                }
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// 263 is 0x0107, the link register named READER_UHF_RFLNK_PARAMS_ADDR.
        /// </summary>
        public bool GetUHFLinkParams(ref READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[1];
                deviceParams = ReadHoldingRegisters(deviceAddr, 263, 0x0001);
                if (deviceParams != null)
                {
                    uhfParams.linkMode = deviceParams[0];
                }
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes linkMode to 0x0107 (263).
        /// </summary>
        public bool SetUHFLinkParams(READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[] { uhfParams.linkMode };
                WriteMultipleRegisters(deviceAddr, 263, deviceParams);
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the five frequency registers 0x0101-0x0105, the same words SetUHFAllParams sends
        /// after rfPower.
        /// </summary>
        public bool SetUHFFrequentParams(READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[] {
                                                    uhfParams.frqRegion,
                                                    uhfParams.startFreqPoint,
                                                    uhfParams.endFreqPoint,
                                                    (UInt16)(uhfParams.startFrq >>16),
                                                    (UInt16)(uhfParams.startFrq & 0xffff)};
                WriteMultipleRegisters(deviceAddr, 0x0101, deviceParams);
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads 0x0101-0x0105 and rejoins startFrq from the last two words, high word first.
        /// </summary>
        public bool GetUHFFrequentParams(ref READER_UHF_PARAMS uhfParams)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;

            try
            {
                UInt16[] deviceParams = new UInt16[0x0005];
                deviceParams = ReadHoldingRegisters(deviceAddr, 0x0101, 0x0005);
                if (deviceParams != null)
                {
                    uhfParams.frqRegion = deviceParams[0];
                    uhfParams.startFreqPoint = deviceParams[1];
                    uhfParams.endFreqPoint = deviceParams[2];
                    uhfParams.startFrq = ((UInt32)deviceParams[3] << 16) + deviceParams[4];
                }
                return true;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads 33 registers from 0x0200: word 0 is the EPC length in bytes and the bytes follow
        /// two per register, high byte first. Returns 0 for a tag, 255 or 254 for special length
        /// words, 99 when clearing fails or the request times out, and otherwise a digit taken from
        /// a Modbus error message, or 4.
        /// </summary>
        public int ReadUHFTagEpc(ref READER_UHF_TAG uhf_Tag)
        {
            if (!ClearRxBuffer())
            {
                return 99;
            }

            int iret = 0;
            UInt16[] deviceInfo = new UInt16[1];

            try
            {
                UInt16 result;

                deviceInfo = ReadHoldingRegisters(deviceAddr, READER_UHF_EPCINFO_ADDR, READER_UHF_EPCINFO_SIZE);
                result = deviceInfo[0];
                uhf_Tag.epclen = 0;
                uhf_Tag.epc = "";
                // Lengths over 64 become 0, so the loops below never index past the 32 data
                // registers; the special words 0xffff and 0xfefe fall in this case.
                if (result > 64)
                {
                    uhf_Tag.epclen = 0;
                }
                else
                {
                    uhf_Tag.epclen = result;
                }
                // Whole registers give four hex digits each; for epclen 5 the loop adds
                // deviceInfo[1] and [2] (8 digits) and the odd step adds the high byte of
                // deviceInfo[3], giving 10 digits.
                for (int n = 0; n < (uhf_Tag.epclen >> 1); n++)
                {
                    uhf_Tag.epc += deviceInfo[1 + n].ToString("X").PadLeft(4, '0');
                }
                if ((uhf_Tag.epclen & 0x01) == 1)
                {
                    uhf_Tag.epc += ((deviceInfo[1 + (uhf_Tag.epclen >> 1)] >> 8) & 0xff).ToString("X").PadLeft(2, '0');
                }

                // The switch tests the raw length word, not the clamped one, so 0x0000 and 0xffff
                // report 255 and 0xfefe reports 254, each with an empty epc.
                switch (result)
                {
                    case 0x0000:
                    case 0xffff:
                        iret = 255;
                        break;
                    case 0xfefe:
                        iret = 254;
                        break;
                    default:
                        break;
                }
                return iret;
            }
            catch (Exception err)
            {
                string strErr = err.Message;
                // Compares the message with a fixed Chinese timeout text; a match returns 99.
                if ("操作已超时。".Equals(strErr))
                {
                    return 99;
                }
                // For a message containing "Exception Code: " after its first character, the
                // single character following it is parsed: "... Exception Code: 2 ..." returns 2.
                // Any other message returns 4.
                int extLen = "Exception Code: ".Length;
                int iPos = strErr.IndexOf("Exception Code: ");
                if (iPos > 0)
                {
                    iPos += extLen;
                    string strerror_n = strErr.Substring(iPos, 1);
                    if (!string.IsNullOrWhiteSpace(strerror_n))
                    {
                        return int.Parse(strerror_n);
                    }
                    else
                    {
                        return 4;
                    }
                }
                else
                {
                    return 4;
                }
            }
        }

        /// <summary>
        /// 将uint16 软件版本转换为可读字符串
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public string GetSoftVersion(UInt16 v)
        {
            string strDate = "V" + ((v >> 12) & 0xf).ToString("X") + "." +
                      ((v >> 8) & 0xf).ToString("X") + "." +
                      ((v >> 4) & 0xf).ToString("X") + "." +
                      ((v >> 0) & 0xf).ToString("X");

            return strDate;
        }

        /// <summary>
        /// Reads device information from input registers, trying the main read up to three times
        /// and stopping at the first attempt that completes. ClearRxBuffer runs once before the
        /// loop, not before each retry.
        /// </summary>
        public bool GetDeviceInfo(ref READER_DEVICE_INFO deviceInfo)
        {
            deviceInfo.bMAnt = false;

            if (!ClearRxBuffer())
            {
                return false;
            }

            bool bResult = false;
            int i = 0;
            UInt16[] tmp = null;
            for (i = 0; i < 3; i++)
            {
                try
                {
                    bResult = false;
                    UInt16[] sysinfo = null;
                    sysinfo = ReadInputRegisters(deviceAddr,
                                        (UInt16)READER_INFO_PARAMS_ADDR,
                                        (UInt16)READER_INFO_PARAMS_NUM);

                    // A null block skips to the next attempt; after three nulls or exceptions the
                    // method returns false.
                    if (sysinfo == null)
                        continue;

                    deviceInfo.typeHi = sysinfo[0];
                    deviceInfo.typeLo = sysinfo[1];

                    deviceInfo.verSoft = GetSoftVersion(sysinfo[2]);
                    deviceInfo.errCode = sysinfo[3];

                    //超高频硬件配置、拓展配置
                    deviceInfo.typeEx = ((UInt32)sysinfo[4]) << 16 | sysinfo[5];
                    // opTime is the raw word times 5 cut to 16 bits, the counters join two words
                    // high first, and rssi is the register negated, so 60 becomes -60.
                    deviceInfo.opTime = (UInt16)(sysinfo[6] * 5);
                    deviceInfo.opCount = ((UInt32)sysinfo[7] << 16) | sysinfo[8];
                    deviceInfo.okCount = ((UInt32)sysinfo[9] << 16) | sysinfo[10];
                    deviceInfo.rssi = sysinfo[11] * -1;
                    // Default maximum of 16 tags, replaced below when the reader reports its own
                    // counts.
                    deviceInfo.maxTagNum = READER_MTAG_NUM;
                    // Either flag bit in typeHi asks for register 0x000C: low byte is the antenna
                    // count and high byte the tag count, so 0x1004 gives 4 antennas, 16 tags and
                    // bMAnt true.
                    if (((deviceInfo.typeHi & 0x8000) == 0x8000) || ((deviceInfo.typeHi & 0x80) == 0x80))
                    {
                        //may has mult-ant/mult-tag feature
                        sysinfo = ReadInputRegisters(deviceAddr,
                                          (UInt16)READER_INFO_PARAMS_MANTTAG_ADDR,
                                          (UInt16)READER_INFO_PARAMS_MANTTAG_NUM);
                        if (sysinfo != null)
                        {
                            deviceInfo.maxAntNum = sysinfo[0] & 0xff;
                            if (deviceInfo.maxAntNum > 1)
                            {
                                deviceInfo.bMAnt = true;
                            }
                            deviceInfo.maxTagNum = (sysinfo[0] >> 8) & 0xff;
                        }
                    }
                    // Bit 0x8000 of typeLo asks for register 0x000D: high byte is the output port
                    // count and low byte the input count, e.g. 0x0204 means 2 outputs and 4
                    // inputs.
                    if ((deviceInfo.typeLo & 0x8000) == 0x8000)
                    {
                        sysinfo = ReadInputRegisters(deviceAddr, (UInt16)READER_INFO_PARAMS_IO_ADDR, (UInt16)READER_INFO_PARAMS_IO_NUM);
                        if (sysinfo != null)
                        {
                            deviceInfo.bIo = true;
                            deviceInfo.outPortNum = (sysinfo[0] >> 8) & 0xff;
                            deviceInfo.inPortNum = sysinfo[0] & 0xff;
                        }
                    }

                    bResult = true;
                    break;
                }
                catch (Exception err)
                {
                    bResult = false;
                }
            }
            return bResult;
        }

        /// <summary>
        /// Returns whatever the reader has already sent, without sending a request or clearing
        /// first, so it picks up data the reader sends by itself. An empty string means nothing was
        /// waiting or a read threw.
        /// </summary>
        public string ReceiveAutoTagInfo()
        {
            string strTagInfo = "";
            try
            {
                if (comType == READER_COM_TYPE_UART)
                {

                    strTagInfo = serialPort.ReadExisting();
                    return strTagInfo;
                }
                else if (comType == READER_COM_TYPE_NET)
                {
                    // The network path checks DataAvailable so it never blocks, reads at most 1024
                    // bytes once and decodes them as ASCII; further bytes wait for the next call.
                    NetworkStream myNetworkStream = clientSocket.GetStream();
                    if (myNetworkStream.CanRead)
                    {                        
                        if (myNetworkStream.DataAvailable)
                        {
                            Byte[] readBytes = new Byte[1024];
                            Int32 numberOfBytesRead = myNetworkStream.Read(readBytes, 0, readBytes.Length);
                            strTagInfo = Encoding.ASCII.GetString(readBytes, 0, numberOfBytesRead);
                            return strTagInfo;
                        }
                        return strTagInfo;
                    }
                    return strTagInfo;              
                }
                return strTagInfo;
            }
            catch (Exception err)
            {
                return strTagInfo;
            }
        }

        /// <summary>
        /// Reads any register range the caller names; on a clear failure it returns null with
        /// strErr untouched, on an exception null with strErr set to the message.
        /// </summary>
        public UInt16[] ReadMTagMemory(ref string strErr, UInt16 regAddr, UInt16 regNum)
        {
            if (!ClearRxBuffer())
            {
                return null;
            }

            UInt16[] deviceInfo=null;

            try
            {
                deviceInfo = ReadHoldingRegisters(deviceAddr, regAddr, regNum);

                return deviceInfo;
            }
            catch (Exception e)
            {
                strErr = e.Message;
                return null;
            }
        }
        /// <summary>
        /// Same steps as ReadMTagMemory, for the multi-antenna area.
        /// </summary>
        public UInt16[] ReadMAntMemory(ref string strErr, UInt16 regAddr, UInt16 regNum)
        {
            if (!ClearRxBuffer())
            {
                return null;
            }

            UInt16[] deviceInfo = null;

            try
            {
                deviceInfo = ReadHoldingRegisters(deviceAddr, regAddr, regNum);

                return deviceInfo;
            }
            catch (Exception e)
            {
                strErr = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Reads 3 * antNum + 2 registers from 0xF00: word 0 is antAddrLo, word 1 antAddrHi, then
        /// bank, start and num for each antenna.
        /// </summary>
        public bool GetMAntParams(ref READER_MANTPARAMS mAntParams, int antNum)
        {
            bool bResult = true;

            bResult = ClearRxBuffer();
            if (!bResult)
            {
                return bResult;
            }

            int len = 0;

            // For antNum 4 this reads 14 registers, and antenna index 1 takes words 5, 6 and 7;
            // antOpRegParams must hold at least antNum entries.
            len = READER_ONE_ANT_REG_NUM * antNum + 2;

            mAntParams.antAddrHi = 0;
            mAntParams.antAddrLo = 0;

            try
            {
                UInt16[] mAntparam = null;

                mAntparam = (UInt16[])ReadHoldingRegisters(deviceAddr, (UInt16)READER_MANT_PARAMS_ADDR, (UInt16)len);

                // A null read returns true with both address words zero and the antenna entries
                // untouched.
                if (mAntparam == null)
                {
                    mAntParams.antAddrHi = 0;
                    mAntParams.antAddrLo = 0;
                    return bResult;
                }

                int i = 0;
                mAntParams.antAddrLo = (UInt16)mAntparam[0];
                mAntParams.antAddrHi = (UInt16)mAntparam[1];
                for (i = 0; i < antNum; i++)
                {
                    mAntParams.antOpRegParams[i].bank = mAntparam[2 + i * READER_ONE_ANT_REG_NUM];
                    mAntParams.antOpRegParams[i].start = mAntparam[2 + i * READER_ONE_ANT_REG_NUM + 1];
                    mAntParams.antOpRegParams[i].num = mAntparam[2 + i * READER_ONE_ANT_REG_NUM + 2];
                }

                return bResult;
            }

            catch (Exception err)
            {
                string errStr = err.Message;
                return false;
            }

        }

        /// <summary>
        /// Builds the layout GetMAntParams reads, low address word first and then one triple per
        /// antenna, and writes it to 0xF00 in one request.
        /// </summary>
        public bool SetMAntParams(READER_MANTPARAMS mAntParams, int antNum)
        {
            bool bResult = true;
            int len = 0;
            bResult = ClearRxBuffer();
            if (!bResult)
            {
                return bResult;
            }

            // For antNum 4 the array holds 3 * 4 + 2 = 14 words.
            UInt16[] antData = new UInt16[READER_ONE_ANT_REG_NUM * antNum + 2];

            antData[0] = mAntParams.antAddrLo;
            antData[1] = mAntParams.antAddrHi;
            for (len = 0; len < antNum; len++)
            {
                antData[2 + len * READER_ONE_ANT_REG_NUM] = mAntParams.antOpRegParams[len].bank;
                antData[2 + len * READER_ONE_ANT_REG_NUM + 1] = mAntParams.antOpRegParams[len].start;
                antData[2 + len * READER_ONE_ANT_REG_NUM + 2] = mAntParams.antOpRegParams[len].num;

            }

            try
            {
                WriteMultipleRegisters(deviceAddr, (UInt16)READER_MANT_PARAMS_ADDR, antData);

                return true;
            }

            catch (Exception err)
            {
                string errStr = err.Message;
                return false;
            }
        }

        /// <summary>
        /// Same read path as ReadMTagMemory, for an arbitrary tag memory range.
        /// </summary>
        public UInt16[] ReadTagMemory(ref string strErr, UInt16 regAddr, UInt16 regNum)
        {
            if (!ClearRxBuffer())
            {
                return null;
            }

            UInt16[] deviceInfo = null;

            try
            {
                deviceInfo = ReadHoldingRegisters(deviceAddr, regAddr, regNum);
                return deviceInfo;
            }
            catch (Exception e)
            {
                strErr = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Writes reg to regAddr in one request; on failure strErr gets a fixed failure text rather
        /// than the exception message.
        /// </summary>
        public bool WriteTagMemory(ref string strErr, UInt16 regAddr, UInt16[] reg)
        {
            if (!ClearRxBuffer())
            {
                return false;
            }
            bool isOK = false;
            try
            {
                WriteMultipleRegisters(deviceAddr, (UInt16)regAddr, reg);
                return true;

            }
            catch (Exception)
            {
                strErr = "操作失败";
                return false;

            }

        }

        /// <summary>
        /// Reads one word from 0x00F8; any exception, including one raised by indexing a null
        /// result, gives inValue 0 and false.
        /// </summary>
        public bool ReadInValue(ref int inValue)
        {
            bool bResult = false;

            if (!ClearRxBuffer())
            {
                return bResult;
            }
            UInt16[] deviceParam = null;

            try
            {
                deviceParam = ReadHoldingRegisters(deviceAddr, (UInt16)READER_IN_VALUE_ADDR, (UInt16)1);

                inValue = deviceParam[0];
                bResult = true;
                return bResult;
            }
            catch (Exception)
            {
                inValue = 0;
                return bResult;
            }
        }

        /// <summary>
        /// Reads mode and chkTime from 0x00F0-0x00F1; on any exception both are set to 0 and false
        /// is returned.
        /// </summary>
        public bool ReadIoParams(ref READER_IOPARAMS deviceIoParams)
        {
            bool bResult = false;

            if (!ClearRxBuffer())
            {
                return bResult;
            }
            UInt16[] deviceParam = null;

            try
            {
                deviceParam = ReadHoldingRegisters(deviceAddr, (UInt16)READER_IO_PARAMS_ADDR, (UInt16)READER_IO_PARAMS_NUM);
                deviceIoParams.mode = deviceParam[0];
                deviceIoParams.chkTime = deviceParam[1];
                bResult = true;
                return bResult;
            }
            catch (Exception)
            {
                deviceIoParams.mode = 0;
                deviceIoParams.chkTime = 0;
                return bResult;
            }
        }

        /// <summary>
        /// Writes mode then chkTime to 0x00F0-0x00F1 in one request.
        /// </summary>
        public bool WriteIoParams(READER_IOPARAMS deviceIoParams)
        {
            bool bResult = false;

            if (!ClearRxBuffer())
            {
                return bResult;
            }

            UInt16[] deviceParam = new UInt16[] { deviceIoParams.mode, deviceIoParams.chkTime };

            try
            {
                WriteMultipleRegisters(deviceAddr, (UInt16)READER_IO_PARAMS_ADDR, deviceParam);
                bResult = true;
                return bResult;
            }

            catch (Exception)
            {
                return bResult;
            }
        }

        public bool WriteOutValue(int outValue)
        {
            bool bResult = false;

            if (!ClearRxBuffer())
            {
                return bResult;
            }

            // The byte cast keeps only the low 8 bits, so 0x1FF is sent as 0xFF.
            UInt16[] deviceParam = new UInt16[] { (byte)outValue };
            try
            {
                WriteMultipleRegisters(deviceAddr, (UInt16)READER_OUT_VALUE_ADDR, deviceParam);
                bResult = true;
                return bResult;
            }

            catch (Exception)
            {
                return bResult;
            }
        }

        /// <summary>
        /// Writes coil 0x0004 with en through the active master, without clearing the receive
        /// buffer first; false when comType is neither link type or the write throws.
        /// </summary>
        public bool ResetParams(bool en)
        {
            bool bResult = false;

            try
            {
                bResult = false;
                if (comType == READER_COM_TYPE_UART)
                {
                    master.WriteSingleCoil(deviceAddr, HFIIREADER_COIL_ADDR_RSTPARAMS, en);
                    return true;
                }
                else if (comType == READER_COM_TYPE_NET)
                {
                    masterIp.WriteSingleCoil(deviceAddr, HFIIREADER_COIL_ADDR_RSTPARAMS, en);
                    return true;
                }
                else
                {
                    return bResult;
                }
            }

            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads any holding range straight from the active master, returning null on a clear
        /// failure, an unknown comType or an exception.
        /// </summary>
        public UInt16[] ReadHoldRegs(UInt16 regAddr, UInt16 regNum)
        {
            UInt16[] deviceparam = null;
            if (!ClearRxBuffer())
            {
                return null;
            }
            try
            {
                if (comType == READER_COM_TYPE_UART)
                {
                    return master.ReadHoldingRegisters(deviceAddr, regAddr, regNum);
                }
                else if (comType == READER_COM_TYPE_NET)
                {
                    return masterIp.ReadHoldingRegisters(deviceAddr, regAddr, regNum);
                }
                return deviceparam;
            }

            catch (Exception err)
            {
                string strErr = err.Message;
                return null;
            }
        }

        /// <summary>
        /// Takes the data before the address; true only when the active master's write returns
        /// without throwing.
        /// </summary>
        public bool WriteHoldRegs(UInt16[] regs, UInt16 regAddr)
        {
            bool bResult = false;
            bResult = ClearRxBuffer();
            if (!bResult)
            {
                return false;
            }
            try
            {
                bResult = false;
                if (comType == READER_COM_TYPE_UART)
                {
                    master.WriteMultipleRegisters(deviceAddr, regAddr, regs);
                    bResult = true;
                    return bResult;
                }
                else if (comType == READER_COM_TYPE_NET)
                {
                    masterIp.WriteMultipleRegisters(deviceAddr, regAddr, regs);
                    bResult = true;
                    return bResult;
                }
                return bResult;
            }

            catch (Exception err)
            {
                string strErr = err.Message;
                return bResult;
            }


        }


    }

}
