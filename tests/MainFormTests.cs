/*
 * Runs MainForm's self test with both 1553 channels configured and counts the pass messages
 * written to the built-in test form.
 */
using System.Text.RegularExpressions;
using arinc_1553_CSharpGUI;
using Xunit;

namespace Tests
{
    public class MainFormTests
    {
        [Fact]
        public void SelfTestsOfBothCardsPass()
        {
            MainForm form = new MainForm();
            form.Show();
            form.combo1553Config.SelectedIndex = (int)Mil1553Configuration.Channel1_2;
            form.SelfTest();
            // The work runs on threadSelfTest, and pumping keeps the form's message queue moving
            // so its updates are processed until the thread ends.
            while (form.threadSelfTest.IsAlive)
            {
                TestHelpers.Pump(50);
            }
            string text = form.pFormBuiltInTest.textBoxMessages.Text;
            Assert.Contains("Self Test, MIL-1553 LDN0", text);
            Assert.Contains("Self Test, MIL-1553 LDN1", text);
            // These counts are the ones the simulated cards give for this configuration, and any
            // Fail text fails the test.
            Assert.Equal(3, Regex.Matches(text, "Registers Passed test.").Count);
            Assert.Equal(2 * 9 + 10, Regex.Matches(text, "Ram Passed").Count);
            Assert.Equal(2, Regex.Matches(text, "Interrupt Occurred, Passed test.").Count);
            Assert.Contains("All tests PASSED.", text);
            Assert.DoesNotContain("Fail", text);
            form.Close();
        }
    }
}
