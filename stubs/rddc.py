#!/usr/bin/env python3
# Stand-in for the RDDC server (the dispatcher's call-control server), which is not rebuilt here.
# Accepts the adapters' RDDC links: frames are a 2-byte little-endian length and the payload; the first
# frame is the plain `hello <uid> <address>`, every later one AES-CBC/PKCS7 (key SHA-256 of
# RDAA_PRIVATE_KEY, IV MD5 of the uid). Prints each message as `<uid> <message>` (a closed link as
# `<uid> closed`), answers `heartbeat <uid> <info>` with `heartbeat <uid> ok`, and sends each line
# `<uid> <message>` read from stdin or from the FIFO to that adapter's link.
# Usage: RDAA_PRIVATE_KEY=<key> python3 stubs/rddc.py <port> [--fifo PATH]   (binds 127.0.0.1 only)
import hashlib
import os
import socket
import stat
import struct
import sys
import threading

try:
    from cryptography.hazmat.primitives import padding
    from cryptography.hazmat.primitives.ciphers import Cipher, algorithms, modes
except ImportError:
    sys.exit("rddc.py: the python package 'cryptography' is missing (pip install cryptography / apt-get install python3-cryptography)")

if len(sys.argv) not in (2, 4) or (len(sys.argv) == 4 and sys.argv[2] != "--fifo"):
    sys.exit("usage: python3 stubs/rddc.py <port> [--fifo PATH]")
PRIVATE_KEY = os.environ.get("RDAA_PRIVATE_KEY")
if PRIVATE_KEY is None:
    sys.exit("rddc.py: RDAA_PRIVATE_KEY is not set")
KEY = hashlib.sha256(PRIVATE_KEY.encode("utf-8")).digest()

links = {}  # uid -> Link
links_lock = threading.Lock()
print_lock = threading.Lock()


def show(uid, text):
    with print_lock:
        print(f"{uid} {text}", flush=True)


def read_exact(sock, count):
    data = b""
    while len(data) < count:
        chunk = sock.recv(count - len(data))
        if not chunk:
            return None
        data += chunk
    return data


class Link:
    def __init__(self, sock):
        self.sock, self.uid, self.iv, self.send_lock = sock, None, None, threading.Lock()

    def read_frame(self):
        head = read_exact(self.sock, 2)
        return None if head is None else read_exact(self.sock, struct.unpack("<H", head)[0])

    def decrypt(self, data):
        decryptor = Cipher(algorithms.AES(KEY), modes.CBC(self.iv)).decryptor()
        unpadder = padding.PKCS7(128).unpadder()
        plain = decryptor.update(data) + decryptor.finalize()
        return (unpadder.update(plain) + unpadder.finalize()).decode("utf-8")

    def send(self, text):
        padder = padding.PKCS7(128).padder()
        encryptor = Cipher(algorithms.AES(KEY), modes.CBC(self.iv)).encryptor()
        data = encryptor.update(padder.update(text.encode("utf-8")) + padder.finalize()) + encryptor.finalize()
        with self.send_lock:
            self.sock.sendall(struct.pack("<H", len(data)) + data)

    def run(self):
        try:
            first = self.read_frame()
            words = first.decode("utf-8", "replace").split() if first else []
            if len(words) < 2 or words[0].lower() != "hello":
                show("-", f"link without hello dropped: {first!r}")
                return
            self.uid = words[1]
            self.iv = hashlib.md5(self.uid.encode("utf-8")).digest()
            with links_lock:
                links[self.uid] = self
            show(self.uid, " ".join(words))
            while (frame := self.read_frame()) is not None:
                try:
                    text = self.decrypt(frame)
                except Exception as e:
                    show(self.uid, f"undecryptable frame ({e!r})")
                    continue
                show(self.uid, text)
                parts = text.split()
                if len(parts) >= 2 and parts[0].lower() == "heartbeat":
                    self.send(f"heartbeat {parts[1]} ok")
        except OSError:
            pass
        finally:
            self.sock.close()
            if self.uid is not None:
                with links_lock:
                    if links.get(self.uid) is self:
                        del links[self.uid]
                show(self.uid, "closed")


def forward(line):
    parts = line.strip().split(None, 1)
    if len(parts) < 2:
        return
    with links_lock:
        link = links.get(parts[0])
    if link is None:
        show(parts[0], "not connected, not sent: " + parts[1])
        return
    try:
        link.send(parts[1])
    except OSError as e:
        show(parts[0], f"send failed ({e})")


def read_lines(path):
    while True:  # a FIFO's open blocks until a writer comes; EOF when it closes, then open again
        with (open(path, encoding="utf-8") if path else sys.stdin) as lines:
            for line in lines:
                forward(line)
        if not path:
            return  # stdin at its end: the server goes on


def main():
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", int(sys.argv[1])))
    server.listen()
    threading.Thread(target=read_lines, args=(None,), daemon=True).start()
    if len(sys.argv) == 4:
        if not os.path.exists(sys.argv[3]):
            os.mkfifo(sys.argv[3])
        elif not stat.S_ISFIFO(os.stat(sys.argv[3]).st_mode):
            sys.exit(f"rddc.py: {sys.argv[3]} exists and is not a FIFO")
        threading.Thread(target=read_lines, args=(sys.argv[3],), daemon=True).start()
    while True:
        sock, _ = server.accept()
        threading.Thread(target=Link(sock).run, daemon=True).start()


if __name__ == "__main__":
    try:
        main()
    except KeyboardInterrupt:
        pass
