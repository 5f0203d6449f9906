#!/usr/bin/python3
# Stand-in for the UHF RFID reader device (a device is not rebuilt here): a Modbus TCP slave on
# 127.0.0.1 holding the register map that iUhfReader reads, from Debian's python3-pymodbus.
#   /usr/bin/python3 stubs/uhf_reader_sim.py --port N [--epc HEX] [--rssi R] [--auto TEXT]
# Holding registers 0x0000-0xFFFF (the tag's EPC byte length at 0x200, its bytes after it),
# input registers 0x00-0x0D (device info) and coils; writes are kept. --auto sends TEXT to each
# client once it connects, as a reader reporting a tag by itself.
import argparse
import asyncio

from pymodbus.datastore import ModbusServerContext, ModbusSequentialDataBlock, ModbusSlaveContext
from pymodbus.server.async_io import ModbusConnectedRequestHandler, StartAsyncTcpServer

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=502)
parser.add_argument("--epc", default="")
parser.add_argument("--rssi", type=int, default=60)
parser.add_argument("--auto", default="")
args = parser.parse_args()

holding = [0] * 0x10000
epc = bytes.fromhex(args.epc)
holding[0x200] = len(epc)
for i in range(0, len(epc), 2):
    holding[0x201 + i // 2] = int.from_bytes(epc[i:i + 2].ljust(2, b"\0"), "big")

device_info = [
    0x8001,  # type high word: bit 15, multi-antenna/multi-tag
    0x8000,  # type low word: bit 15, I/O
    0x4600,  # software version V4.6.0.0
    0,       # error code
    0, 0,    # extended type
    20,      # operation time /5
    0, 0,    # operation count
    0, 0,    # success count
    args.rssi,  # signal strength magnitude
    0x1004,  # 16 tags, 4 antennas
    0x0202,  # 2 outputs, 2 inputs
]

store = ModbusSlaveContext(
    hr=ModbusSequentialDataBlock(0, holding),
    ir=ModbusSequentialDataBlock(0, device_info),
    co=ModbusSequentialDataBlock(0, [False] * 16),
    zero_mode=True,
)


class Handler(ModbusConnectedRequestHandler):
    def connection_made(self, transport):
        super().connection_made(transport)
        if args.auto:
            transport.write(args.auto.encode("ascii"))


asyncio.run(StartAsyncTcpServer(context=ModbusServerContext(slaves=store, single=True),
                                address=("127.0.0.1", args.port), handler=Handler))
