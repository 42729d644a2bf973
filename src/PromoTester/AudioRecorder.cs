/*
 * Two MCI commands start a recording and two more save and close it. startAudioRecording must come
 * first, since stopAudioRecording saves to the path it stored.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PromoTester
{
    /// <summary>
    /// Records the microphone into a WAV file through the MCI waveaudio device.
    /// </summary>
    public class AudioRecorder
    {
        private string wavFilePath;

        [DllImport("winmm.dll")]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

        public void startAudioRecording(string wavPath)
        {
            this.wavFilePath = wavPath;
            mciSendString("open new Type waveaudio Alias recsound", null, 0, IntPtr.Zero);
            mciSendString("record recsound", null, 0, IntPtr.Zero);
        }

        public void stopAudioRecording()
        {
            // Save comes before close because closing a new waveaudio device drops its unsaved
            // sound; the quotes let the path contain spaces.
            mciSendString("save recsound \"" + this.wavFilePath + "\"", null, 0, IntPtr.Zero);
            mciSendString("close recsound", null, 0, IntPtr.Zero);
        }
    }
}
