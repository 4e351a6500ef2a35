using System;
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace WinTop.Tests
{
    /// <summary>WindowPinService fed by WinEventService, as Program joins them.</summary>
    public class WindowPinTests : IDisposable
    {
        private readonly WindowPinService _pins = new WindowPinService();
        private readonly WinEventService _events = new WinEventService();
        private readonly Logo _logo = new Logo();

        public WindowPinTests()
        {
            _events.WindowDestroyed += _pins.HandleWindowDestroyed;
            _events.WindowMoved += _pins.HandleWindowMoved;
            _events.ForegroundChanged += _pins.HandleForegroundChanged;
            _events.Start();
        }

        public void Dispose()
        {
            _pins.UnpinAll();
            _events.Dispose();
            _logo.Dispose();
        }

        [Fact]
        public void Toggle_PinsAnotherProgramsForegroundWindowWithAFrame_ThenUnpins()
        {
            _logo.Focus();

            Assert.Equal(ToggleResult.Pinned, _pins.ToggleForeground());
            Assert.True(_logo.Above);
            BorderOverlay overlay = Assert.Single(Desktop.Overlays());
            Assert.True(overlay.Visible);
            Assert.True(overlay.Bounds.Contains(new Rectangle(100, 100, 200, 150)));

            Assert.Equal(ToggleResult.Unpinned, _pins.ToggleForeground());
            Assert.False(_logo.Above);
            Assert.Empty(Desktop.Overlays());
        }

        [Fact]
        public void Toggle_IgnoresThisProcesssOwnWindow()
        {
            using (Form own = new Form())
            {
                own.Show();
                Desktop.Pump(() => own.Visible);
                Desktop.Focus(own.Handle);

                Assert.Equal(ToggleResult.Ignored, _pins.ToggleForeground());
                Assert.Empty(Desktop.Overlays());
            }
        }

        [Fact]
        public void Frame_FollowsTheWindowWhenItMoves()
        {
            _logo.Focus();
            _pins.ToggleForeground();
            BorderOverlay overlay = Assert.Single(Desktop.Overlays());
            Point before = overlay.Location;

            Desktop.Run("xdotool", "windowmove " + _logo.Window.ToInt64() + " 400 300");

            Assert.True(Desktop.Pump(() => overlay.Location == new Point(before.X + 300, before.Y + 200)));
        }

        [Fact]
        public void ClosedPinnedWindow_DropsItsFrame()
        {
            _logo.Focus();
            _pins.ToggleForeground();
            Assert.Single(Desktop.Overlays());

            _logo.Close();

            Assert.True(Desktop.Pump(() => Desktop.Overlays().Length == 0));
        }

        [Fact]
        public void UnpinAll_UnpinsAndRemovesEveryFrame()
        {
            _logo.Focus();
            _pins.ToggleForeground();

            _pins.UnpinAll();

            Assert.False(_logo.Above);
            Assert.Empty(Desktop.Overlays());
        }
    }
}
