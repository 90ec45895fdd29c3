/*
 * Runs tare calibration for a tray of pans on an instrument: commands write pan types and sensor
 * positions into the transducer's tare items, change which pans are selected, and start, stop or
 * clear tares. Property changes from the cortex node, the transducer and the model are each
 * handled on a background task. These handlers restart the countdown, re-evaluate which commands
 * can run and re-raise the pan lists. A one-second timer updates EstimatedRemainingTime while the
 * cortex reports Busy, and sets it to zero once Busy clears after at least one busy tick.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Timers;
using System.Windows.Input;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentMercury.Nodes;
using CalroVex.InstrumentMercurySdt;
using CalroVex.InstrumentMercurySdt.Nodes;
using CalroVex.InstrumentMercuryTypesSdt;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonViewModels.ViewModel;
using CalroVex.PrismUtility;

namespace CalroVex.MercurySdtViewModels.ViewModels
{
    internal class TareViewModel : TrayConfigViewModel, ITareViewModel
    {
        #region Data Members
        private INotificationService _notificationService;

        /// <summary>
        /// Created only when an instrument and a tray exist at construction. Its Elapsed handler
        /// runs on a thread-pool thread.
        /// </summary>
        private Timer runTimerUpdate;

        /// <summary>
        /// Both start at DateTime.MaxValue, so no countdown exists before a tare begins. Both are
        /// reset whenever the transducer reports TareCyclesRemaining or the timer starts.
        /// </summary>
        private DateTime _timeStarted;
        private DateTime _timeToComplete;

        /// <summary>
        /// Set on a busy tick, so that the first idle tick after a run zeroes the estimate once.
        /// Idle ticks before any busy tick leave the estimate alone.
        /// </summary>
        private bool _tickedOnce;

        /// <summary>
        /// Seconds allowed per tare cycle; every estimate in this class is a multiple of it.
        /// </summary>
        private const int EstimateCycleSeconds = 160;
        #endregion

        #region Construction
        private readonly SDTCortexNode _sdtCortex;
        private SDTInstrument _sdtInstrument;

        public TareViewModel()
        {
            _timeStarted = DateTime.MaxValue;
            _timeToComplete = DateTime.MaxValue;

            _notificationService = Resolve<INotificationService>();

            // Select and toggle share the CanTare predicate; stop needs Busy mode and clear needs
            // Manual mode.
            TareSelectedCommand = new StrongDelegateCommand<object>(OnTareSelectedCommand, CanTare);
            ToggleAllSelectionsCommand = new StrongDelegateCommand<object>(OnToggleAllSelectionsCommand, CanTare);
            StopTareCommand = new StrongDelegateCommand<object>(OnStopCommand, CanStop);
            ClearAllTareCommand = new StrongDelegateCommand<object>(OnClearAllTareCommand, CanClearAll);

            // If the service is not an SDTInstrument, both the instrument and the cortex stay
            // null, and no handlers or timer are set up.
            SdtInstrument = Model.InstrumentService as SDTInstrument;
            _sdtCortex = (SDTCortexNode)SdtInstrument?.Cortex;

            if (SdtInstrument != null && Model.Tray != null)
            {
                _sdtCortex.PropertyChanged += SDTCortexOnPropertyChanged;
                SdtInstrument.Transducer.PropertyChanged += TransducerOnPropertyChanged;
                Model.PropertyChanged += ModelOnPropertyChanged;

                // The interval is 1000 ms; the timer is not started here, because StartTimer
                // starts it when the cortex enters Busy.
                runTimerUpdate = new Timer(1000);
                runTimerUpdate.Elapsed += runTimerUpdate_Tick;
            }
        }
        #endregion Construction



        private void SDTCortexOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (propertyChangedEventArgs.PropertyName == "ProgressMode")
                {
                    // The Enabled check keeps a repeated Busy notification from resetting the
                    // finish time while a countdown is already running.
                    if (_sdtCortex.ProgressMode.isSet(MercuryProgressModeEnum.Busy) && !runTimerUpdate.Enabled)
                    {
                        StartTimer();
                    }

                    // Busy or Manual decides whether stop and clear are allowed, so all four
                    // commands are re-evaluated on each mode change.
                    AssertCanExecuteChanges();
                }
                if (propertyChangedEventArgs.PropertyName == "SamplingMode")
                {
                    // Re-raising SelectedPans also runs its getter, which recomputes the idle
                    // estimate.
                    RaisePropertyChanged("SelectedPans");
                }
            });                        
        }

        private void TransducerOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (propertyChangedEventArgs.PropertyName == "TareCyclesRemaining")
                {
                    _timeStarted = DateTime.Now;
                    // For example, 3 cycles remaining give 3 * 160 + 160 = 640 s from now, because
                    // the cycle in progress is counted as one more.
                    _timeToComplete = _timeStarted.AddSeconds((SdtInstrument.Transducer.TareCyclesRemaining * EstimateCycleSeconds) + EstimateCycleSeconds);
                }
            });            
        }

        private void ModelOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                if (args.PropertyName == "Tray")
                {
                    // A replaced tray changes all three pan lists, so each is re-raised.
                    RaisePropertyChanged("SelectedPans");
                    RaisePropertyChanged("ReferencePans");
                    RaisePropertyChanged("SamplePans");
                }
            });
        }

        #region Commands
        public ICommand TareSelectedCommand { get; set; }
        public ICommand ToggleAllSelectionsCommand { get; set; }
        public ICommand StopTareCommand { get; set; }

        public ICommand ClearAllTareCommand { get; set; }
        #endregion


        #region Command Handlers
        /// <summary>
        /// Works in two passes. The first pass copies pan type and sensor position into the tare
        /// item whose TrayLocation equals the pan number, and the configuration is applied. The
        /// second pass marks those items selected, and then calibration starts.
        /// </summary>
        private void OnTareSelectedCommand(object arg)
        {
            if (!SdtInstrument.IsOnline) return;

            foreach (var trayPan in Model.Tray)
            {
                if (((ITareablePan)trayPan).SelectedForTare)
                {
                    var trayTareItem = SdtInstrument.Transducer.TareItems.Find(x => (long)x.TrayLocation == trayPan.PanNumber);
                    trayTareItem.PanType = trayPan.PanType;
                    trayTareItem.SensorLocation = trayPan.SensorPosition;
                }
            }

            SdtInstrument.Transducer.ApplyTrayConfiguration();

            foreach (var trayPan in Model.Tray)
            {
                if (((ITareablePan)trayPan).SelectedForTare)
                {
                    var trayTareItem = SdtInstrument.Transducer.TareItems.Find(x => (long)x.TrayLocation == trayPan.PanNumber);
                    trayTareItem.SelectForTare = ((ITareablePan)trayPan).SelectedForTare;
                }
            }

            SdtInstrument.Transducer.StartTareCalibration();
        }

        /// <summary>
        /// Offline, only the local pan flags change; online, the transducer's own tare items
        /// decide. A tray where all pans are selected is cleared; any other tray, for example 2 of
        /// 3 selected, becomes fully selected.
        /// </summary>
        private void OnToggleAllSelectionsCommand(object arg)
        {
            if (!SdtInstrument.IsOnline)
            {
                if (Model.Tray.All(x => ((ITareablePan) x).SelectedForTare))
                {
                    foreach (var trayPan in Model.Tray)
                    {
                        ((ITareablePan)trayPan).SelectedForTare = false;
                    }
                }
                else
                {
                    foreach (var trayPan in Model.Tray)
                    {
                        ((ITareablePan)trayPan).SelectedForTare = true;
                    }
                }
            }
            else
            {
                if (SdtInstrument.SdtTransducer.TareItems.All(x => x.SelectForTare))
                {
                    SdtInstrument.SdtTransducer.UnSelectAllTarePans();
                }
                else
                {
                    SdtInstrument.SdtTransducer.SelectAllTarePans();
                }
            }
        }

        private void OnStopCommand(object arg)
        {
            if (!SdtInstrument.IsOnline) return;

            // InstrumentService is read again here instead of using the cached SdtInstrument
            // property.
            if (Model.InstrumentService is SDTInstrument instrumentService)
            {
                instrumentService.Transducer.StopTareCalibration();
            }
        }

        private void OnClearAllTareCommand(object arg)
        {
            if (!SdtInstrument.IsOnline) return;
            if (Model.InstrumentService is SDTInstrument instrumentService)
            {
                // Refreshing after the clear reloads the tare items so their state matches the
                // transducer.
                instrumentService.Transducer.ClearTares();
                instrumentService.Transducer.RefreshTareItems();
            }
        }
        #endregion


        #region Command Predicates
        /// <summary>
        /// The null-conditional call makes this false when no instrument was found.
        /// </summary>
        private bool CanTare(object arg) { return SdtInstrument?.CanTare == true; }
        private bool CanClearAll(object arg)
        {
            // Clearing is allowed only in Manual mode and stopping only in Busy mode; both also
            // need a connection.
            return _sdtCortex?.ProgressMode.isSet(MercuryProgressModeEnum.Manual) == true &&
                   SdtInstrument.IsConnected;
        }

        private bool CanStop(object arg)
        {
            return _sdtCortex?.ProgressMode.isSet(MercuryProgressModeEnum.Busy) == true &&
                   SdtInstrument.IsConnected;
        }
        #endregion

        #region Properties

        public IEnumerable<MercurySensorLocation> TareTypeValues => Enum.GetValues(typeof(MercurySensorLocation)).Cast<MercurySensorLocation>();

        public List<ITareablePan> SelectedPans
        {
            get
            {
                // Binding targets get null instead of an empty list when no tray is loaded.
                if (Model.Tray == null)
                {
                    return null;
                }
                if (!SdtInstrument.Cortex.ProgressMode.isSet(MercuryProgressModeEnum.Busy))
                {
                    // While idle, the estimate is one cycle per pan selected on the instrument.
                    // For example, 4 selected pans give 4 * 160 = 640 s.
                    EstimatedRemainingTime = TimeSpan.FromSeconds(
                        SdtInstrument.Transducer.TareItems.Count(pan => pan.SelectForTare) * EstimateCycleSeconds);
                }
                // OfType skips tray entries that are not tareable, and a new list is built on each
                // read.
                return Model.Tray.OfType<ITareablePan>()
                    .Where(pan => pan.SelectedForTare)
                    .ToList();
            }
        }

        public SDTInstrument SdtInstrument
        {
            get => _sdtInstrument;
            // Raises a change on every set, even when the value is the same.
            set
            {
                _sdtInstrument = value;
                RaisePropertyChanged(nameof(SdtInstrument));
            }
        }

        private TimeSpan _estimatedRemainingTime;
        public TimeSpan EstimatedRemainingTime
        {
            get => _estimatedRemainingTime;
            set
            {
                _estimatedRemainingTime = value;
                RaisePropertyChanged(nameof(EstimatedRemainingTime));
            }
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// The estimate is set only if the finish time lies ahead. For example, 0 cycles remaining
        /// still give 160 s.
        /// </summary>
        private void StartTimer()
        {
            _timeStarted = DateTime.Now;
            _timeToComplete = _timeStarted.AddSeconds((SdtInstrument.Transducer.TareCyclesRemaining * EstimateCycleSeconds) + EstimateCycleSeconds);

            if (_timeToComplete > DateTime.Now)
            {
                EstimatedRemainingTime = _timeToComplete - DateTime.Now;
            }

            runTimerUpdate.Start();
        }

        private void runTimerUpdate_Tick(object sender, EventArgs e)
        {
            if (SdtInstrument.Cortex.ProgressMode.isSet(MercuryProgressModeEnum.Busy))
            {
                // The timer is paused while the estimate is updated, then restarted.
                runTimerUpdate.Stop();
                _tickedOnce = true;
                if (_timeToComplete > DateTime.Now)
                {
                    EstimatedRemainingTime = _timeToComplete - DateTime.Now;
                }
                else
                {
                    // Once the finish time has passed, it is pushed 20 s ahead. The displayed
                    // value holds on this tick, and the next tick shows about 19 s.
                    _timeToComplete = DateTime.Now.AddSeconds(20);
                }
                runTimerUpdate.Start();
            }
            else
            {
                // If Busy ends before any busy tick, the timer keeps running and the estimate
                // stays until a later busy tick sets the flag.
                if (_tickedOnce)
                {
                    runTimerUpdate.Stop();
                    EstimatedRemainingTime = TimeSpan.Zero;
                    _tickedOnce = false;
                }
            }
        }

        /// <summary>
        /// Called from background tasks, so each command is re-evaluated through the Dispatcher.
        /// </summary>
        private void AssertCanExecuteChanges()
        {
            StrongDelegateCommandHelper.ReEvaluateCanExecutCommand(TareSelectedCommand, Dispatcher);
            StrongDelegateCommandHelper.ReEvaluateCanExecutCommand(ToggleAllSelectionsCommand, Dispatcher);
            StrongDelegateCommandHelper.ReEvaluateCanExecutCommand(StopTareCommand, Dispatcher);
            StrongDelegateCommandHelper.ReEvaluateCanExecutCommand(ClearAllTareCommand, Dispatcher);
        }
        #endregion
    }
}
