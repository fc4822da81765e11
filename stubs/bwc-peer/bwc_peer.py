#!/usr/bin/env python3
"""Stand-in for the worklist sender (BWC) that orders studies over the CYSAVEX protocol.

It connects to the app's TCP port 2005, sends a keep-alive (FC A0 00 EF) and one order
(add, edit or delete) in the 100-byte layout, and prints both replies.

    python3 bwc_peer.py --host 127.0.0.1 add P123 "Kim" --age 40 --gender 1
"""
import argparse
import socket
import struct


def order(args, order_type):
    packet = struct.pack("<BBB32s32sBBiiBBBBB17sB", 0xFD, 0xC0, 100,
                         args.id.encode("ascii")[:31], args.name.encode("ascii")[:31],
                         args.age, args.gender, args.height, args.weight, args.unit, args.race,
                         args.study, args.force, order_type, b"", 0xEF)
    assert len(packet) == 100
    return packet


def receive(sock, size):
    data = b""
    while len(data) < size:
        chunk = sock.recv(size - len(data))
        if not chunk:
            raise ConnectionError("connection closed after %d bytes" % len(data))
        data += chunk
    return data


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("action", choices=["add", "edit", "delete"])
    parser.add_argument("id")
    parser.add_argument("name", nargs="?", default="")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=2005)
    parser.add_argument("--age", type=int, default=0)
    parser.add_argument("--gender", type=int, default=0, help="0 male, 1 female, other unknown")
    parser.add_argument("--height", type=int, default=0)
    parser.add_argument("--weight", type=int, default=0)
    parser.add_argument("--unit", type=int, default=0)
    parser.add_argument("--race", type=int, default=0, help="0 Asian, 1 White, 2 Black, other unknown")
    parser.add_argument("--study", type=int, default=1, help="bit 0 = ECG")
    parser.add_argument("--force", type=int, default=1)
    args = parser.parse_args()

    with socket.create_connection((args.host, args.port), timeout=5) as sock:
        sock.sendall(bytes([0xFC, 0xA0, 0x00, 0xEF]))
        print("keep-alive reply:", receive(sock, 4).hex(" "))
        sock.sendall(order(args, ["add", "edit", "delete"].index(args.action) + 1))
        ack = receive(sock, 40)
        print("order reply:", ack.hex(" "))
        ack_id = ack[3:35].split(b"\0")[0].decode("ascii", "replace")
        print("id=%s study=%d type=%d result=%d (%s)" % (ack_id, ack[35], ack[36], ack[37],
                                                        "SUCCESS" if ack[37] == 0 else "FAIL"))


if __name__ == "__main__":
    main()
