/*
 * Checks how the calibration data tab sorts stored calibrations into lists and follows the
 * instrument's active calibrations. It also checks how the tab sets and unsets calibrations and
 * applies a calibration set. The fixture pairs each heat flow with a dual deltaT and a dual weight
 * under one GUID, so tests can see that the tab finds a heat flow's duals by GUID. Tests load the
 * tab by assigning the calibration service's AllCalibrations. They then read the tab's selections,
 * the Cortex node's active calibrations, the service's default set and the notification log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalroVex.InstrumentMercury.Nodes;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercurySdtViewModels.ViewModels.Calibrations;
using CalroVex.ThermalResources.Properties;
using Xunit;
using static CalroVex.InstrumentSupport.CalibrationTypes;

namespace CalroVex.MercurySdtViewModels.Tests
{
    public class CalibrationDataTabTests : HostTest
    {
        // Two heat flows, each with its dual deltaT and dual weight under the same GUID, and one
        // calibration of every other type.
        static readonly Guid G1 = Guid.NewGuid(), G2 = Guid.NewGuid();
        /// <summary>
        /// Builds a summary around a bare MercuryCalibration carrying only its type and GUID, which
        /// is all the tab compares.
        /// </summary>
        static ICalibrationSummaryBase Cal(CalibrationTypes type, Guid guid) => new CalibrationSummary(new MercuryCalibration(type) { GUID = guid });
        readonly ICalibrationSummaryBase HF1 = Cal(HeatFlow, G1), DT1 = Cal(DualDeltaT, G1), DW1 = Cal(DualWeight, G1),
            HF2 = Cal(HeatFlow, G2), DT2 = Cal(DualDeltaT, G2), DW2 = Cal(DualWeight, G2), Cell1 = Cal(Cell, Guid.NewGuid());
        readonly List<ICalibrationSummaryBase> All;
        readonly SdtCalibrationDataTabViewModel Tab;

        public CalibrationDataTabTests()
        {
            // Seven fixed calibrations plus one each of four more types give eleven entries, one
            // list per type in the tab.
            All = new List<ICalibrationSummaryBase> { HF1, DT1, DW1, HF2, DT2, DW2, Cell1 };
            All.AddRange(new[] { Temperature, Baseline, Weight, RevHeatCap }.Select(type => Cal(type, Guid.NewGuid())));
            Tab = (SdtCalibrationDataTabViewModel)Resolve<ISdtCalibrationDataTabViewModel>();
        }

        CortexNode Cortex => Instrument.Cortex;

        [Fact]
        public void StoredCalibrationsFillEachListWithItsTypeOnly()
        {
            Service.AllCalibrations = All;
            var lists = new Dictionary<CalibrationTypes, List<ICalibrationSummaryBase>>
            {
                [HeatFlow] = Tab.AvailableHeatFlowCalibrations, [DualDeltaT] = Tab.AvailableDualDeltaTCalibrations,
                [DualWeight] = Tab.AvailableDualWeightCalibrations, [Cell] = Tab.AvailableKCellData,
                [Temperature] = Tab.AvailableTempCalData, [Baseline] = Tab.AvailableBaselineCalibrations,
                [Weight] = Tab.AvailableWeightCalibrations, [RevHeatCap] = Tab.AvailableRevHeatCpData,
            };
            // Each list must hold exactly the stored calibrations of its type, in stored order,
            // and nothing else.
            foreach (var list in lists)
                Assert.Equal(All.Where(cal => cal.InstrumentResponse.CalibrationType == list.Key), list.Value);
        }

        [Fact]
        public void SelectionsFollowTheActiveCalibrationsOnlyWhileOnline()
        {
            // HF2 is active on the instrument before loading, so the heat flow selection is
            // expected to be HF2. The dual deltaT selection is still expected to be DT1, not HF2's
            // partner DT2.
            Cortex.SetCalibration(HF2.InstrumentResponse);
            Service.AllCalibrations = All;
            Assert.Same(HF2, Tab.SelectedHeatFlowCalibration);
            Assert.Same(DT1, Tab.SelectedDualDeltaTCal);

            // Offline, a reload after unsetting the heat flow leaves the previous selection in
            // place instead of clearing it.
            Cortex.IsOnline = false;
            Cortex.UnsetCalibration(HeatFlow);
            Service.AllCalibrations = All;
            Assert.Same(HF2, Tab.SelectedHeatFlowCalibration);
        }

        [Fact]
        public void SelectingAHeatFlowSelectsItsDualsAndRebuildsTheSelectedList()
        {
            Service.AllCalibrations = All;
            Tab.SelectedHeatFlowCalibration = HF2;
            Assert.Same(DT2, Tab.SelectedDualDeltaTCal);
            Assert.Same(DW2, Tab.SelectedDualWeightCal);
            // xUnit's Subset takes the superset first, so the rebuilt selected list must contain
            // HF2, its two duals and Cell1.
            Assert.Subset(new HashSet<ICalibrationSummaryBase>(Service.SelectedCalibrations), new HashSet<ICalibrationSummaryBase> { HF2, DT2, DW2, Cell1 });
        }

        [Fact]
        public void SettingAHeatFlowSendsItWithItsDualsAndUpdatesTheDefaultSet()
        {
            Service.AllCalibrations = All;
            // One set command on HF2 sends all three calibrations that share G2. The default set
            // then records G2 under each of the three types.
            Tab.SetCalibrationCommand.Execute(HF2);
            foreach (var type in new[] { HeatFlow, DualDeltaT, DualWeight })
            {
                Assert.Equal(G2, Cortex.Calibrations[type].GUID);
                Assert.Equal(G2, Service.DefaultSet.Calibrations[type]);
            }
        }

        [Fact]
        public void SettingIsRefusedWhileNotIdleAndIgnoredOffline()
        {
            Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.Running;
            Tab.SetCalibrationCommand.Execute(Cell1);
            // The log formats each error as code, message and show flag, so this is one error 2008
            // with the not-idle text, shown to the user.
            Assert.Equal(new[] { "2008 " + Resources.InstrumentNotIdle + " True" }, Log.Messages);

            Cortex.ProcedureRunStatus = MercuryProcedureRunStatus.Idle;
            Cortex.IsOnline = false;
            Tab.SetCalibrationCommand.Execute(Cell1);
            // Offline, the command neither sets anything nor logs a second message.
            Assert.Empty(Cortex.Calibrations);
            Assert.Single(Log.Messages);
        }

        [Fact]
        public void UnsettingAHeatFlowRemovesItAndItsDualsAndIsSelectedAgainAfterwards()
        {
            Service.AllCalibrations = All;
            Tab.SetCalibrationCommand.Execute(HF2);
            Tab.SetCalibrationCommand.Execute(Cell1);
            // Cell1 is set as well so that the check can tell that unsetting HF2 removes only its
            // three types.
            Tab.UnsetCalibrationCommand.Execute(HF2);

            Assert.Equal(new[] { Cell }, Cortex.Calibrations.Keys.ToArray());
            Assert.Equal(new[] { Cell }, Service.DefaultSet.Calibrations.Keys.ToArray());
            // After a reload, the unset heat flow stays selected.
            Assert.Same(HF2, Tab.LastUnsetCal);
            Service.AllCalibrations = All;
            Assert.Same(HF2, Tab.SelectedHeatFlowCalibration);
        }

        [Fact]
        public void ChoosingACalSetSelectsItsCalibrationsAndClearsTypesWithNoMatch()
        {
            Service.AllCalibrations = All;
            var set = new CalibrationSet();
            set.Calibrations[HeatFlow] = G1;
            // No stored Cell calibration carries G2, because Cell1 has its own random GUID. The
            // Cell selection therefore clears to null, while HeatFlow maps G1 to HF1.
            set.Calibrations[Cell] = G2;
            Tab.SelectedCalSet = set;
            Assert.Same(HF1, Tab.SelectedHeatFlowCalibration);
            Assert.Null(Tab.SelectedKcellData);
        }

        [Fact]
        public void AnActiveDualWhoseGuidIsStoredOnlyForItsHeatFlowDoesNotFailTheTab()
        {
            Cortex.SetCalibration(DT2.InstrumentResponse);
            Cortex.SetCalibration(DW2.InstrumentResponse);
            // Only HF2 still carries G2 in the stored list, so the active duals match nothing by
            // GUID. The tab is expected to fall back to DT1 and DW1 instead of throwing.
            Service.AllCalibrations = All.Where(cal => cal != DT2 && cal != DW2).ToList();
            Assert.Same(DT1, Tab.SelectedDualDeltaTCal);
            Assert.Same(DW1, Tab.SelectedDualWeightCal);
        }
    }
}
