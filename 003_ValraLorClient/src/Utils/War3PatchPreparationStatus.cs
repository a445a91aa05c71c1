/*
 * Carries the state of War3 patch preparation together with an optional error message.
 */
using WinFormMessageBox = System.Windows.Forms.MessageBox;
using WinFormMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormMessageBoxDefaultButton = System.Windows.Forms.MessageBoxDefaultButton;
using WinFormMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;

namespace ValraLor.Client.Utils
{
    /// <summary>
    /// A value type compared by State and ErrorMessage; ErrorMessage may be null.
    /// </summary>
    internal readonly record struct War3PatchPreparationStatus(
        War3PatchPreparationState State, string? ErrorMessage);
}
