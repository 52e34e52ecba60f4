// Does what a caller of the splash does: shows FrmSplashScreen.Default with its second line and
// Cancel button while work runs on a worker thread that sets both lines, and closes it when the
// work ends or Cancel is pressed.
using System;
using System.Threading;
using System.Windows.Forms;
using Calranex.Utility;

namespace SplashExample
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            FrmSplashScreen splash = FrmSplashScreen.Default;
            splash.ShowSecondLabel = true;
            splash.CancelButtonVisible = true;
            bool closing = false;
            splash.FormClosing += (s, e) => closing = true;
            var work = new Thread(() =>
            {
                for (int step = 1; step <= 5 && !closing; step++)
                {
                    splash.SplashLabelText = "Loading Data...";
                    splash.SplashSecondLabelText = $"Step {step} of 5";
                    Thread.Sleep(1000);
                }
                if (!closing)
                {
                    splash.Invoke(new Action(splash.Close));
                }
            }) { IsBackground = true };
            splash.Shown += (s, e) => work.Start();
            Console.WriteLine(splash.ShowDialog() == DialogResult.Cancel ? "Cancelled" : "Work done");
        }
    }
}
