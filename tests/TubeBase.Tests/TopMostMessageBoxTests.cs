/*
 * Shows the top-most message box and answers it from a WinForms timer, which ticks on the UI
 * thread while the modal box runs its message loop. The tick finds the box by its title prefix,
 * stops itself, records the title and owner, and clicks No.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TubeBase.Tests
{
    public class TopMostMessageBoxTests
    {
        [Fact]
        public void TopMostMessageBoxShowsItsTitleOverAnOffScreenOwnerAndReturnsThePressedButton()
        {
            string title = null;
            Form owner = null;
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Text.StartsWith("TubeScan"));
                if (box != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    title = box.Text;
                    owner = box.Owner;
                    // Button texts may carry & mnemonics, so these are stripped before comparing.
                    box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "No").PerformClick();
                }
            };
            timer.Start();
            Assert.Equal(DialogResult.No, nqTopMostMessageBox.Show("Delete the job?", "Jobs", MessageBoxButtons.YesNo));
            Assert.EndsWith(" - Jobs", title);
            Rectangle screen = SystemInformation.VirtualScreen;
            // The owner's top-left corner is expected beyond the right and bottom edges of the
            // virtual screen.
            Assert.True(owner.Left > screen.Right && owner.Top > screen.Bottom);
        }
    }
}
