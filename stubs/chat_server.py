#!/usr/bin/env python3
# Stand-in for the chat service (IRC on port 6667), so the program can run here.
# Prints each line it gets, answers NICK and JOIN, and PINGs like the service.
# Usage: python3 stubs/chat_server.py [port]
import socket, socketserver, sys, threading

HOST = "tmi.twitch.tv"


class Chat(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write((line + "\r\n").encode())

    def ping(self):
        # a connection that left the last PING unanswered is closed
        if not self.ponged:
            self.request.shutdown(socket.SHUT_RDWR)
            return
        self.ponged = False
        self.send("PING :" + HOST)
        self.timer = threading.Timer(60, self.ping)
        self.timer.daemon = True
        self.timer.start()

    def handle(self):
        self.nick, self.ponged, self.timer = "", True, None
        try:
            for raw in self.rfile:
                line = raw.decode(errors="replace").rstrip("\r\n")
                print(line, flush=True)
                command, _, argument = line.partition(" ")
                if command == "NICK":
                    self.nick = argument
                    self.send(f":{HOST} 001 {argument} :Welcome, GLHF!")
                    self.ping()
                elif command == "JOIN":
                    n = self.nick
                    self.send(f":{n}!{n}@{n}.{HOST} JOIN {argument}")
                elif command == "PONG":
                    self.ponged = True
        except OSError:
            pass
        finally:
            if self.timer:
                self.timer.cancel()


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


port = int(sys.argv[1]) if len(sys.argv) > 1 else 6667
Server(("127.0.0.1", port), Chat).serve_forever()
