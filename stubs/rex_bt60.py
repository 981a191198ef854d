#!/usr/bin/env python3
"""Stand-in for the RATOC REX-BT60 Bluetooth serial adapter, a device these machines lack.

It opens a pseudo-terminal, links its slave side to PATH (e.g. /dev/ttyUSB_BT60, so that
Mono's SerialPort.GetPortNames lists it) and keeps that side open itself, so that the program
may close and reopen the port. It answers the adapter's command set: $$$ enters
command mode (CMD), + toggles echo, V, GN and GB tell version, name and address, L toggles
RSSI reporting, --- leaves command mode (END), anything else is answered with ?. While
reporting is on it sends RSSI=xx,yy once a second, xx taking the given values in turn.

usage: rex_bt60.py PATH [RSSI ...] [--version 6.15] [--name N] [--address A] [--silent] [--drop N]
"""
import argparse, os, select, signal, sys, time, tty

parser = argparse.ArgumentParser()
parser.add_argument("path")
parser.add_argument("rssi", nargs="*", type=int, default=[240])
parser.add_argument("--version", default="6.15")
parser.add_argument("--name", default="REX-BT60")
parser.add_argument("--address", default="0016A4000001")
parser.add_argument("--silent", action="store_true", help="answer nothing: a port with no REX-BT60")
parser.add_argument("--drop", type=int, default=0, help="fall silent after N RSSI reports until the next $$$")
args = parser.parse_args()

master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(args.path):
    os.remove(args.path)
os.symlink(os.ttyname(slave), args.path)
signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))

command = echo = reporting = silent = False
buffer = b""
reports = lowest = 0
next_report = time.monotonic()


def send(text):
    os.write(master, text.encode("ascii"))


def answer(line):
    global command, echo, reporting
    if echo:
        send(line + "\r\n")
    if line == "+":
        echo = not echo
        send("ECHO ON\r\n" if echo else "ECHO OFF\r\n")
    elif line == "V,":
        send("Ver " + args.version + "\r\n")
    elif line == "GN":
        send(args.name + "\r\n")
    elif line == "GB":
        send(args.address + "\r\n")
    elif line == "L":
        reporting = not reporting
        send("RSSI ON\r\n" if reporting else "RSSI OFF\r\n")
    elif line == "---":
        command = reporting = False
        send("END\r\n")
    else:
        send("?\r\n")


try:
    while True:
        ready, _, _ = select.select([master], [], [], 0.05)
        if ready:
            buffer += os.read(master, 1024)
        if b"$$$" in buffer and not args.silent:
            buffer = buffer.split(b"$$$")[-1]
            command, echo, reporting, silent, reports = True, False, False, False, 0
            send("CMD\r\n")
        while b"\n" in buffer:
            line, buffer = buffer.split(b"\n", 1)
            if command and not silent and not args.silent:
                answer(line.decode("ascii", "replace").strip("\r"))
        if not command:
            buffer = buffer[-2:]
        if time.monotonic() >= next_report:
            next_report = time.monotonic() + 1
            if reporting and not silent:
                value = args.rssi[reports % len(args.rssi)]
                lowest = value if reports == 0 else min(lowest, value)
                send("RSSI=%02x,%02x\r\n" % (value, lowest))
                reports += 1
                silent = args.drop > 0 and reports >= args.drop
finally:
    os.remove(args.path)
