// Stand-in for WPF's PresentationCore, used only by the tests under Mono, which has no WPF.
// StartupEntry and GameEntry keep their icons as ImageSource, so Mono must be able to load that
// type before StartupManager can run; nothing here draws anything. On Windows the real
// PresentationCore from the GAC is used instead.
namespace System.Windows.Media
{
    public abstract class ImageSource
    {
    }
}
