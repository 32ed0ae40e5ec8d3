#!/usr/bin/env python3
# Appends the install payload to Setup.exe in the format GartelixSetup.Extract reads:
# Int32 count, per file a BinaryWriter string name + Int64 length + bytes, then the Int64
# payload offset and "CBTSFX01".  Usage: pack.py SETUP_IN SETUP_OUT FILE...
import os, struct, sys

def name_bytes(name):
    b, n, pre = name.encode("utf-8"), len(name.encode("utf-8")), b""
    while n >= 0x80:
        pre += bytes([n & 0x7F | 0x80]); n >>= 7
    return pre + bytes([n]) + b

exe = open(sys.argv[1], "rb").read()
with open(sys.argv[2], "wb") as out:
    out.write(exe)
    out.write(struct.pack("<i", len(sys.argv) - 3))
    for f in sys.argv[3:]:
        data = open(f, "rb").read()
        out.write(name_bytes(os.path.basename(f)) + struct.pack("<q", len(data)) + data)
    out.write(struct.pack("<q", len(exe)) + b"CBTSFX01")
