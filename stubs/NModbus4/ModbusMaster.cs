// Stand-in for the NModbus4 package, which no package registry here serves. It holds only the
// members that iUhfReader calls and does the real protocol: Modbus RTU frames with CRC-16 on a
// serial port, and Modbus TCP (MBAP) frames with transaction ids on a TCP stream.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus.Device
{
    /// <summary>
    /// Master side of the function codes the reader uses: 3 and 4 (read holding and input
    /// registers), 5 (write single coil) and 16 (write multiple registers).
    /// </summary>
    public abstract class ModbusMaster : IDisposable
    {
        protected ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        public ModbusTransport Transport { get; private set; }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] request = new byte[6 + data.Length * 2];
            request[0] = 16;
            PutWord(request, 1, startAddress);
            PutWord(request, 3, (ushort)data.Length);
            request[5] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
                PutWord(request, 6 + i * 2, data[i]);
            Transport.Request(slaveAddress, request, 5);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            byte[] request = new byte[5];
            request[0] = 5;
            PutWord(request, 1, coilAddress);
            PutWord(request, 3, (ushort)(value ? 0xFF00 : 0x0000));
            Transport.Request(slaveAddress, request, 5);
        }

        public void Dispose()
        {
            Transport.Dispose();
        }

        private ushort[] ReadRegisters(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] request = new byte[5];
            request[0] = function;
            PutWord(request, 1, startAddress);
            PutWord(request, 3, numberOfPoints);
            byte[] reply = Transport.Request(slaveAddress, request, 2 + numberOfPoints * 2);
            ushort[] values = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                values[i] = (ushort)((reply[2 + i * 2] << 8) | reply[3 + i * 2]);
            return values;
        }

        private static void PutWord(byte[] buffer, int offset, ushort value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(serialPort));
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport) : base(transport)
        {
        }

        /// <summary>
        /// Throws InvalidOperationException when the client is not connected.
        /// </summary>
        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(new ModbusIpTransport(tcpClient.GetStream()));
        }
    }

    /// <summary>
    /// Sends one request PDU and returns the checked reply PDU. A try that fails is followed by
    /// Retries more; a slave's exception reply is final and throws SlaveException.
    /// </summary>
    public abstract class ModbusTransport : IDisposable
    {
        protected readonly Stream stream;

        protected ModbusTransport(Stream stream)
        {
            this.stream = stream;
        }

        public int Retries { get; set; }

        public int ReadTimeout
        {
            get { return stream.ReadTimeout; }
            set { stream.ReadTimeout = value; }
        }

        public int WriteTimeout
        {
            get { return stream.WriteTimeout; }
            set { stream.WriteTimeout = value; }
        }

        public void Dispose()
        {
            stream.Dispose();
        }

        /// <summary>
        /// Writes the framed request and reads the framed reply; replyLength is the length of the
        /// normal reply PDU, which an RTU frame needs in order to know where it ends.
        /// </summary>
        protected abstract byte[] Exchange(byte slaveAddress, byte[] request, int replyLength);

        internal byte[] Request(byte slaveAddress, byte[] request, int replyLength)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    byte[] reply = Exchange(slaveAddress, request, replyLength);
                    if (reply.Length == 2 && reply[0] == (request[0] | 0x80))
                        throw new SlaveException(reply[0], reply[1]);
                    if (reply.Length != replyLength || reply[0] != request[0] || !Echoes(request, reply))
                        throw new IOException("Modbus reply does not match the request");
                    return reply;
                }
                catch (Exception e) when (!(e is SlaveException) && attempt < Retries)
                {
                }
            }
        }

        /// <summary>
        /// A read reply carries its byte count; a write reply repeats the address and count.
        /// </summary>
        private static bool Echoes(byte[] request, byte[] reply)
        {
            if (request[0] == 3 || request[0] == 4)
                return reply[1] == reply.Length - 2;
            for (int i = 1; i < 5; i++)
                if (reply[i] != request[i])
                    return false;
            return true;
        }

        protected void ReadExactly(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = stream.Read(buffer, offset, count);
                if (n <= 0)
                    throw new IOException("Modbus link closed");
                offset += n;
                count -= n;
            }
        }
    }

    /// <summary>
    /// RTU framing: slave address, PDU, CRC-16 low byte first.
    /// </summary>
    internal class ModbusRtuTransport : ModbusTransport
    {
        public ModbusRtuTransport(SerialPort port) : base(port.BaseStream)
        {
        }

        protected override byte[] Exchange(byte slaveAddress, byte[] request, int replyLength)
        {
            byte[] frame = new byte[request.Length + 3];
            frame[0] = slaveAddress;
            Array.Copy(request, 0, frame, 1, request.Length);
            PutCrc(frame);
            stream.Write(frame, 0, frame.Length);

            byte[] head = new byte[2];
            ReadExactly(head, 0, 2);
            int pduLength = (head[1] & 0x80) != 0 ? 2 : replyLength;
            byte[] reply = new byte[pduLength + 3];
            Array.Copy(head, reply, 2);
            ReadExactly(reply, 2, reply.Length - 2);
            if (reply[0] != slaveAddress || Crc16(reply, reply.Length - 2) !=
                (reply[reply.Length - 2] | (reply[reply.Length - 1] << 8)))
                throw new IOException("Modbus RTU reply has a wrong address or CRC");

            byte[] pdu = new byte[pduLength];
            Array.Copy(reply, 1, pdu, 0, pduLength);
            return pdu;
        }

        private static void PutCrc(byte[] frame)
        {
            int crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
        }

        private static int Crc16(byte[] data, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }
    }

    /// <summary>
    /// Modbus TCP framing: a 7-byte MBAP header (transaction id, protocol 0, length, unit id)
    /// before the PDU; the reply must carry the request's transaction id.
    /// </summary>
    internal class ModbusIpTransport : ModbusTransport
    {
        private ushort transactionId;

        public ModbusIpTransport(NetworkStream stream) : base(stream)
        {
        }

        protected override byte[] Exchange(byte slaveAddress, byte[] request, int replyLength)
        {
            transactionId++;
            byte[] frame = new byte[7 + request.Length];
            frame[0] = (byte)(transactionId >> 8);
            frame[1] = (byte)transactionId;
            frame[4] = (byte)((request.Length + 1) >> 8);
            frame[5] = (byte)(request.Length + 1);
            frame[6] = slaveAddress;
            Array.Copy(request, 0, frame, 7, request.Length);
            stream.Write(frame, 0, frame.Length);

            byte[] header = new byte[7];
            ReadExactly(header, 0, 7);
            int length = (header[4] << 8) | header[5];
            if (((header[0] << 8) | header[1]) != transactionId || header[2] != 0 || header[3] != 0 || length < 3)
                throw new IOException("Modbus TCP reply has a wrong header");
            byte[] pdu = new byte[length - 1];
            ReadExactly(pdu, 0, pdu.Length);
            return pdu;
        }
    }
}

namespace Modbus
{
    /// <summary>
    /// A slave's exception reply; the message names the function code, then the exception code.
    /// </summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte exceptionCode)
            : base(string.Format("Modbus slave exception. Function Code: {0}{1}Exception Code: {2}",
                functionCode, Environment.NewLine, exceptionCode))
        {
        }
    }
}
