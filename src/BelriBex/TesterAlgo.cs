/*
 * Declares the entry points of a native library, loaded on the first call, using the cdecl
 * convention and passing strings as ANSI by default. Initialize sets the screen and recorded image
 * sizes and the quality and head-movement limits. Calibration then adds points with
 * addCalibrationPoint and fits them in doCalibrate. The analysis functions return gaze, head and
 * emotion values for each frame. Images go in as raw pointers, and every ref argument is filled in
 * by the library.
 */
using System;
using System.Runtime.InteropServices;

namespace BelriBex
{
    /// <summary>
    /// The eye-tracking / emotion algorithm library. The int results are 0 on success, otherwise
    /// a Connections.ErrorCode (Cleanup returns the credits used).
    /// </summary>
    public static class TesterAlgo
    {
        private const string AlgoDll = "opencvTmp\\PromoTesterAlgo.dll";

        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Cleanup();

        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Initialize(string resultsPath, int screenWidth, int screenHeight, int recImageWidth, int recImageHeight,
            double imageMinQuality, double maxHeadMovement, double maxHeadZoom, double maxHeadRotation, double maxCalibrationDistance);

        /// <summary>
        /// imageQuality is written back for the frame passed in.
        /// </summary>
        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int Connect(string dataPath, string insightCode, IntPtr image, int operationMode, int logErrors, ref double imageQuality);

        /// <summary>
        /// outliersCount and reMean receive the results of the fit over the points added so far.
        /// </summary>
        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int doCalibrate(int mode, int logErrors, ref int outliersCount, ref double reMean);

        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int serializeCalibration(string folder);

        /// <summary>
        /// Each call passes one frame together with the on-screen point x,y and its frame number;
        /// the quality, head movement and relative face size of that frame come back.
        /// </summary>
        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int addCalibrationPoint(IntPtr image, int x, int y, int frameNo, int midPeriod, int mode, int logErrors,
            ref double imageQuality, ref double headMovement, ref double faceRelSize);

        /// <summary>
        /// eyeGaze and emotionDetection are passed as ints; gaze position, head movement, head pose
        /// and the seven feat values come back through the ref arguments.
        /// </summary>
        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int analyzeImageEmo(IntPtr image, int eyeGaze, int emotionDetection, int mode,
            ref int gazeX, ref int gazeY, ref int headMovement, ref int headPose, int logErrors,
            ref double imageQuality, ref double headMovementValue, ref double faceRelSize,
            ref double feat11, ref double feat12, ref double feat13, ref double feat14, ref double feat31, ref double feat32, ref double feat38);

        /// <summary>
        /// Takes the same arguments as analyzeImageEmo plus the four scroll values, which come
        /// before logErrors.
        /// </summary>
        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int analyzeImageScrollEmo(IntPtr image, int eyeGaze, int emotionDetection, int mode,
            ref int gazeX, ref int gazeY, ref int headMovement, ref int headPose,
            int scrollWidth, int scrollHeight, int scrollX, int scrollY, int logErrors,
            ref double imageQuality, ref double headMovementValue, ref double faceRelSize,
            ref double feat11, ref double feat12, ref double feat13, ref double feat14, ref double feat31, ref double feat32, ref double feat38);

        /// <summary>
        /// The ref byte passes the address of that element, so the caller gives the first byte of a
        /// buffer large enough for the map; x and y are passed by reference.
        /// </summary>
        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getHeatMap(ref byte image, ref int x, ref int y);

        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int resetHeatMap();

        /// <summary>
        /// Together with getFaceRectQuality, this forms a face check that takes only the image
        /// size; each quality aspect comes back in its own ref int.
        /// </summary>
        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitializeTestFace(string resultsPath, int imageWidth, int imageHeight, string dataPath, double imageMinQuality);

        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int getFaceRectQuality(IntPtr image, ref int faceSize, ref int facePosition, ref int faceZoom,
            ref int faceIllumination, ref int backlight, ref int videoQuality);

        [DllImport(AlgoDll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int CleanupLiveStream();
    }
}
