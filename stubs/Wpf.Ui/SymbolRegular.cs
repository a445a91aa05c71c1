// Stand-in for the Wpf.Ui package (not served here): the regular-weight symbols the client names.
namespace Wpf.Ui.Controls
{
    public enum SymbolRegular
    {
        Empty,
        Pause16,
        Play16,
    }
}
