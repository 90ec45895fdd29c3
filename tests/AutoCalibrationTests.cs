/*
 * Checks the auto-calibration tab and its baseline panel against the example host's container.
 * Each test resolves view models and services from that container and acts through their commands.
 * The checks then read the calibration service, the application service and the region manager.
 * One test drives a real folder dialog through scripted user input. Two tests toggle the
 * instrument's connection to check when the tab fills its five panels.
 */
using System;
using System.Collections.Generic;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercurySdtViewModels.ViewModels.Calibrations.AutoCalibrations;
using CalroVex.MercuryTypesSdt.TestModes;
using Prism.Regions;
using Xunit;

namespace CalroVex.MercurySdtViewModels.Tests
{
    public class AutoCalibrationTests : HostTest
    {
        /// <summary>
        /// The casts to concrete types expose members that the interfaces lack, such as
        /// RequestedOptions and the Regions dictionary.
        /// </summary>
        SdtAutoCalibrationTabViewModel Tab => (SdtAutoCalibrationTabViewModel)Resolve<ISdtAutoCalibrationTabViewModel>();
        ApplicationService Application => (ApplicationService)Resolve<IApplicationService>();
        /// <summary>
        /// The region manager records each panel as a region name mapped to a view name, so a whole
        /// panel layout can be compared as one dictionary.
        /// </summary>
        Dictionary<string, string> Regions => ((RegionManager)Resolve<IRegionManager>()).Regions;

        [Fact]
        public void TheBaselineTestIsBuiltFromTheInstrumentOnCreationAndOnReInitialize()
        {
            // Resolving the view model is the step that builds the baseline test; nothing else
            // touches the service first.
            Resolve<IBaselineAutoCalViewModel>();
            var test = (SdtTest)Service.BaselineTest;
            Assert.Equal(MercuryProcedureType.TemperatureDsc, test.Procedure.ProcedureType);
            // Comparing one tuple reports every mismatched field in a single failure. The baseline
            // is expected to be a complete DSC temperature test with pan numbers 0 and 0, an
            // unknown sample pan and the template update flag set.
            Assert.Equal((MercuryTestMode.Dsc, MercuryTestStatus.Complete, MercuryProcedureType.TemperatureDsc, 0, 0, MercuryPanTypesEnum.UnknownPan, true),
                (test.TestMode, test.Status, test.TestType, test.SamplePanNumber, test.ReferencePanNumber, test.SamplePan.PanType, test.UpdateTemplate));

            Service.ReInitialize();
            // ReInitialize must build a new test object rather than reset the old one, yet the new
            // object is still marked complete.
            Assert.NotSame(test, Service.BaselineTest);
            Assert.Equal(MercuryTestStatus.Complete, Service.BaselineTest.Status);
        }

        [Fact]
        public void EditReferenceTableOpensTheAutoSamplerOptions()
        {
            ((BaselineAutoCalViewModel)Resolve<IBaselineAutoCalViewModel>()).EditReferenceTableCommand.Execute(null);
            // The command only asks the application to open the named options page, which the
            // host's application service records.
            Assert.Equal("OptionsAutoSampler", Application.RequestedOptions);
        }

        [Fact]
        public void DefaultFolderIsTheApplicationsSavePath()
        {
            Tab.DefaultCommand.Execute(null);
            Assert.Equal(Application.DefaultSavePath, Service.FileDirectory);
        }

        [Fact]
        public void ChoosingAFolderSetsItAndCancelKeepsTheFolder()
        {
            // The answers run on a background thread and wait for the window titled "Browse For
            // Folder" that TAFolderBrowser opens. The scripted pick is expected to land on the
            // user's Personal folder.
            UserAnswers("Browse For Folder", "mousemove --window $w 100 87", "click 1", "key Return");
            Tab.SelectFilePath.Execute(null);
            var personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            Assert.Equal(personal, Service.FileDirectory);

            // Escape cancels the dialog, and the folder chosen before must survive the cancelled
            // result.
            UserAnswers("Browse For Folder", "key Escape");
            Tab.SelectFilePath.Execute(null);
            Assert.Equal(personal, Service.FileDirectory);
        }

        [Fact]
        public void TheFirstConnectedLoadFillsThePanelsOnce()
        {
            Tab.ViewLoaded.Execute(null);
            Assert.Equal(new Dictionary<string, string>
            {
                ["BaselineRegion"] = "BaselineAutoCalView", ["CellConstantRegion"] = "CellConstantAutoCalView",
                ["TemperatureRegion"] = "TempAutoCalView", ["HeatFlowRegion"] = "HeatFlowAutoCalView", ["WeightCalRegion"] = "WeightAutoCalView",
            }, Regions);

            // Clearing the record makes a second fill visible, so the following empty check proves
            // the panels are not added again.
            Regions.Clear();
            Tab.ViewLoaded.Execute(null);
            Assert.Empty(Regions);
        }

        [Fact]
        public void ATabFirstShownOfflineFillsThePanelsOnceConnected()
        {
            // While offline a load adds no panels and does not count as the first fill, so the
            // next connected load still fills all five.
            Instrument.IsConnected = false;
            Tab.ViewLoaded.Execute(null);
            Assert.Empty(Regions);

            Instrument.IsConnected = true;
            Tab.ViewLoaded.Execute(null);
            Assert.Equal(5, Regions.Count);
        }
    }
}
