using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PromoTester
{
    /// <summary>
    /// The webcam library: lists the cameras, opens one, hands out its frames (rec_image_width x
    /// rec_image_height x 3 bytes, 24 bpp) and records them into a video file.
    /// </summary>
    public static class OpenCVCamera
    {
        private const string dllName = "opencvCamera\\OpenCVCameradll.dll";

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FindVideoInputandList(StringBuilder camNames);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int createCaptureDevice(int camId, int width, int height);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void disposeCapture();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr queryFrame(ref int rc, int zoom);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int writeFrame();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void RecordVideo(int camId, int width, int height, string path, int fourcc);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopVideoRecording();
    }
}
