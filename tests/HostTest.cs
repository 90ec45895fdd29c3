using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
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
        /// Acts as the user on the dialog with this title once it shows: xdotool actions on its
        /// window, $w.
        /// </summary>
        protected static void UserAnswers(string title, string actions) =>
            Process.Start(new ProcessStartInfo("bash", "-c \"w=$(timeout 20 xdotool search --sync --onlyvisible --name '^" + title
                + "$' | head -1); sleep 0.5; xdotool windowfocus --sync $w " + actions + "\"") { UseShellExecute = false });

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
