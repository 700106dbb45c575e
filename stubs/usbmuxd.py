#!/usr/bin/env python3
# Apple の USB mux サービス（127.0.0.1:27015）の代役。USB 機械 1 台（DeviceID 1）が挿さっている体で、
# そのポートへの Connect は 127.0.0.1 の同じポートへつなぐ。起動: python3 stubs/usbmuxd.py
import plistlib
import select
import socket
import socketserver
import struct

MUX_PORT = 27015
DEVICE_ID = 1


def recv_exact(s, n):
    buf = b""
    while len(buf) < n:
        chunk = s.recv(n - len(buf))
        if not chunk:
            return None
        buf += chunk
    return buf


def recv_packet(s):
    """16 バイトヘッダー（長さ・version 1・type 8・tag、リトルエンディアン）+ XML plist。"""
    head = recv_exact(s, 16)
    if head is None:
        return None, 0
    length, _version, _type, tag = struct.unpack("<4I", head)
    body = recv_exact(s, length - 16)
    return (plistlib.loads(body) if body is not None else None), tag


def send_packet(s, tag, msg):
    body = plistlib.dumps(msg, fmt=plistlib.FMT_XML)
    s.sendall(struct.pack("<4I", 16 + len(body), 1, 8, tag) + body)


def result(number):
    return {"MessageType": "Result", "Number": number}


def relay(a, b):
    """どちらかが閉じるまでバイトをそのまま両向きに流す。"""
    other = {a: b, b: a}
    try:
        while True:
            ready, _, _ = select.select([a, b], [], [])
            for s in ready:
                data = s.recv(65536)
                if not data:
                    return
                other[s].sendall(data)
    except OSError:
        pass
    finally:
        a.close()
        b.close()


class MuxHandler(socketserver.BaseRequestHandler):
    def handle(self):
        s = self.request
        while True:
            msg, tag = recv_packet(s)
            if msg is None:
                return
            kind = msg.get("MessageType")
            if kind == "Listen":
                send_packet(s, tag, result(0))
                send_packet(s, 0, {
                    "MessageType": "Attached",
                    "DeviceID": DEVICE_ID,
                    "Properties": {"ConnectionType": "USB", "DeviceID": DEVICE_ID,
                                   "SerialNumber": "00008030-STANDIN0000001"},
                })
                # 線は開いたまま（相手が閉じるまで次の要求を待つ）
            elif kind == "Connect":
                p = msg.get("PortNumber", 0)
                port = ((p & 0xFF) << 8) | ((p >> 8) & 0xFF)  # ネットワーク順を元に戻す
                try:
                    app = socket.create_connection(("127.0.0.1", port))
                except OSError:
                    send_packet(s, tag, result(3))  # 3 = 接続を拒まれた
                    return
                send_packet(s, tag, result(0))
                relay(s, app)
                return


class MuxServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    with MuxServer(("127.0.0.1", MUX_PORT), MuxHandler) as server:
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass
