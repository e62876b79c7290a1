/*
 * Each helper shows a modal message box with only an OK button, with a caption and icon matching
 * its kind; the call returns once the user closes it.
 */
using System.Windows.Forms;

namespace DravaVex.Misc
{
    /// <summary>
    /// Modal message boxes for the user.
    /// </summary>
    public static class Messages
    {
        #region Public Methods

        public static void ShowError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void ShowWarning(string message)
        {
            MessageBox.Show(message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void ShowInformation(string message)
        {
            MessageBox.Show(message, "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        #endregion
    }
}
