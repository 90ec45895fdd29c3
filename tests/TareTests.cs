/*
 * Checks the tare view model against a host-provided instrument: its four commands, pan selection
 * and time estimate as the instrument goes online, offline, busy or disconnected. The constructor
 * resolves the view model and the tray's pan list from the container for each test. Tests move a
 * tare through its cycles by calling the simulated transducer directly. Checks on the estimate or
 * on change notifications poll with Until rather than asserting once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using CalroVex.InstrumentMercurySdt.Nodes;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonViewModels.ViewModel;
using CalroVex.MercurySdtViewModels.ViewModels;
using Unity;
using Xunit;

namespace CalroVex.MercurySdtViewModels.Tests
{
    public class TareTests : HostTest
    {
        readonly TareViewModel Tare;
        readonly List<TrayPan> Pans;

        public TareTests()
        {
            Tare = (TareViewModel)Resolve<ITareViewModel>();
            // Pans is the tray's own list, so setting SelectedForTare on an item changes the model
            // the view model reads.
            Pans = Resolve<TrayConfigModel>().Tray;
        }

        SDTTransducer Transducer => Instrument.Transducer;
        bool Busy => Instrument.Cortex.ProgressMode.isSet(MercuryProgressModeEnum.Busy);
        /// <summary>
        /// CanExecute results come in a fixed order: tare selected, toggle all, stop, clear all.
        /// For example, {false, false, true, false} means only stop is available.
        /// </summary>
        bool[] Enabled => new[] { Tare.TareSelectedCommand, Tare.ToggleAllSelectionsCommand, Tare.StopTareCommand, Tare.ClearAllTareCommand }
            .Select(command => command.CanExecute(null)).ToArray();

        [Fact]
        public void TareSelectedConfiguresAndTaresTheTraysSelectedPansOnlineOnly()
        {
            Pans[1].PanType = MercuryPanTypesEnum.Platinum;
            Pans[1].SelectedForTare = Pans[3].SelectedForTare = true;
            // While offline the tare command does nothing, so the instrument never becomes busy.
            Instrument.Cortex.IsOnline = false;
            Tare.TareSelectedCommand.Execute(null);
            Assert.False(Busy);

            Instrument.Cortex.IsOnline = true;
            Tare.TareSelectedCommand.Execute(null);
            // Two selected pans give two cycles, and each CompleteTareCycle uses one. The Tared
            // flags show the result only after RefreshTareItems.
            Assert.Equal(2, Transducer.TareCyclesRemaining);
            Transducer.CompleteTareCycle();
            Transducer.CompleteTareCycle();
            Transducer.RefreshTareItems();
            Assert.Equal(new[] { false, true, false, true }, Transducer.TareItems.Select(item => item.Tared));
            Assert.Equal((MercuryPanTypesEnum.Platinum, MercurySensorLocation.Reference), (Transducer.TareItems[1].PanType, Transducer.TareItems[1].SensorLocation));
        }

        [Fact]
        public void ToggleAllTurnsEveryFlagOnUnlessAllAreOnOfflineOnTheTrayOnlineOnTheInstrument()
        {
            // Offline, the toggle works on the tray pans. One flag is set but not all, so the
            // first toggle turns every flag on and the second turns every flag off.
            Instrument.Cortex.IsOnline = false;
            Pans[0].SelectedForTare = true;
            Tare.ToggleAllSelectionsCommand.Execute(null);
            Assert.All(Pans, pan => Assert.True(pan.SelectedForTare));
            Tare.ToggleAllSelectionsCommand.Execute(null);
            Assert.All(Pans, pan => Assert.False(pan.SelectedForTare));

            // Online, the toggle works on the transducer's items instead, and the tray flags stay
            // cleared.
            Instrument.Cortex.IsOnline = true;
            Transducer.TareItems[0].SelectForTare = true;
            Tare.ToggleAllSelectionsCommand.Execute(null);
            Assert.All(Transducer.TareItems, item => Assert.True(item.SelectForTare));
            Tare.ToggleAllSelectionsCommand.Execute(null);
            Assert.All(Transducer.TareItems, item => Assert.False(item.SelectForTare));
            Assert.All(Pans, pan => Assert.False(pan.SelectedForTare));
        }

        [Fact]
        public void StopEndsARunningTareAndClearAllClearsAndReReadsTheTares()
        {
            Transducer.SelectAllTarePans();
            Transducer.StartTareCalibration();
            // While a tare runs only stop is enabled. Once it stops, every command except stop is
            // enabled.
            Assert.Equal(new[] { false, false, true, false }, Enabled);
            Tare.StopTareCommand.Execute(null);
            Assert.False(Busy);
            Assert.Equal(new[] { true, true, false, true }, Enabled);

            Transducer.ForceTare();
            Tare.ClearAllTareCommand.Execute(null);
            Assert.All(Transducer.TareItems, item => Assert.False(item.Tared));
            // Losing the connection disables every command, even with no tare running.
            Instrument.IsConnected = false;
            Assert.Equal(new[] { false, false, false, false }, Enabled);
        }

        [Fact]
        public void IdleEstimateCountsFlaggedItemsAndANewTrayRefreshesThePanLists()
        {
            Transducer.TareItems[0].SelectForTare = Transducer.TareItems[2].SelectForTare = true;
            Pans[1].SelectedForTare = true;
            // SelectedPans follows the tray flags, not the transducer items, so only Pans[1] is
            // listed.
            Assert.Equal(new ITareablePan[] { Pans[1] }, Tare.SelectedPans);
            // The idle estimate is based on the two flagged transducer items.
            Assert.Equal(320, Math.Round(Tare.EstimatedRemainingTime.TotalSeconds));

            var raised = new ConcurrentQueue<string>();
            Tare.PropertyChanged += (sender, args) => raised.Enqueue(args.PropertyName);
            // Setting the tray to null must raise notifications for all three pan lists, which the
            // handler collects in the queue.
            Resolve<TrayConfigModel>().Tray = null;
            Until(() => new[] { "SelectedPans", "ReferencePans", "SamplePans" }.All(raised.Contains));
            Assert.Null(Tare.SelectedPans);
        }

        [Fact]
        public void BusyEstimateCountsDownFromTheCyclesLeftAndDropsToZeroWhenTheTareEnds()
        {
            Transducer.SelectAllTarePans();
            Transducer.StartTareCalibration();
            // During a run the estimate starts above 790 seconds and then falls over time.
            Until(() => Tare.EstimatedRemainingTime.TotalSeconds > 790);
            var started = Tare.EstimatedRemainingTime;
            Until(() => Tare.EstimatedRemainingTime < started);

            Transducer.CompleteTareCycle();
            // After one finished cycle the estimate lands between 630 and 640 seconds.
            Until(() => Tare.EstimatedRemainingTime.TotalSeconds < 640);
            Assert.True(Tare.EstimatedRemainingTime.TotalSeconds > 630);
            Transducer.StopTareCalibration();
            Until(() => Tare.EstimatedRemainingTime == TimeSpan.Zero);
        }

        [Fact]
        public void APageOnAnInstrumentThatIsNotAnSdtOpensWithItsCommandsDisabled()
        {
            // Registering a tray model built with a null argument before the view model is
            // constructed makes every command start disabled.
            Container.RegisterInstance(new TrayConfigModel(null) { Tray = Pans });
            var tare = new TareViewModel();
            Assert.All(new[] { tare.TareSelectedCommand, tare.ToggleAllSelectionsCommand, tare.StopTareCommand, tare.ClearAllTareCommand },
                command => Assert.False(command.CanExecute(null)));
        }
    }
}
