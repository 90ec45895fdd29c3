/*
 * Checks the service page view model against the SDT instrument's Cortex node, transducer and
 * autosampler. The page reads ECAL and room-temperature calibrations and sends them back. It
 * forces a tare, resets furnace life and applies, saves and loads autosampler points. Message
 * boxes go to a recording application service, so each test can assert the texts shown and answer
 * yes/no questions. Save and load go through real file dialogs driven by scripted answers into a
 * per-test temporary folder. Live signals and furnace hours are checked to update only between the
 * view's load and unload commands.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalroVex.InstrumentMercurySdt.Nodes;
using CalroVex.InstrumentMercuryTypes.Actions.Commands.AutoSampler;
using CalroVex.InstrumentMercuryTypesSdt.Actions.Commands.CORTEX;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercurySdtViewModels.ViewModels;
using Unity;
using Xunit;

namespace CalroVex.MercurySdtViewModels.Tests
{
    public class ServicePageTests : HostTest
    {
        /// <summary>
        /// Registered over the host's application service so that boxes are recorded, not shown,
        /// and a yes/no answer can be chosen per test.
        /// </summary>
        readonly MessageBoxes Boxes = new MessageBoxes();
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own random folder, and
        /// saved files from one test cannot satisfy another.
        /// </summary>
        readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ServicePageTests()
        {
            // Unity's RegisterInstance replaces the earlier registration made by the base
            // constructor, so view models resolved afterwards get the recorder.
            Container.RegisterInstance<IApplicationService>(Boxes);
            Directory.CreateDirectory(Folder);
        }

        SDTCortexNode Cortex => (SDTCortexNode)Instrument.Cortex;
        ServicePageViewModel Page() => (ServicePageViewModel)Resolve<IServicePageViewModel>();
        /// <summary>
        /// These read the calibrations currently held by the Cortex node, so each access sees what
        /// was last sent.
        /// </summary>
        SDTCmdGetEcalResponse Ecal => (SDTCmdGetEcalResponse)Cortex.GetCalibration(CalibrationTypes.ECAL);
        SDTCmdGetRoomTempResponse RoomTemp => (SDTCmdGetRoomTempResponse)Cortex.GetCalibration(CalibrationTypes.RoomTemp);
        AutoSamplerPositionData Points => Instrument.AutoSampler.UserCalibrationPoints;

        [Fact]
        public void OpeningThePageReadsTheCalibrationsAndFurnaceRoomTemperatureOnline()
        {
            Cortex.SetCalibration(new SDTCmdGetEcalResponse { DeltaTOffset = 1.5 });
            Cortex.SetCalibration(new SDTCmdGetRoomTempResponse { CorrectTemperature = 23.5, MeasuredTemperature = 22 });
            Cortex.FurnaceRoomTemperature = 24;
            var page = Page();
            Assert.Equal(1.5, ((SDTCmdGetEcalResponse)page.Ecal).DeltaTOffset);
            Assert.Same(RoomTemp, page.RoomTemperatureOnInstrument);
            var room = (SDTCmdGetRoomTempResponse)page.RoomTemperature;
            // The page's editable room-temperature copy keeps the correct temperature, 23.5, but
            // starts its measured temperature at 0 rather than the instrument's 22.
            Assert.Equal((23.5, 0.0), (room.CorrectTemperature, room.MeasuredTemperature));
            Assert.Equal(24, page.FurnaceRoomTemperatureOnInstrument.Temperature);
        }

        [Fact]
        public void OpeningThePageOfflineStartsFromZero()
        {
            Cortex.SetCalibration(new SDTCmdGetEcalResponse { DeltaTOffset = 1.5 });
            Cortex.IsOnline = false;
            var page = Page();
            var ecal = (SDTCmdGetEcalResponse)page.Ecal;
            // Offline, the page starts from a zeroed ECAL even though the instrument holds an
            // offset of 1.5, and has no instrument values at all.
            Assert.Equal((0.0, 0.0, 0.0), (ecal.DeltaTOffset, ecal.ReferenceTemperatureOffset, ecal.FurnaceTemperatureOffset));
            Assert.Null(page.RoomTemperatureOnInstrument);
            Assert.Null(page.FurnaceRoomTemperatureOnInstrument);
        }

        [Fact]
        public void InstrumentNoticesRefreshTheEcalAndRoomTemperatures()
        {
            var page = Page();
            Cortex.SetCalibration(new SDTCmdGetEcalResponse { DeltaTOffset = 2 });
            // The update arrives on a background task, so the check polls with Until instead of
            // asserting at once.
            Until(() => ((SDTCmdGetEcalResponse)page.Ecal).DeltaTOffset == 2);
            // The page must hold its own copy of the ECAL, while the room temperature on the
            // instrument is shared by reference.
            Assert.NotSame(Ecal, page.Ecal);

            Cortex.FurnaceRoomTemperature = 30;
            Cortex.SetCalibration(new SDTCmdGetRoomTempResponse { CorrectTemperature = 25 });
            Until(() => page.FurnaceRoomTemperatureOnInstrument.Temperature == 30);
            Assert.Same(RoomTemp, page.RoomTemperatureOnInstrument);
        }

        [Fact]
        public void GoingOfflineReChecksTheRoomTemperatureCommand()
        {
            var page = Page();
            var changed = false;
            // The flag proves the command re-raised its can-execute check when the connection
            // dropped, not just that it now reports false.
            page.ApplyRoomTemperatureCommand.CanExecuteChanged += (sender, args) => changed = true;
            Cortex.IsOnline = false;
            Until(() => changed);
            Assert.False(page.ApplyRoomTemperatureCommand.CanExecute(null));
        }

        [Fact]
        public void ApplyEcalSendsThePagesOffsetsOnlineOnly()
        {
            var page = Page();
            ((SDTCmdGetEcalResponse)page.Ecal).FurnaceTemperatureOffset = 3;
            page.ApplyEcalCommand.Execute(null);
            Assert.Equal(3, Ecal.FurnaceTemperatureOffset);

            Cortex.IsOnline = false;
            // The command still runs when executed directly offline and reports failure, which is
            // how the second text is recorded.
            Assert.False(page.ApplyEcalCommand.CanExecute(null));
            page.ApplyEcalCommand.Execute(null);
            Assert.Equal(new[] { "Successfully sent the ECAL values to the instrument", "Failed to send the ECAL values to the instrument" }, Boxes.Texts);
        }

        [Fact]
        public void ApplyEcalFromSignalsNeedsEightySixSignalsAndSendsSignals84To86()
        {
            var page = Page();
            // With each signal equal to its index, 85 signals stop at index 84, which is too few,
            // while 86 reach index 85.
            page.RealTimeSignals = Enumerable.Range(0, 85).Select(i => (float)i).ToList();
            Assert.False(page.ApplyEcalSignalsCommand.CanExecute(null));
            page.RealTimeSignals = Enumerable.Range(0, 86).Select(i => (float)i).ToList();
            Assert.True(page.ApplyEcalSignalsCommand.CanExecute(null));

            page.ApplyEcalSignalsCommand.Execute(null);
            // The expected values show DeltaTOffset taken from index 84, the reference offset from
            // 83 and the furnace offset from 85, the 84th to 86th signals counted from one.
            Assert.Equal((84.0, 83.0, 85.0), (Ecal.DeltaTOffset, Ecal.ReferenceTemperatureOffset, Ecal.FurnaceTemperatureOffset));
        }

        [Fact]
        public void ApplyRoomTemperatureSendsItUnderANewGuid()
        {
            var page = Page();
            var room = (SDTCmdGetRoomTempResponse)page.RoomTemperature;
            var before = room.GUID;
            room.MeasuredTemperature = 21;
            page.ApplyRoomTemperatureCommand.Execute(null);
            // The sent calibration must carry the copy's GUID, which applying replaced with a new
            // one, together with the edited measured temperature of 21.
            Assert.Equal((room.GUID, 21.0), (RoomTemp.GUID, RoomTemp.MeasuredTemperature));
            Assert.NotEqual(before, RoomTemp.GUID);

            Cortex.IsOnline = false;
            page.ApplyRoomTemperatureCommand.Execute(null);
            Assert.Equal(new[] { "Successfully Applied Room Temperature Cal", "Failed to apply Room Temperature Cal" }, Boxes.Texts);
        }

        [Fact]
        public void ForceTareAndResetFurnaceLifeActOnTheTransducerAndTellTheResult()
        {
            // A nonzero run time makes the reset visible as a drop to 0. RefreshTareItems is
            // needed before reading the tare items.
            Instrument.Transducer.FurnaceRunHours = 120;
            Page().ForceTareCommand.Execute(null);
            Page().ResetFurnaceLife.Execute(null);
            Instrument.Transducer.RefreshTareItems();
            Assert.All(Instrument.Transducer.TareItems, item => Assert.True(item.Tared));
            Assert.Equal(0, Instrument.Transducer.FurnaceHours);

            Cortex.IsOnline = false;
            Page().ForceTareCommand.Execute(null);
            Page().ResetFurnaceLife.Execute(null);
            // Online, each command reports success; offline, each reports failure, giving four
            // texts in call order.
            Assert.Equal(new[] { "Force Tare Successful", "Furnace Life successfuly reset", "Force Tare Failed", "Furnace Life failed to reset" }, Boxes.Texts);
        }

        [Fact]
        public void FactoryDefaultsAreAppliedOnlyWhenTheUserSaysYes()
        {
            // An angle of 91 differs from the factory 90, so the check can tell whether the
            // defaults were applied.
            var own = new AutoSamplerPositionData { ArmFurnaceAngle = 91 };
            Instrument.AutoSampler.ApplyCalPointsToUserCalibration(own);
            Page().Apply.Execute("ApplyFactoryDefault");
            // With Yes left false, the user declines and the points object stays the same
            // instance.
            Assert.Same(own, Points);

            Boxes.Yes = true;
            Page().Apply.Execute("ApplyFactoryDefault");
            Assert.Equal(90, Points.ArmFurnaceAngle);
        }

        [Fact]
        public void SaveWritesEveryPointToTheChosenFile()
        {
            // The dialog is titled "Save As". Select-all and typing replace the file name, and the
            // test expects the page to add the .csv extension.
            UserAnswers("Save As", "key ctrl+a", "type " + Path.Combine(Folder, "points"), "key Return");
            Page().Apply.Execute("SaveAutoSamplerCSV");
            // The file is a Position,Value header followed by one row per point, with the default
            // values written in invariant format.
            Assert.Equal(new[] { "Position,Value", "ArmHomeAngle,0", "ArmFurnaceAngle,90", "LiftTrayHeight,12.5", "LiftFurnaceHeight,48" },
                File.ReadAllLines(Path.Combine(Folder, "points.csv")));
        }

        [Fact]
        public void LoadAppliesThePointsReadFromTheFile()
        {
            var file = Path.Combine(Folder, "points.csv");
            File.WriteAllText(file, "Position,Value\r\nArmHomeAngle,5\r\nLiftTrayHeight,9.25\r\n");
            UserAnswers("Open", "key ctrl+a", "type " + file, "key Return");
            Page().Apply.Execute("LoadAutoSamplerCSV");
            // Points missing from the file are expected to end up 0 rather than keep earlier
            // values, as ArmFurnaceAngle does here.
            Assert.Equal((5.0, 9.25, 0.0), (Points.ArmHomeAngle, Points.LiftTrayHeight, Points.ArmFurnaceAngle));
            Assert.Contains("Successfully set autosampler values on the instrument", Log.Messages);
        }

        [Fact]
        public void SavedPointsLoadBackUnderADecimalCommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // de-DE writes 12.5 as 12,5, which would clash with the comma separator, so reading
            // 12.5 back shows that saving and loading agree on one number format.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                UserAnswers("Save As", "key ctrl+a", "type " + Path.Combine(Folder, "points"), "key Return");
                Page().Apply.Execute("SaveAutoSamplerCSV");
                Assert.True(File.Exists(Path.Combine(Folder, "points.csv")));
                // Resetting the points first ensures that the 12.5 read afterwards came from the
                // file.
                Instrument.AutoSampler.ApplyCalPointsToUserCalibration(new AutoSamplerPositionData());
                UserAnswers("Open", "key ctrl+a", "type " + Path.Combine(Folder, "points.csv"), "key Return");
                Page().Apply.Execute("LoadAutoSamplerCSV");
                Assert.Equal(12.5, Points.LiftTrayHeight);
            }
            finally
            {
                // The culture is restored in finally so a failing assertion cannot leave later
                // tests on de-DE.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void LiveSignalsAndFurnaceHoursFollowTheInstrumentWhileTheViewIsLoaded()
        {
            var page = Page();
            var signals = new List<float> { 1 };
            page.ViewLoaded.Execute(null);
            Cortex.ReceiveSignals(signals);
            Instrument.Transducer.FurnaceRunHours = 7;
            Cortex.ProgressMode = MercuryProgressModeEnum.Busy;
            // Both updates come from background work, so Until polls until the page holds the same
            // list object and the hours have changed.
            Until(() => page.RealTimeSignals == signals && Instrument.Transducer.FurnaceHours == 7);

            page.ViewUnloaded.Execute(null);
            Cortex.ReceiveSignals(new List<float>());
            Instrument.Transducer.FurnaceRunHours = 8;
            Cortex.ProgressMode = MercuryProgressModeEnum.Manual;
            // After unloading, the sleep gives any stray update time to arrive before the checks
            // that nothing changed.
            Thread.Sleep(300);
            Assert.Same(signals, page.RealTimeSignals);
            Assert.Equal(7, Instrument.Transducer.FurnaceHours);
        }

        /// <summary>
        /// Records the text of each posted box and answers every yes/no question with Yes. The
        /// default save path is null.
        /// </summary>
        class MessageBoxes : IApplicationService
        {
            public List<string> Texts { get; } = new List<string>();
            public bool Yes { get; set; }
            public string DefaultSavePath => null;
            public void RequestOptions(string optionsPage) { }
            public void PostTAMessageBox(string title, string text, MessageBoxButtons buttons, MessageBoxIcon icon, string detail) => Texts.Add(text);
            public bool PostTAYesNOMessageBox(string title, string text, string detail) => Yes;
        }
    }
}
