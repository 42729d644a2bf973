using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BelriBex
{
    /// <summary>
    /// The camera library (the same one TaskUploader uses for repackVideo).
    /// </summary>
    public static class OpenCVCamera
    {
        private const string CameraDll = "opencvCamera\\OpenCVCameradll.dll";

        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetLocalResultsPath(string localResultsPath);

        /// <summary>
        /// Fills the list with the camera names separated by '|' and returns the chosen camera id
        /// (negative when none is chosen).
        /// </summary>
        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int FindVideoInputandList(StringBuilder camList);

        /// <summary>
        /// 0 = opened, 1 = the resolution is refused, other = no camera.
        /// </summary>
        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int createCaptureDevice(int camId, int width, int height);

        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void disposeCapture();

        /// <summary>
        /// A width*height*3 24-bit frame; retVal 0 = ok.
        /// </summary>
        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr queryFrame(ref int retVal, int zoom);

        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StopVideoRecording();

        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartWritingFramesToVideoWriters();

        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitializeScreenVideoWriter(int screenWidth, int screenHeight, int videoWidth, string path, int fourcc);

        [DllImport(CameraDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitializeFaceVideoWriter(int width, int height, string path, int fourcc);
    }
}
