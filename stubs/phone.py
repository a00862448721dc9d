#!/usr/bin/env python3
# Stand-in for the phone and its link, to run the program on a machine without a phone or
# Bluetooth. It connects to the program over TCP, sends one 6-byte packet for each command read
# from standard input, and prints each message from the program as it arrives.
#
#   python3 stubs/phone.py [address] [port]     (defaults: those in App.config)
#
# Commands, one a line: key C, fire, back, move V [M], ready.
import os
import socket
import struct
import sys
import threading
import xml.etree.ElementTree as ElementTree

PHONE_ID = 1
KINDS = {"move": 1, "ready": 2, "back": 3, "fire": 4, "key": 5}


def app_settings():
    config = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "App.config")
    return {add.get("key"): add.get("value") for add in ElementTree.parse(config).iter("add")}


def packet(kind, value=0, multiplier=0):
    return bytes([PHONE_ID, kind, 0, 0, value, multiplier])


def command_packet(words):
    kind = KINDS[words[0]]
    if words[0] == "key":
        return packet(kind, ord(words[1]))
    if words[0] == "move":
        return packet(kind, int(words[1]), int(words[2]) if len(words) > 2 else 1)
    return packet(kind)


def receive(link):
    stream = link.makefile("rb")

    def exact(count):
        data = stream.read(count)
        if len(data) < count:
            raise EOFError
        return data

    def utf():
        return exact(struct.unpack(">H", exact(2))[0]).decode("utf-8")

    pictures = 0
    try:
        while True:
            message = exact(1)[0]
            if message == 1:
                print("dialog: " + utf())
            elif message == 2:
                print("text: " + utf())
                print(utf().replace("\r\n", "\n"))
            elif message == 3:
                data = exact(struct.unpack(">I", exact(4))[0])
                pictures += 1
                name = "phone-%d.png" % pictures
                with open(name, "wb") as picture:
                    picture.write(data)
                print("picture: %d bytes, saved as %s" % (len(data), name))
            elif message == 4:
                print("state request")
                link.sendall(packet(KINDS["back"]))
            else:
                print("unknown message %d" % message)
                break
            sys.stdout.flush()
    except (EOFError, OSError):
        pass
    print("link closed")
    sys.stdout.flush()
    os._exit(0)


def main():
    settings = app_settings()
    address = sys.argv[1] if len(sys.argv) > 1 else settings["Address"]
    port = int(sys.argv[2]) if len(sys.argv) > 2 else int(settings["Port"])
    link = socket.create_connection((address, port))
    threading.Thread(target=receive, args=(link,)).start()
    for line in sys.stdin:
        words = line.split()
        if not words:
            continue
        try:
            link.sendall(command_packet(words))
        except (KeyError, IndexError, ValueError):
            print("unknown command: " + line.strip(), file=sys.stderr)
    link.shutdown(socket.SHUT_WR)


if __name__ == "__main__":
    main()
