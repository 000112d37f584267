# Asks an X window to close the way a window manager's close button does (WM_DELETE_WINDOW), for
# tests on an X display that has no window manager. Usage: /usr/bin/python3 close-window.py WINDOW_ID
import sys
from Xlib import X, display
from Xlib.protocol import event

d = display.Display()
window = d.create_resource_object("window", int(sys.argv[1]))
protocols = d.intern_atom("WM_PROTOCOLS")
delete = d.intern_atom("WM_DELETE_WINDOW")
window.send_event(event.ClientMessage(window=window, client_type=protocols, data=(32, [delete, X.CurrentTime, 0, 0, 0])))
d.flush()
