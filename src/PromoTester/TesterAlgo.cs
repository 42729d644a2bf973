/*
 * Binds the native algorithm library's functions by name with the C calling convention, so each
 * signature must match the exported function exactly or arguments and results are misread. Results
 * come back through ref parameters that the library writes; the managed side keeps no state of its
 * own.
 */
using System;
using System.Runtime.InteropServices;

namespace PromoTester
{
    /// <summary>
    /// The eye-tracking and emotion algorithm library (Form1.decryptDlls puts it into opencvTmp).
    /// The int results are error codes for TesterAlgoException.
    /// </summary>
    public static class TesterAlgo
    {
        /// <summary>
        /// DllImport loads this file on the first call to any method here, so it must be in place
        /// by then; if it is missing, that call throws DllNotFoundException.
        /// </summary>
        private const string dllName = "opencvTmp\\PromoTesterAlgo.dll";

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int analyzeImageEmo(IntPtr image, int eyeGaze, int emotionDetection, int faceLandmarks,
            ref int gazeX, ref int gazeY, ref int correctedGazeX, ref int correctedGazeY, int logErrors,
            ref double imageQuality, ref double scaleRatio, ref double headSizeRatio, ref double emo1, ref double emo2,
            ref double emo3, ref double emo4, ref double emo5, ref double emo6, ref double emo7);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int testCalibration(IntPtr image, int x, int y, int logErrors, ref double imageQuality,
            ref double headMovement, ref double headSizeRatio, ref double distance);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int doCalibrate(int mode, int logErrors, ref int outliers, ref double mean);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void returnCorrectedHomographyPoints(int index, ref int x, ref int y);

        /// <summary>
        /// ref byte passes the address of a single byte, so the caller hands in the first element
        /// of a buffer large enough for the whole output, whose length the library cannot see.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void getHeatMap(ref byte image, ref int x, ref int y);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void addHomographyPoints(int x, int y, int calibX, int calibY);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void resetHeatMap();

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void findHomography();

        /// <summary>
        /// Both strings go out as ANSI text, the default when no CharSet is set.
        /// </summary>
        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void logHomographyMatrix(string logPath, string caption);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void addPointToHeatMap(int x, int y);

        [DllImport(dllName, CallingConvention = CallingConvention.Cdecl)]
        public static extern void CleanupEndTest();
    }
}
