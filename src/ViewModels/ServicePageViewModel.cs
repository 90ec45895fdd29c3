/*
 * Backs a service page for an instrument: it holds editable ECAL and room-temperature
 * calibrations, exposes commands that send them to the instrument's Cortex node, and runs
 * autosampler, furnace-life and tare actions. The constructor resolves the application and
 * notification services, builds the commands, seeds the calibrations from the instrument when it
 * is online or from zeros otherwise, and reads the furnace room temperature once. Handlers on the
 * Cortex PropertyChanged event run their work on thread-pool tasks and refresh calibrations and
 * command states as the instrument reports changes. Real-time signals are subscribed to only
 * between the ViewLoaded and ViewUnloaded commands, and their first arrival re-checks which apply
 * buttons are enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using SystemWindowsForms = System.Windows.Forms;
using System.Windows.Input;
using CalroVex.InstrumentMercurySdt.Nodes;
using CalroVex.InstrumentMercurySdt.Nodes.Transducer;
using CalroVex.InstrumentMercuryTypes.Actions.Commands.AutoSampler;
using CalroVex.InstrumentMercuryTypes.Statuses;
using CalroVex.InstrumentMercuryTypesSdt.Actions.Commands.CORTEX;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryDeviceSupport;
using CalroVex.PrismUtility;

namespace CalroVex.MercurySdtViewModels.ViewModels
{
    /// <summary>
    /// The model is the instrument; its Cortex node supplies and accepts calibrations, while its
    /// Transducer and AutoSampler nodes are cast to their SDT types for the service actions.
    /// </summary>
    class ServicePageViewModel : ViewModel<IMercuryInstrument>, IServicePageViewModel
    {
        #region Fields
        private IApplicationService _applicationService;
        private readonly INotificationService _notificationService;
        /// <summary>
        /// True once a non-null signal list has been stored, so the command re-check in the
        /// RealTimeSignals setter runs only on the change from no signals to some signals.
        /// </summary>
        private bool _gotSignals;
        /// <summary>
        /// The ECAL calibration the page edits and sends; it comes from Clone on the Cortex
        /// calibration or is built with zero offsets.
        /// </summary>
        private IMercuryCalibration _ecal;
        /// <summary>
        /// The room-temperature calibration the page edits and sends; it is always a new response
        /// object, never the one read back from the instrument.
        /// </summary>
        private IMercuryCalibration _roomTemperature;
        private List<float> _realTimeSignals;
        /// <summary>
        /// The room-temperature calibration as last read from the instrument, kept apart from the
        /// edited one so both can be shown.
        /// </summary>
        private IMercuryCalibration _roomTemperatureOnInstrument;
        private SDTCmdGetFurnaceRoomTempResponse _furnaceRoomTemperatureOnInstrument;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The order matters: the commands must exist before any PropertyChanged handler can call
        /// AssertCanExecuteChanges on them, and the calibrations are seeded before the handler
        /// starts replacing them.
        /// </summary>
        public ServicePageViewModel()
        {
            _applicationService = Resolve<IApplicationService>();
            _notificationService = Resolve<INotificationService>();
            Apply = new StrongDelegateCommand<object>(OnApply, CanApply);
            ApplyEcalCommand = new StrongDelegateCommand<object>(OnApplyEcal, CanApplyEcal);
            ApplyEcalSignalsCommand = new StrongDelegateCommand<object>(OnApplyEcalSignals, CanApplyEcalSignals);
            ApplyRoomTemperatureCommand = new StrongDelegateCommand<object>(OnApplyRoomTemperatureCommand, CanApplyRoomTemperature);
            ViewLoaded = new StrongDelegateCommand<object>(OnViewLoaded);
            ViewUnloaded = new StrongDelegateCommand<object>(OnViewUnloaded);
            ForceTareCommand = new StrongDelegateCommand<object>(OnForceTare);
            ResetFurnaceLife = new StrongDelegateCommand<object>(OnResetFurnaceTime);

            //Initialize the calibration objects
            if (Model.Cortex.IsOnline)
            {
                // The null-conditional means an online instrument with no ECAL stored leaves Ecal
                // null, which the zero default below then covers.
                Ecal = (IMercuryCalibration) Model.Cortex.GetCalibration(CalibrationTypes.ECAL)?.Clone();
                RoomTemperatureOnInstrument = Model.Cortex.GetCalibration(CalibrationTypes.RoomTemp);
            }

            // Reached when the instrument is offline or returned no ECAL, so the page always has
            // an object to bind to and send.
            if (Ecal == null)
            {
                Ecal = new SDTCmdGetEcalResponse()
                {
                    ReferenceTemperatureOffset = 0,
                    DeltaTOffset = 0,
                    FurnaceTemperatureOffset = 0
                };
            }

            // Only CorrectTemperature is taken from the instrument's value; MeasuredTemperature
            // keeps whatever a new response starts with.
            RoomTemperature = new SDTCmdGetRoomTempResponse();
            if (RoomTemperatureOnInstrument == null)
            {
                RoomTemperature = new SDTCmdGetRoomTempResponse()
                {
                    CorrectTemperature = 0,
                    MeasuredTemperature = 0
                };
            }
            else
            {
                ((SDTCmdGetRoomTempResponse) RoomTemperature).CorrectTemperature =
                    ((SDTCmdGetRoomTempResponse) RoomTemperatureOnInstrument).CorrectTemperature;
            }

            // This lambda is added once per view model and is not removed by ViewUnloaded, unlike
            // CortexOnPropertyChanged.
            Model.Cortex.PropertyChanged += (sender, args) =>
            {
                // The work, including the blocking SendCommand calls, runs on a pool thread so the
                // code raising PropertyChanged is not held up.
                Task.Factory.StartNew(() =>
                {
                    // Changes raised before the node is initialized are dropped, so no calibration
                    // is read from a node that is not ready.
                    if (!Model.Cortex.NodeInitialized)
                    {
                        return;
                    }
                    //Update Ecal & furnace temperature
                    if (args.PropertyName == "Ecal")
                    {
                        // Unlike the constructor, there is no null check here, so this relies on
                        // an ECAL being present once the node reports an "Ecal" change.
                        Ecal = (IMercuryCalibration) Model.Cortex.GetCalibration(CalibrationTypes.ECAL).Clone();
                    }

                    // A Cortex room-temperature change triggers two separate reads; a failed read
                    // leaves the matching property at its previous value.
                    if (args.PropertyName == "RoomTemperature")
                    {
                        //GeT ROOM Temp from the instrument
                        var command = Model.SendCommand(new SDTCmdGetRoomTempCommand(), null);
                        if (command.Result == InstrumentCommandResult.Succeeded)
                        {
                            RoomTemperatureOnInstrument = command.Response as IMercuryCalibration;
                        }

                        //Get furnace temperature from the instrument
                        command = Model.SendCommand(new SDTCmdGetFurnaceRoomTempCommand(), null);
                        if (command.Result == InstrumentCommandResult.Succeeded)
                        {
                            FurnaceRoomTemperatureOnInstrument = command.Response as SDTCmdGetFurnaceRoomTempResponse;
                        }
                        
                    }

                    // Going on or offline changes the result of each CanApply check, so the
                    // buttons are re-evaluated.
                    if (args.PropertyName == "IsOnline")
                    {
                        AssertCanExecuteChanges();
                    }
                });
            };
            //GeT furnace Temp from the instrument
            var c = Model.SendCommand(new SDTCmdGetFurnaceRoomTempCommand(), null);
            // A failed read at construction leaves FurnaceRoomTemperatureOnInstrument null until a
            // later "RoomTemperature" change reads it again.
            if (c.Result == InstrumentCommandResult.Succeeded)
            {
                FurnaceRoomTemperatureOnInstrument = c.Response as SDTCmdGetFurnaceRoomTempResponse;
            }
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Apply is always enabled; each command string in OnApply does its own checks instead.
        /// </summary>
        bool CanApply(object arg)
        {
            return true;
        }

        /// <summary>
        /// The command parameter is a string naming the action; anything that is not a string, or
        /// an unknown string, does nothing.
        /// </summary>
        private void OnApply(object obj)
        {
            string command = obj as string;
            if (command == null)
                return;

            // The defaults are applied only if the user answers yes to the confirmation box.
            if (command == "ApplyFactoryDefault") // Apply the Manufacturing Defaults to the autosampler
            {
                if (_applicationService.PostTAYesNOMessageBox("AutoSampler Options", "Are you sure you want to apply the Factory Defaults to this autosampler?", ""))
                {
                    (Model.AutoSampler as SDTASNode).ApplyMfgDefaultsToUserCalibration();
                }
                return;
            }
            if (command == "SaveAutoSamplerCSV")
            {
                // Saving writes one "Name,Value" line per public property of the autosampler's
                // user calibration points, after a header line.
                SaveFileDialog fd = new SaveFileDialog();
                fd.Filter = "csv files (*.csv)|*.csv";
                fd.FilterIndex = 0;
                fd.RestoreDirectory = true;
                if (fd.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // Creates the chosen folder if it is missing; an existing folder is left as it is.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fd.FileName));
                var csv = new StringBuilder();
                csv.AppendLine("Position,Value");
                // Properties are found by reflection, so every public property of the calibration
                // points type is saved, in the order GetProperties returns them.
                foreach (var prop in (Model.AutoSampler as SDTASNode).UserCalibrationPoints.GetType().GetProperties())
                {
                    // Values are written and read back under the invariant culture, so a decimal
                    // comma never splits the line on load.
                    csv.AppendLine(prop.Name + "," + Convert.ToString(prop.GetValue((Model.AutoSampler as SDTASNode).UserCalibrationPoints), System.Globalization.CultureInfo.InvariantCulture));
                }

                // The dialog adds the ".csv" extension itself, so the chosen name is written as it is.
                System.IO.File.WriteAllText(fd.FileName, csv.ToString());
                return;
            }
            if (command == "LoadAutoSamplerCSV")
            {
                OpenFileDialog fd = new OpenFileDialog();
                fd.Filter = "csv files (*.csv)|*.csv";
                fd.FilterIndex = 0;
                fd.RestoreDirectory = true;
                if (fd.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                //Load the CSV Here
                var csv = System.IO.File.ReadAllText(fd.FileName).Split('\n').Select(line => line.Split(','));
                // Loading matches each line's first cell to a property of the calibration points
                // type and writes the converted second cell into a new AutoSamplerPositionData.
                var props = (Model.AutoSampler as SDTASNode).UserCalibrationPoints.GetType().GetProperties().ToList();
                // Properties that no line names keep the values of a newly constructed
                // AutoSamplerPositionData, not the instrument's current ones.
                var autoSamplerPositionData = new AutoSamplerPositionData();
                foreach (var line in csv)
                {
                    //Get the property from the csv
                    var prop = props.FirstOrDefault(x => x.Name == line[0]);
                    // Lines with no matching name are skipped; for example a file ending in a
                    // newline splits into a last empty line whose first cell "" matches no
                    // property.
                    if(prop == null)
                        continue;
                    //Set the properties from the CSV
                    prop.SetValue(autoSamplerPositionData, Convert.ChangeType(line[1].Replace("\r", ""), prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture), null);
                }
                //Set to the calibration we've just built from the CSV
                if ((Model.AutoSampler as SDTASNode).ApplyCalPointsToUserCalibration(autoSamplerPositionData))
                {
                    // Only success is logged; when ApplyCalPointsToUserCalibration returns false
                    // nothing is shown or logged.
                    _notificationService.LogDebugMessage("Successfully set autosampler values on the instrument");
                }
            }
        }

        /// <summary>
        /// Calls the transducer's furnace-life reset and shows its boolean result to the user.
        /// </summary>
        private void OnResetFurnaceTime(object obj)
        {
            var result = ((ISDTTransducer) Model.Transducer).ResetFurnaceLife();

            _applicationService.PostTAMessageBox("Reset Hours", 
                result ? "Furnace Life successfuly reset" : "Furnace Life failed to reset", 
                SystemWindowsForms.MessageBoxButtons.OK, 
                SystemWindowsForms.MessageBoxIcon.Information, 
                "");
        }

        /// <summary>
        /// Send Ecal command to the instrument
        /// </summary>
        /// <param name="arg"></param>
        public void OnApplyEcal(object arg)
        {
            // Sends the Ecal object as it currently stands, including any edits the page has made
            // to it.
            _notificationService.LogDebugButtonPressMessage("Apply ECAL button pressed from service page");
           
            //Transition Our values to Temperature Cal
            if (Model.Cortex.SetCalibration(Ecal))
            {
                _applicationService.PostTAMessageBox("Success", "Successfully sent the ECAL values to the instrument",
                    SystemWindowsForms.MessageBoxButtons.OK, SystemWindowsForms.MessageBoxIcon.Information, "");
            }
            else
            {
                _applicationService.PostTAMessageBox("Failed", "Failed to send the ECAL values to the instrument",
                    SystemWindowsForms.MessageBoxButtons.OK, SystemWindowsForms.MessageBoxIcon.Warning, "");
            }
        }

        /// <summary>
        /// Runs a forced tare on the transducer and reports success or failure in one message.
        /// </summary>
        private void OnForceTare(object obj)
        {
            var result = ((ISDTTransducer) Model.Transducer).ForceTare();
            _applicationService.PostTAMessageBox("Force Tare", "Force Tare " + (result? "Successful": "Failed"),
                SystemWindowsForms.MessageBoxButtons.OK, SystemWindowsForms.MessageBoxIcon.Information, "");
        }

        /// <summary>
        /// Send Ecal to the instrument with General Signals
        /// </summary>
        /// <param name="arg"></param>
        public void OnApplyEcalSignals(object arg)
        {
            _notificationService.LogDebugButtonPressMessage("Apply ECAL with real time signals button pressed from service page");
            //Set it to our Interface Implementation
            var ecal = Ecal as SDTCmdGetEcalResponse;
            // The offsets are read from fixed positions 83, 84 and 85 of the signal list;
            // CanApplyEcalSignals requires at least 86 entries so these exist.
            if (ecal != null)
            {
                //Apply Values From the Ecal
                ecal.DeltaTOffset = RealTimeSignals[84];
                // The signal values overwrite the edited Ecal object itself, so the page shows the
                // new offsets whether or not the send succeeds.
                ecal.ReferenceTemperatureOffset = RealTimeSignals[83];
                ecal.FurnaceTemperatureOffset = RealTimeSignals[85];
                //Transition Our values to Temperature Cal
                if (Model.Cortex.SetCalibration(Ecal))
                {
                    _applicationService.PostTAMessageBox("Success", "Successfully sent the ECAL values to the instrument",
                        SystemWindowsForms.MessageBoxButtons.OK, SystemWindowsForms.MessageBoxIcon.Information, "");
                }
                else
                {
                    _applicationService.PostTAMessageBox("Failed", "Failed to send the ECAL values to the instrument",
                        SystemWindowsForms.MessageBoxButtons.OK, SystemWindowsForms.MessageBoxIcon.Warning, "");
                }
            }
            else
            {
                _applicationService.PostTAMessageBox("Failed", "Failed to Create the instrument command from the ECAL Interface",
                    SystemWindowsForms.MessageBoxButtons.OK, SystemWindowsForms.MessageBoxIcon.Warning, "");
            }
        }

        /// <summary>
        /// Determines if the Buttons are enabled
        /// </summary>
        /// <returns></returns>
        public bool CanApplyEcal(object arg)
        {
            if (!Model.Cortex.IsOnline)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Needs the Cortex online and a signal list with at least 86 entries, so indices up to 85
        /// can be read in OnApplyEcalSignals.
        /// </summary>
        public bool CanApplyEcalSignals(object arg)
        {
            if (!Model.Cortex.IsOnline)
            {
                return false;
            }
            return RealTimeSignals != null && RealTimeSignals.Count >= 86;
        }

        private void OnApplyRoomTemperatureCommand(object obj)
        {
            // The GUID and time are stamped before sending, so they change even when
            // SetCalibration returns false.
            _notificationService.LogDebugButtonPressMessage("Apply Room temperature button pressed from service page");
            //Assign A new GUID That we have changed the _roomTemperature so that 
            //The instrument Logging observes the change.
            ((SDTCmdGetRoomTempResponse)RoomTemperature).GUID = Guid.NewGuid();
            ((SDTCmdGetRoomTempResponse)RoomTemperature).TimeApplied = DateTime.Now;
            //Send the command to the instrument...
            if (Model.Cortex.SetCalibration(RoomTemperature))
            {
                _applicationService.PostTAMessageBox("Calibration Applied", "Successfully Applied Room Temperature Cal", SystemWindowsForms.MessageBoxButtons.OK, SystemWindowsForms.MessageBoxIcon.Information, "");
            }
            else
            {
                _applicationService.PostTAMessageBox("Calibration Failed", "Failed to apply Room Temperature Cal", SystemWindowsForms.MessageBoxButtons.OK, SystemWindowsForms.MessageBoxIcon.Information, "Instrument set failed");
            }
        }

        /// <summary>
        /// Enabled only while the Cortex is online; re-evaluated through AssertCanExecuteChanges
        /// when IsOnline changes.
        /// </summary>
        private bool CanApplyRoomTemperature(object arg)
        {
            if (!Model.Cortex.IsOnline)
            {
                return false;
            }
            return true;
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// The command parameter chooses the action; see OnApply for the accepted strings.
        /// </summary>
        public ICommand Apply { get; private set; }
        public ICommand ApplyEcalCommand { get; private set; }
        public ICommand ApplyEcalSignalsCommand { get; private set; }
        public ICommand ApplyRoomTemperatureCommand { get; private set; }
        public ICommand ForceTareCommand { get; private set; }

        /// <summary>
        /// Bound to the view's load and unload so signal and property subscriptions live only while
        /// the page is shown.
        /// </summary>
        public ICommand ViewLoaded { get; protected set; }

        public ICommand ViewUnloaded { get; protected set; }

        /// <summary>
        /// Replaced from a pool thread in the Cortex PropertyChanged handler as well as set in the
        /// constructor.
        /// </summary>
        public IMercuryCalibration Ecal {
            get
            {
                return _ecal;
            }
            set
            {
                _ecal = value;
                RaisePropertyChanged("Ecal");
            } }

        /// <summary>
        /// Set only in the constructor; later edits change the object's fields rather than
        /// replacing it.
        /// </summary>
        public IMercuryCalibration RoomTemperature {
            get
            {
                return _roomTemperature;
            }
            set
            {
                _roomTemperature = value;
                RaisePropertyChanged("RoomTemperature");
            }
        }

        /// <summary>
        /// Updated from a pool thread when the Cortex reports a "RoomTemperature" change and the
        /// read succeeds.
        /// </summary>
        public IMercuryCalibration RoomTemperatureOnInstrument
        {
            get { return _roomTemperatureOnInstrument; }
            set { _roomTemperatureOnInstrument = value;
                RaisePropertyChanged("RoomTemperatureOnInstrument");
            }
        }

        /// <summary>
        /// Fed by RealTimeSignalChanged while the view is loaded; the list's count decides whether
        /// the apply-with-signals command can run.
        /// </summary>
        public List<float> RealTimeSignals
        {
            get { return _realTimeSignals; }
            set
            {
                _realTimeSignals = value;

                // For example, null then a list then another list re-checks the commands once;
                // setting null in between lets the next list re-check them again.
                if (value != null)
                {
                    if (!_gotSignals)
                    {
                        _gotSignals = true;
                        AssertCanExecuteChanges();
                    }
                }
                else
                {
                    // Resetting the flag means the next non-null list will trigger a fresh
                    // re-check.
                    _gotSignals = false;
                }

                RaisePropertyChanged("RealTimeSignals");
            }
        }

        public ICommand ResetFurnaceLife { get; private set; }

        /// <summary>
        /// The setter is private, so only this class's instrument reads replace the value.
        /// </summary>
        public SDTCmdGetFurnaceRoomTempResponse FurnaceRoomTemperatureOnInstrument
        {
            get { return _furnaceRoomTemperatureOnInstrument; }
            private set { _furnaceRoomTemperatureOnInstrument = value;
                RaisePropertyChanged("FurnaceRoomTemperatureOnInstrument");
            }
        }

        #endregion Properties
        /// <summary>
        /// Checks whether or not the Can Execute status for all the commands up the tab
        /// </summary>
        private void AssertCanExecuteChanges()
        {
            // Each command is handed the Dispatcher because these re-checks are reached from
            // pool-thread tasks; the Apply, tare and reset-life commands are not re-checked here.
            this.ApplyEcalCommand.ReEvaluateCanExecutCommand(Dispatcher);
            this.ApplyRoomTemperatureCommand.ReEvaluateCanExecutCommand(Dispatcher);
            this.ApplyEcalSignalsCommand.ReEvaluateCanExecutCommand(Dispatcher);
        }
        /// <summary>
        /// Each load must be matched by an unload, since adding the same handler twice makes it run
        /// twice per event.
        /// </summary>
        private void OnViewLoaded(object obj)
        {
            //Subscribe for signals monitoring
            Model.Cortex.RealTimeSignalStatusChanged += RealTimeSignalChanged;
            Model.Cortex.PropertyChanged += CortexOnPropertyChanged;
        }

        /// <summary>
        /// A change in the instrument's busy state refreshes the furnace time on the transducer,
        /// off the thread that raised the event.
        /// </summary>
        private void CortexOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // Only "InstrumentIsBusy" is handled here; other property names are ignored by this
            // handler.
            Task.Factory.StartNew(() =>
            {
                if (propertyChangedEventArgs.PropertyName == "InstrumentIsBusy")
                {
                    ((ISDTTransducer) Model.Transducer).RefreshFurnaceTime();
                }
            });
        }

        /// <summary>
        /// Each signal-status change stores the Cortex's current signal list, which runs the
        /// RealTimeSignals setter on a pool thread.
        /// </summary>
        private void RealTimeSignalChanged(object sender, EventArgs e)
        {
            Task.Factory.StartNew(() =>
            {
                // The status is cast to MercuryRealTimeSignalsStatus to reach its SignalList.
                RealTimeSignals = ((MercuryRealTimeSignalsStatus)Model.Cortex.RealTimeSignalsStatus).SignalList;
            });
        }

        /// <summary>
        /// Removes exactly the two handlers added in OnViewLoaded; the constructor's
        /// PropertyChanged lambda stays attached.
        /// </summary>
        private void OnViewUnloaded(object obj)
        {
            //UnSubscribe for signals monitoring
            Model.Cortex.RealTimeSignalStatusChanged -= RealTimeSignalChanged;
            Model.Cortex.PropertyChanged -= CortexOnPropertyChanged;
        }
    }
}
