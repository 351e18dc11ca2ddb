/*
 * Checks that ProgressDlg shows with its bar value, text, icon and caption, and hides again on
 * Close.
 */
using Xunit;

namespace Imaging.Utility.Tests
{
    public class ProgressDlgTests
    {
        [Fact]
        public void ShowsItsBarAndText()
        {
            using (ProgressDlg dialog = new ProgressDlg())
            {
                dialog.progBar.Value = 40;
                dialog.ProgressText.Text = "jaw.stl";
                dialog.ProgressText.Visible = true;
                dialog.Show();

                Assert.True(dialog.Visible);
                Assert.NotNull(dialog.Icon);
                Assert.Equal(40, dialog.progBar.Value);
                Assert.Equal("Loading file...", dialog.Text);

                // Close hides the form; the using block disposes it afterwards.
                dialog.Close();
                Assert.False(dialog.Visible);
            }
        }
    }
}
