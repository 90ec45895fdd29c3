using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVex.InstrumentMercurySdt;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercurySdtViewModels.Example;
using CalroVex.MercurySDTCalibrationService;
using Unity;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalroVex.MercurySdtViewModels.Tests
{
    /// <summary>Each test starts the example host's container with the module loaded.</summary>
    public abstract class HostTest
    {
        protected readonly IUnityContainer Container = Program.BuildContainer();
        protected readonly NotificationLog Log = new NotificationLog();

        protected HostTest()
        {
            Program.LoadModule(Container);
            Container.RegisterInstance<INotificationService>(Log);
        }

        protected SDTInstrument Instrument => (SDTInstrument)Container.Resolve<IMercuryInstrument>();

        protected SdtCalibrationService Service => (SdtCalibrationService)Container.Resolve<ICalibrationService>();

        protected T Resolve<T>() => Container.Resolve<T>();

        /// <summary>
        /// Acts as the user on the dialog with this title once it shows: each action is one xdotool
        /// call on its window, $w, looked up again right before the action. While the dialog stays
        /// open the actions are repeated, a few times, then it is sent Escape; a dialog still open
        /// after that is closed from inside, so the test ends and fails on what the dialog did not do.
        /// A later answer means this dialog has closed.
        /// </summary>
        protected static void UserAnswers(string title, params string[] actions)
        {
            var answer = Interlocked.Increment(ref answers);
            new Thread(() =>
            {
                if (!Closed(answer, title, actions) && answer == answers)
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                        form.BeginInvoke(new Action(form.Close));
            }) { IsBackground = true }.Start();
        }

        static int answers;

        static bool Closed(int answer, string title, string[] actions)
        {
            if (Dialog(answer, title, 20000) == null) return false;
            for (var attempt = 0; attempt < 3; attempt++)
            {
                foreach (var action in actions)
                    if (!OnDialog(answer, title, action)) break;
                if (Dialog(answer, title, 3000, open: false) == null) return true;
            }
            for (var attempt = 0; attempt < 3 && OnDialog(answer, title, "key Escape"); attempt++)
                if (Dialog(answer, title, 1000, open: false) == null) return true;
            return false;
        }

        static bool OnDialog(int answer, string title, string action)
        {
            Thread.Sleep(300);
            var w = Dialog(answer, title, 1000);
            if (w == null) return false;
            Xdotool("windowfocus --sync " + w);
            Xdotool(action.Replace("$w", w));
            return true;
        }

        /// <summary>The top-level window with this title: waited for until it is open, or with open false, until it is gone.</summary>
        static string Dialog(int answer, string title, int milliseconds, bool open = true)
        {
            var clock = Stopwatch.StartNew();
            while (answer == answers)
            {
                var w = Xdotool("search --maxdepth 1 --onlyvisible --name \"^" + title + "$\"").Split('\n')[0];
                if ((w != "") == open || clock.ElapsedMilliseconds > milliseconds) return w == "" ? null : w;
                Thread.Sleep(100);
            }
            return null;
        }

        static string Xdotool(string arguments)
        {
            using (var xdotool = Process.Start(new ProcessStartInfo("timeout", "5 xdotool " + arguments)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                var output = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>Waits for work the view models hand to a background task.</summary>
        protected static void Until(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
                Thread.Sleep(10);
            }
        }
    }

    public class NotificationLog : INotificationService
    {
        public List<string> Messages { get; } = new List<string>();
        public void LogErrorMessage(int errorCode, string message, bool show) => Messages.Add(errorCode + " " + message + " " + show);
        public void LogDebugMessage(string message) => Messages.Add(message);
        public void LogDebugButtonPressMessage(string message) { }
    }
}
