/*
 * Shows a message in an information box with a fixed caption, owned by the given window when there
 * is one.
 */
using System.Windows;

namespace ParameterExchange.UI;

// Tells a free-trial user why an action stopped.
internal static class TrialLimitNotice
{
    private const string Caption = "Parameter Exchange";

    public static void Show(Window? owner, string message)
    {
        // A null or empty message shows nothing.
        if (string.IsNullOrEmpty(message)) return;
        if (owner != null)
            MessageBox.Show(owner, message, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
