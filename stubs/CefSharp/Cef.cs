// Stand-in for the CefSharp core library (CefSharp.dll): the engine settings and its start and stop calls.
// There is no Chromium engine here, so there is nothing to start or stop: the calls only take their arguments.
namespace CefSharp
{
    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public string CachePath { get; set; }
    }

    public static class Cef
    {
        public static void EnableHighDPISupport()
        {
        }

        public static bool Initialize(CefSettings settings)
        {
            return true;
        }

        public static void Shutdown()
        {
        }
    }
}
