using System.Windows.Forms;
using Xunit;

namespace BrivoFen.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartsOnAFreshProfileAsAWorkingTrial()
        {
            TestProfile.Reset();
            using (MainForm form = new MainForm())
            {
                Assert.Equal("7-Day Free Trial (7 days remaining)", ((Label)TestProfile.Private(typeof(MainForm), "lblLicenseStatus", form)).Text);
                foreach (string name in new[] { "btnAdd", "btnClear", "btnConvert" })
                    Assert.True(((Button)TestProfile.Private(typeof(MainForm), name, form)).Enabled, name);
            }
        }
    }
}
