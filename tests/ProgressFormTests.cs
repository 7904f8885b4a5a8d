/*
 * Checks that constructing the reboot progress dialog creates both its icon and its progress bar.
 */
using Xunit;

namespace GW7472Utility.Tests
{
    public class ProgressFormTests
    {
        [Fact]
        public void RebootDialogLoadsItsIconAndBar()
        {
            using (ProgressForm form = new ProgressForm())
            {
                Assert.NotNull(form.Icon);
                Assert.NotNull(form.pBar);
            }
        }
    }
}
