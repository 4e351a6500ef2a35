using System.Windows.Forms;
using Xunit;

namespace WinTop.Tests
{
    public class HotkeyComboTests
    {
        [Fact]
        public void ParseAndFormat_RoundTripInCtrlAltShiftOrder()
        {
            HotkeyCombo combo;
            Assert.True(HotkeyCombo.TryParse("Shift+Alt+Ctrl+F5", out combo));
            Assert.Equal(Keys.Control | Keys.Alt | Keys.Shift, combo.Modifiers);
            Assert.Equal(Keys.F5, combo.Key);
            Assert.Equal("Ctrl+Alt+Shift+F5", combo.ToString());

            HotkeyCombo again;
            Assert.True(HotkeyCombo.TryParse(combo.ToString(), out again));
            Assert.Equal(combo.ToString(), again.ToString());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("Ctrl+Alt")]
        [InlineData("P")]
        [InlineData("Ctrl+Nope")]
        [InlineData("Ctrl+A+B")]
        [InlineData("Ctrl+80")]
        public void TryParse_RefusesEmptyUnknownKeylessOrModifierlessText(string text)
        {
            HotkeyCombo combo;
            Assert.False(HotkeyCombo.TryParse(text, out combo));
            Assert.Null(combo);
        }
    }
}
