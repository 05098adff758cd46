#!/usr/bin/env python3
# Stand-in for the measuring device at the far end of the cable: makes a pseudo-terminal, links it at
# the path given (for example /dev/ttyUSB7) and echoes every request back after about 50 ms, as a
# Modbus device answers the diagnostic "return query data".
import os, pty, sys, time, tty

master, slave = pty.openpty()
tty.setraw(slave)
os.symlink(os.ttyname(slave), sys.argv[1])
while True:
	data = os.read(master, 1024)
	time.sleep(0.05)
	os.write(master, data)
