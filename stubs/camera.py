#!/usr/bin/python3
# SUPLENTE de una cámara IP: un stream RTSP H.264 en vivo de una imagen de prueba que se mueve,
# en rtsp://DIRECCIÓN:PUERTO/cam (servidor RTSP de GStreamer de Debian).
#   /usr/bin/python3 stubs/camera.py 127.0.0.1 8554
import sys
import gi
gi.require_version("Gst", "1.0")
gi.require_version("GstRtspServer", "1.0")
from gi.repository import GLib, Gst, GstRtspServer

Gst.init(None)
server = GstRtspServer.RTSPServer()
server.set_address(sys.argv[1])
server.set_service(sys.argv[2])
factory = GstRtspServer.RTSPMediaFactory()
factory.set_launch("( videotestsrc is-live=true horizontal-speed=4 ! video/x-raw,width=640,height=360,framerate=10/1"
                   " ! x264enc tune=zerolatency key-int-max=10 ! rtph264pay name=pay0 pt=96 )")
factory.set_shared(True)
server.get_mount_points().add_factory("/cam", factory)
server.attach(None)
print("cámara en rtsp://%s:%s/cam" % (sys.argv[1], sys.argv[2]), flush=True)
GLib.MainLoop().run()
