// Stand-in for Interop.WMPLib (Windows Media Player type library): the states and interfaces the program reads.
namespace WMPLib
{
    public enum WMPPlayState
    {
        wmppsUndefined = 0,
        wmppsStopped = 1,
        wmppsPaused = 2,
        wmppsPlaying = 3
    }

    public enum WMPOpenState
    {
        wmposUndefined = 0,
        wmposMediaOpen = 13
    }

    public interface IWMPControls
    {
        void play();
        void stop();
        double currentPosition { get; }
    }

    public interface IWMPMedia
    {
        int imageSourceWidth { get; }
        int imageSourceHeight { get; }
    }
}
