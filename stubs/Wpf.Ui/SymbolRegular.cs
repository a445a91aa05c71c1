// Stand-in for the Wpf.Ui package (not served here): the regular-weight symbols the client names.
namespace Wpf.Ui.Controls
{
    public enum SymbolRegular
    {
        Pause16,
        Play16,
    }
}
