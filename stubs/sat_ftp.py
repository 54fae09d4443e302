#!/usr/bin/python3
"""Stand-in for the SAT's FTP server that publishes the CSD and Folios CFD lists.

Serves a folder on 127.0.0.1 with one user, and answers directory listings with IIS-style
(MS-DOS) lines, "MM-dd-yy  hh:mmAM  <size> <name>", as the SAT's server does.

    /usr/bin/python3 stubs/sat_ftp.py FOLDER [PORT] [USER] [PASSWORD]    (defaults: 2121 sat sat)
"""
import os
import sys
import time

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.filesystems import AbstractedFS
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class IISListingFS(AbstractedFS):
    def format_list(self, basedir, listing, ignore_err=True):
        for name in listing:
            path = os.path.join(basedir, name)
            try:
                st = self.lstat(path)
            except OSError:
                if ignore_err:
                    continue
                raise
            stamp = time.strftime("%m-%d-%y  %I:%M%p", time.localtime(st.st_mtime))
            size = "<DIR>" if os.path.isdir(path) else str(st.st_size)
            yield ("%s %20s %s\r\n" % (stamp, size, name)).encode("utf8", self.cmd_channel.unicode_errors)


def main():
    folder = sys.argv[1]
    port = int(sys.argv[2]) if len(sys.argv) > 2 else 2121
    user = sys.argv[3] if len(sys.argv) > 3 else "sat"
    password = sys.argv[4] if len(sys.argv) > 4 else "sat"
    authorizer = DummyAuthorizer()
    authorizer.add_user(user, password, folder, perm="elr")
    handler = FTPHandler
    handler.authorizer = authorizer
    handler.abstracted_fs = IISListingFS
    handler.passive_ports = range(60000, 60100)
    server = FTPServer(("127.0.0.1", port), handler)
    print("SAT FTP stand-in serving %s on 127.0.0.1:%d" % (folder, port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
