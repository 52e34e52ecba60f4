/*
 * Exercises FrmSplashScreen on a live message loop. The tests check that label text set from a
 * worker thread shows up on the form and that the Default instance is replaced once it has been
 * closed. They also check that the cancel button ends a modal show with Cancel, that the shown
 * height depends on the second-label setting, and that the form is placed over its owner or
 * centred on the screen.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Calranex.Utility;
using Xunit;

namespace Tests
{
    /// <summary>Runs under an X server (Xvfb), as the README's test command does.</summary>
    public class SplashScreenTests
    {
        /// <summary>
        /// Shows the form and pumps pending messages once so layout can settle, then reads the
        /// height and closes the form.
        /// </summary>
        private static int ShownHeight(FrmSplashScreen pSplash)
        {
            pSplash.Show();
            Application.DoEvents();
            int height = pSplash.Height;
            pSplash.Close();
            return height;
        }

        [Fact]
        public void TextFromWorkerThreadReachesLabelsAndDefaultIsFreshAfterClose()
        {
            FrmSplashScreen splash = FrmSplashScreen.Default;
            splash.Show();
            var worker = new Thread(() =>
            {
                splash.SplashLabelText = "Reading mailboxes";
                splash.SplashSecondLabelText = "3 of 5";
            });
            worker.Start();
            // Pumps this thread's message queue while waiting, so any work the setters hand to the
            // UI thread can run instead of stalling the worker.
            while (worker.IsAlive)
            {
                Application.DoEvents();
            }
            Assert.Equal("Reading mailboxes", splash.SplashLabelText);
            Assert.Equal("3 of 5", splash.SplashSecondLabelText);
            Assert.Same(splash, FrmSplashScreen.Default);

            // Closing the form is expected to make Default hand out a new instance.
            splash.Close();
            Assert.NotSame(splash, FrmSplashScreen.Default);
        }

        [Fact]
        public void CancelAnswersCancelAndHeightFollowsSettings()
        {
            var splash = new FrmSplashScreen { CancelButtonVisible = true };
            Button cancel = splash.Controls.OfType<Button>().Single();
            bool buttonInside = false;
            // Shown fires inside ShowDialog's modal loop, so the click here is what lets
            // ShowDialog return.
            splash.Shown += (s, e) =>
            {
                buttonInside = cancel.Bottom <= splash.ClientSize.Height;
                cancel.PerformClick();
            };
            Assert.Equal(DialogResult.Cancel, splash.ShowDialog());
            Assert.True(buttonInside);

            // Turning on the second label is expected to add 23 pixels (171 against 148).
            Assert.Equal(171, ShownHeight(new FrmSplashScreen { ShowSecondLabel = true }));
            Assert.Equal(148, ShownHeight(new FrmSplashScreen()));
        }

        [Fact]
        public void PlacedOverOwnerOrInScreenCentre()
        {
            var owner = new Form { StartPosition = FormStartPosition.Manual, Left = 100, Top = 50, Width = 500, Height = 400 };
            owner.Show();
            var splash = new FrmSplashScreen();
            splash.Show(owner);
            // The form is expected to be centred across the owner (100 + 500 / 2 = 350 minus half
            // its own width) and placed 100 pixels below the owner's top.
            Assert.Equal(100 + 250 - splash.Width / 2, splash.Left);
            Assert.Equal(150, splash.Top);
            splash.Close();
            owner.Close();

            splash = new FrmSplashScreen();
            splash.Show();
            // Allows one pixel either way, because halving an odd width rounds down.
            Assert.InRange(splash.Left + splash.Width / 2 - Screen.PrimaryScreen.Bounds.Width / 2, -1, 1);
            splash.Close();
        }
    }
}
