// Stand-in for WPF's System.Windows.Visibility, which Mono lacks.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
