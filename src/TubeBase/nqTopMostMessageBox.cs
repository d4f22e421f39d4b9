/*
 * Shows a message box above other windows by giving it a topmost 1x1 owner form placed just past
 * the bottom-right of the virtual screen, then disposes that owner. Every title is prefixed with
 * the program version. The shorter overloads supply OK buttons, or an empty or null title, either
 * of which yields the version alone.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TubeBase
{
    public static class nqTopMostMessageBox
    {
        public static DialogResult Show(string message)
        {
            return Show(message, string.Empty, MessageBoxButtons.OK);
        }

        public static DialogResult Show(string message, string title)
        {
            return Show(message, title, MessageBoxButtons.OK);
        }

        public static DialogResult Show(string message, MessageBoxButtons buttons)
        {
            return Show(message, null, buttons);
        }

        public static DialogResult Show(string message, string title, MessageBoxButtons buttons)
        {
            Form owner = new Form();

            // Set owner to be off screen to avoid flash
            owner.Size = new Size(1, 1);
            // A blank title gives "TubeScan <version>"; any other title gives "TubeScan <version>
            // - title".
            string modifiedTitle = string.IsNullOrWhiteSpace(title) ? string.Format("TubeScan {0}", nqTubeScanVersion.Version) : string.Format("TubeScan {0} - {1}", nqTubeScanVersion.Version, title);
            owner.StartPosition = FormStartPosition.Manual;
            Rectangle screenRectangle = SystemInformation.VirtualScreen;
            owner.Location = new Point(screenRectangle.Right + 10, screenRectangle.Bottom + 10);

            // Show an "invisible" owner form that acts as owner of MessageBox
            owner.Show();
            owner.Focus();
            owner.BringToFront();
            owner.TopMost = true;

            DialogResult result = MessageBox.Show(owner, message, modifiedTitle, buttons);
            owner.Dispose();

            return result;
        }
    }
}
