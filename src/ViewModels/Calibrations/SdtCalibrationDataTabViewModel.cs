using System.Collections.Generic;
using System.Linq;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonViewModels.ViewModel.CalibrationViewModels;
using CalroVex.PrismUtility;
using CalroVex.ThermalResources.Properties;

namespace CalroVex.MercurySdtViewModels.ViewModels.Calibrations
{
    /// <summary>
    /// Handles the calibrations data tab for SDT products  
    /// </summary>
    public class SdtCalibrationDataTabViewModel : BaseCalibrationDataTabViewModel, ISdtCalibrationDataTabViewModel
    {
        #region Private Members

        private ICalibrationSummaryBase _selectedHeatFlowCalibration;
        private ICalibrationSummaryBase _selectedKcellData;
        private ICalibrationSummaryBase _selectedTempCalData;
        private ICalibrationSummaryBase _selectedBaselineCalibration;
        
        /// <summary>
        /// Selected weight calibration of the system
        /// </summary>
        private ICalibrationSummaryBase _selectedWeightCal;

        /// <summary>
        /// Available kcell calibrations
        /// </summary>
        private List<ICalibrationSummaryBase> _availableKCellData;

        /// <summary>
        /// Available temperature calibrations
        /// </summary>
        private List<ICalibrationSummaryBase> _availableTempCalData;

        /// <summary>
        /// Available baseline calibrations
        /// </summary>
        private List<ICalibrationSummaryBase> _availableBaselineCalibrations;

        /// <summary>
        /// Available weight calibrations
        /// </summary>
        private List<ICalibrationSummaryBase> _availableWeightCalibrations;

        /// <summary>
        /// Available heat flow calibrations
        /// </summary>
        private List<ICalibrationSummaryBase> _availableHeatFlowCalibrations;

        /// <summary>
        /// Available dual weight calibration
        /// </summary>
        private List<ICalibrationSummaryBase> _availableDualWeightCalibrations;

        /// <summary>
        /// Available dual deltaT calibations
        /// </summary>
        private List<ICalibrationSummaryBase> _availableDualDeltaTCalibrations;

        /// <summary>
        /// Selected DualDeltaT calibration on cortex
        /// </summary>
        private ICalibrationSummaryBase _selectedDualDeltaTCal;

        /// <summary>
        /// Selected DualWeight calibration on cortex
        /// </summary>
        private ICalibrationSummaryBase _selectedDualWeightCal;

        /// <summary>
        /// Selected RevHeatCap calibration on cortex
        /// </summary>
        private ICalibrationSummaryBase _selectedRevHeatCap;

        /// <summary>
        /// Reversing HeatCap data for HeatCap SDT
        /// </summary>
        private List<ICalibrationSummaryBase> _availableRevHeatCpData;

        #endregion

        #region Public Member Variables and Properties

        /// <summary>
        /// Creates an instance of SdtCalibrationDataTabViewModel
        /// </summary>
        public SdtCalibrationDataTabViewModel()
        {
            //Nothing
        }

        /// <summary>
        /// Holds the HeatFlow Calibration selected on the UI
        /// </summary>
        public ICalibrationSummaryBase SelectedHeatFlowCalibration
        {
            get
            {
                return _selectedHeatFlowCalibration;
            }
            set
            {
                _selectedHeatFlowCalibration = value;
                RaisePropertyChanged("SelectedHeatFlowCalibration");

                if (_selectedHeatFlowCalibration != null)
                {
                    // Heat flow, dual deltaT and dual weight calibrations that belong together
                    // share one instrument GUID. A new heat flow selection therefore also selects
                    // the dual calibrations that carry the same GUID. The backing fields are
                    // written directly so that UpdateSelectedCalibrations runs only once, at the
                    // end of this setter, and not three times.
                    var dualDeltaTCal = AvailableDualDeltaTCalibrations.FirstOrDefault(x => (x.InstrumentResponse.GUID == _selectedHeatFlowCalibration.InstrumentResponse.GUID));
                    var dualWeightCal = AvailableDualWeightCalibrations.FirstOrDefault(x => (x.InstrumentResponse.GUID == _selectedHeatFlowCalibration.InstrumentResponse.GUID));

                    // If no dual calibration matches, the dual selection is left unchanged. It is
                    // not cleared, so a dual selection from another heat flow can remain.
                    if (dualDeltaTCal != null)
                    {
                        _selectedDualDeltaTCal = dualDeltaTCal;
                        RaisePropertyChanged("SelectedDualDeltaTCal");
                    }

                    if(dualWeightCal != null)
                    {
                        _selectedDualWeightCal = dualWeightCal;
                        RaisePropertyChanged("SelectedDualWeightCal");
                    }
                }

                // This runs even when the value is null, so clearing the heat flow removes it from
                // Model.SelectedCalibrations. Any dual selections are kept.
                UpdateSelectedCalibrations();
            }
        }

        /// <summary>
        /// Holds the KCell Calibration selected on the UI
        /// </summary>
        public ICalibrationSummaryBase SelectedKcellData
        {
            get
            {
                return _selectedKcellData;
            }
            set
            {
                _selectedKcellData = value;
                RaisePropertyChanged("SelectedKcellData");
                UpdateSelectedCalibrations();
            }
        }

        /// <summary>
        /// Holds the Temperature Calibration selected on the UI
        /// </summary>
        public ICalibrationSummaryBase SelectedTempCalData
        {
            get
            {
                return _selectedTempCalData;
            }
            set
            {
                _selectedTempCalData = value;
                RaisePropertyChanged("SelectedTempCalData");
                UpdateSelectedCalibrations();
            }
        }

        /// <summary>
        /// Holds the Baseline calibration selected on the UI
        /// </summary>
        public ICalibrationSummaryBase SelectedBaselineCalibration
        {
            get
            {
                return _selectedBaselineCalibration;
            }
            set
            {
                _selectedBaselineCalibration = value;
                RaisePropertyChanged("SelectedBaselineCalibration");
                UpdateSelectedCalibrations();
            }
        }

        /// <summary>
        /// Holds the Weight calibration selected on the UI
        /// </summary>
        public ICalibrationSummaryBase SelectedWeightCal
        {
            get
            {
                return _selectedWeightCal;
            }
            set
            {
                _selectedWeightCal = value;
                RaisePropertyChanged("SelectedWeightCal");
                UpdateSelectedCalibrations();
            }
        }

        /// <summary>
        /// Holds the DualDeltaT calibration selected on the UI
        /// </summary>
        public ICalibrationSummaryBase SelectedDualDeltaTCal
        {
            get
            {
                return _selectedDualDeltaTCal;
            }
            set
            {
                _selectedDualDeltaTCal = value;
                RaisePropertyChanged("SelectedDualDeltaTCal");
                UpdateSelectedCalibrations();
            }
        }

        /// <summary>
        /// Holds the DualWeight calibration selected on the UI
        /// </summary>
        public ICalibrationSummaryBase SelectedDualWeightCal
        {
            get
            {
                return _selectedDualWeightCal;
            }
            set
            {
                _selectedDualWeightCal = value;
                RaisePropertyChanged("SelectedDualWeightCal");
                UpdateSelectedCalibrations();
            }
        }

        /// <summary>
        /// Holds the RevHeatCap calibration selected on the UI
        /// </summary>
        public ICalibrationSummaryBase SelectedRevHeatCap
        {
            get
            {
                return _selectedRevHeatCap;
            }
            set
            {
                _selectedRevHeatCap = value;
                RaisePropertyChanged("SelectedRevHeatCap");
                UpdateSelectedCalibrations();
            }
        }

        /// <summary>
        /// Holds the list of Kcell calibrations available for selection
        /// </summary>
        public List<ICalibrationSummaryBase> AvailableKCellData
        {
            get
            {
                return _availableKCellData;
            }
            set
            {
                _availableKCellData = value;
                RaisePropertyChanged("AvailableKCellData");
            }
        }

        /// <summary>
        /// Holds the list of temperature calibrations available for selection
        /// </summary>
        public List<ICalibrationSummaryBase> AvailableTempCalData
        {
            get
            {
                return _availableTempCalData;
            }
            set
            {
                _availableTempCalData = value;
                RaisePropertyChanged("AvailableTempCalData");
            }
        }

        /// <summary>
        /// Holds the list of baseline calibrations available for selection
        /// </summary>
        public List<ICalibrationSummaryBase> AvailableBaselineCalibrations
        {
            get
            {
                return _availableBaselineCalibrations;
            }
            set
            {
                _availableBaselineCalibrations = value;
                RaisePropertyChanged("AvailableBaselineCalibrations");
            }
        }

        /// <summary>
        /// Holds the list of dual weight calibrations available for selection
        /// </summary>
        public List<ICalibrationSummaryBase> AvailableDualWeightCalibrations
        {
            get
            {
                return _availableDualWeightCalibrations;
            }
            set
            {
                _availableDualWeightCalibrations = value;
                RaisePropertyChanged("AvailableDualWeightCalibrations");
            }
        }

        /// <summary>
        /// Holds the list of dual deltaT calibrations available for selection
        /// </summary>
        public List<ICalibrationSummaryBase> AvailableDualDeltaTCalibrations
        {
            get
            {
                return _availableDualDeltaTCalibrations;
            }
            set
            {
                _availableDualDeltaTCalibrations = value;
                RaisePropertyChanged("AvailableDualDeltaTCalibrations");
            }
        }

        /// <summary>
        /// Holds the list of RevHeatCap calibrations available for selection
        /// </summary>
        public List<ICalibrationSummaryBase> AvailableRevHeatCpData
        {
            get
            {
                return _availableRevHeatCpData;
            }
            set
            {
                _availableRevHeatCpData = value;
                RaisePropertyChanged("AvailableRevHeatCpData");
            }
        }

        /// <summary>
        /// Holds the list of Weight calibrations available for selection
        /// </summary>
        public List<ICalibrationSummaryBase> AvailableWeightCalibrations
        {
            get { return _availableWeightCalibrations; }
            set
            {
                _availableWeightCalibrations = value;
                RaisePropertyChanged("AvailableWeightCalibrations");
            }
        }

        /// <summary>
        /// Available HeatFlow calibration
        /// </summary>
        public List<ICalibrationSummaryBase> AvailableHeatFlowCalibrations
        {
            get
            {
                return _availableHeatFlowCalibrations;
            }
            set
            {
                _availableHeatFlowCalibrations = value;
                RaisePropertyChanged("AvailableHeatFlowCalibrations");
            }
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Called when user sets a calibration
        /// </summary>
        protected override void OnSetCalibration(object arg)
        {
            //Check for instrument availability
            if (!InstrumentService.Cortex.IsOnline)
            {
                // When the instrument is offline, nothing happens and no message is shown to the
                // user.
                return;
            }

            var summary = arg as ICalibrationSummaryBase;
            if (summary == null)
            {
                return;
            }

            //Check for valid execution
            if (InstrumentService.Cortex.ProcedureRunStatus != MercuryProcedureRunStatus.Idle)
            {
                // Error code 2008 is shared with OnUnsetCalibration. The message is shown to the
                // user through the third argument.
                var strMessage = Resources.InstrumentNotIdle;
                NotificationService.LogErrorMessage(2008, strMessage, true);
                return;
            }

            // The null check on InstrumentResponse comes only after the online and idle checks. A
            // summary with no response is dropped silently, and no error is logged.
            if (summary.InstrumentResponse != null)
            {
                InstrumentService.Cortex.SetCalibration(summary.InstrumentResponse);

                //Handle a workaround for dualdeltaT and dualweight for sdt
                if (summary.InstrumentResponse.CalibrationType == CalibrationTypes.HeatFlow)
                {
                    // The GUID is matched across Model.AllCalibrations, not the per-type lists, so
                    // the type filter is what tells the dual calibrations apart from the heat flow
                    // entry itself. Both duals are set after the heat flow, and each one only if a
                    // stored entry with the same GUID exists.
                    var dualDeltaTCal = Model.AllCalibrations.FirstOrDefault(x => (x.InstrumentResponse.GUID == summary.InstrumentResponse.GUID) && (x.InstrumentResponse.CalibrationType == CalibrationTypes.DualDeltaT));

                    var dualWeightCal = Model.AllCalibrations.FirstOrDefault(x => (x.InstrumentResponse.GUID == summary.InstrumentResponse.GUID) && (x.InstrumentResponse.CalibrationType == CalibrationTypes.DualWeight));

                    if (dualDeltaTCal != null)
                    {
                        InstrumentService.Cortex.SetCalibration(dualDeltaTCal.InstrumentResponse);
                    }

                    if (dualWeightCal != null)
                    {
                        InstrumentService.Cortex.SetCalibration(dualWeightCal.InstrumentResponse);
                    }
                }

                //update default calset once the cal is applied
                Model.UpdateDefaultSet();
            }
        }

        /// <summary>
        /// Called when user undo the current calibration
        /// </summary>
        /// <param name="arg">the calibration summary that user wants to unset</param>
        protected override void OnUnsetCalibration(object arg)
        {
            //Check for instrument availability
            if (!InstrumentService.Cortex.IsOnline)
            {
                return;
            }

            var summary = arg as ICalibrationSummaryBase;
            if (summary == null)
            {
                return;
            }

            //Check for valid execution
            if (InstrumentService.Cortex.ProcedureRunStatus != MercuryProcedureRunStatus.Idle)
            {
                var strMessage = Resources.InstrumentNotIdle;
                NotificationService.LogErrorMessage(2008, strMessage, true);
                return;
            }

            if (summary.InstrumentResponse != null)
            {
                // LastUnsetCal is recorded before the instrument call. InitializeSelected can then
                // show it again as the selection for its type.
                LastUnsetCal = summary;

                // Unset works by calibration type, not by GUID. It removes whichever calibration
                // of this type is active.
                InstrumentService.Cortex.UnsetCalibration(summary.InstrumentResponse.CalibrationType);

                //handle a workaround for dualdeltaT and dualweight
                if (summary.InstrumentResponse.CalibrationType == CalibrationTypes.HeatFlow)
                {
                    //DualWeight
                    InstrumentService.Cortex.UnsetCalibration(CalibrationTypes.DualWeight);

                    //DualDeltaT
                    InstrumentService.Cortex.UnsetCalibration(CalibrationTypes.DualDeltaT);
                }

                //update default calset once the cal is unset
                Model.UpdateDefaultSet();
            }
        }

        #region Base Calibration Data Methods

        /// <summary>
        /// Update calibrations list data
        /// </summary>
        protected override void UpdateLists()
        {
            // If AllCalibrations is null, the lists keep their previous contents and are not
            // emptied.
            if (Model.AllCalibrations == null)
            {
                return;
            }

            // Each property setter raises its own change notice, so bound lists update one by one
            // in this order. Entries whose type is not listed here never appear in any list.
            AvailableKCellData = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.Cell).ToList();
            AvailableTempCalData = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.Temperature).ToList();
            AvailableHeatFlowCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.HeatFlow).ToList();
            AvailableBaselineCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.Baseline).ToList();
            AvailableWeightCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.Weight).ToList();
            AvailableDualDeltaTCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.DualDeltaT).ToList();
            AvailableDualWeightCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.DualWeight).ToList();
            AvailableRevHeatCpData = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.RevHeatCap).ToList();
        }

        /// <summary>
        /// Initializes selected calibrations
        /// </summary>
        protected override void InitializeSelected()
        {
            // When the instrument is offline, every selection keeps its previous value.
            var cortex = InstrumentService.Cortex;

            if (!cortex.IsOnline)
            {
                return;
            }

            // Check if HeatFlow Calibration is set. Set it as selected Heat Flow cal. Otherwise default. 
            if (cortex.Calibrations.ContainsKey(CalibrationTypes.HeatFlow))
            {
                // The GUID is tested within this type's entries only: the dual calibrations
                // share the heat flow GUID, so a GUID found on another type must not select here.
                // The duals below are matched by both type and GUID in the same way.
                if (Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.HeatFlow) &&
                     Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.HeatFlow && x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.HeatFlow].GUID))
                {
                    var heatFlowCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.HeatFlow);
                    // Setting the heat flow can already select the matching duals through its
                    // setter. The dual blocks below then overwrite that with what the instrument
                    // actually reports.
                    SelectedHeatFlowCalibration = heatFlowCalibrations.First(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.HeatFlow].GUID);
                }
            }
            else
            {
                // Otherwise set the last unset calibration
                SelectedHeatFlowCalibration = ValidateLastUnsetCal(CalibrationTypes.HeatFlow) ? LastUnsetCal : Model.AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.HeatFlow);
            }

            //Check if DualDeltaTCal is set. Set it as Selected DualDeltaT cal
            if(cortex.Calibrations.ContainsKey(CalibrationTypes.DualDeltaT))
            {
                if (Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.DualDeltaT) &&
                     Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.DualDeltaT && x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.DualDeltaT].GUID))
                {
                    var dualDeltaTCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.DualDeltaT);
                    SelectedDualDeltaTCal = dualDeltaTCalibrations.First(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.DualDeltaT].GUID);
                }
            }
            else
            {
                // Otherwise set the last unset calibration
                SelectedDualDeltaTCal = ValidateLastUnsetCal(CalibrationTypes.DualDeltaT) ? LastUnsetCal : Model.AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.DualDeltaT);
            }

            //Check if DualWeightCal is set. Set it as Selected DualWeight cal
            if (cortex.Calibrations.ContainsKey(CalibrationTypes.DualWeight))
            {
                if (Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.DualWeight) &&
                     Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.DualWeight && x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.DualWeight].GUID))
                {
                    var dualWeightCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.DualWeight);
                    SelectedDualWeightCal = dualWeightCalibrations.First(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.DualWeight].GUID);
                }
            }
            else
            {
                // Otherwise set the last unset calibration
                SelectedDualWeightCal = ValidateLastUnsetCal(CalibrationTypes.DualWeight) ? LastUnsetCal : Model.AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.DualWeight);
            }

            // Check if Baseline Calibration is set. Set it as BaselineCal from cortex. Otherwise default. 
            if (cortex.Calibrations.ContainsKey(CalibrationTypes.Baseline))
            {
                if (Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Baseline) &&
                     Model.AllCalibrations.Any(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.Baseline].GUID))
                {
                    var baselineCalibrations = Model.AllCalibrations.Where(item => item.InstrumentResponse.CalibrationType == CalibrationTypes.Baseline);
                    SelectedBaselineCalibration = baselineCalibrations.First(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.Baseline].GUID);
                }
            }
            else
            {
                // Otherwise set the last unset calibration
                SelectedBaselineCalibration = ValidateLastUnsetCal(CalibrationTypes.Baseline) ? LastUnsetCal : Model.AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Baseline);
            }

            // Check if KCell Calibration is set. Set it as Kcell data from Cortex. Otherwise default. 
            if (cortex.Calibrations.ContainsKey(CalibrationTypes.Cell))
            {
                if (Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Cell))
                {
                    var kcellCalibrations = Model.AllCalibrations.Where(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Cell);
                    // Here the GUID test is limited to Cell entries. An active cell calibration
                    // that is not stored leaves the previous selection untouched.
                    if (kcellCalibrations.Any(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.Cell].GUID))
                    {
                        SelectedKcellData = kcellCalibrations.First(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.Cell].GUID);
                    }
                }
            }
            else if (AvailableKCellData == null || AvailableKCellData.Count == 0)
            {
                SelectedKcellData = null;
            }
            else
            {
                // Otherwise set the last unset calibration.
                SelectedKcellData = ValidateLastUnsetCal(CalibrationTypes.Cell) ? LastUnsetCal : Model.AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Cell);
            }

            // Check if Temperature Calibration is set. Set it as temp cal data from cortex. Otherwise default. 
            if (cortex.Calibrations.ContainsKey(CalibrationTypes.Temperature))
            {
                if (Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Temperature))
                {
                    var calibrations = Model.AllCalibrations.Where(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Temperature);
                    // The GUID is tested against all calibrations, but FirstOrDefault is used
                    // below. A GUID found only on another type sets the selection to null instead
                    // of throwing.
                    if (Model.AllCalibrations.Any(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.Temperature].GUID))
                    {
                        SelectedTempCalData = calibrations.FirstOrDefault(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.Temperature].GUID);
                    }
                }
            }
            else if (AvailableTempCalData == null || AvailableTempCalData.Count == 0)
            {
                SelectedTempCalData = null;
            }
            else
            {
                //Otherwise set the last unset calibration
                SelectedTempCalData = ValidateLastUnsetCal(CalibrationTypes.Temperature) ? LastUnsetCal : Model.AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Temperature);
            }

            // Check if Weight Calibration is set. Set it as weight cal from cortex. Otherwise default by setting the last unset weight calibration. 
            if (cortex.Calibrations.ContainsKey(CalibrationTypes.Weight))
            {
                if (Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Weight) &&
                     Model.AllCalibrations.Any(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.Weight].GUID))
                {
                    var weightCalibrations = Model.AllCalibrations.Where(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Weight);
                    SelectedWeightCal = weightCalibrations.First(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.Weight].GUID);
                }
            }
            else if (AvailableWeightCalibrations == null || AvailableWeightCalibrations.Count == 0)
            {
                SelectedWeightCal = null;
            }
            else
            {
                // Otherwise set the last unset calibration.
                SelectedWeightCal = ValidateLastUnsetCal(CalibrationTypes.Weight) ? LastUnsetCal : Model.AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.Weight);
            }

            //Check if RevHeatCap is set..
            if (cortex.Calibrations.ContainsKey(CalibrationTypes.RevHeatCap))
            {
                if (Model.AllCalibrations.Any(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.RevHeatCap) && 
                    Model.AllCalibrations.Any(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.RevHeatCap].GUID))
                {
                    //Set it as selected
                    SelectedRevHeatCap = Model.AllCalibrations.First(x => x.InstrumentResponse.GUID == cortex.Calibrations[CalibrationTypes.RevHeatCap].GUID);
                    // RevHeatCap is the last block, so these returns skip nothing. Any block added
                    // after it must not depend on running past them.
                    return;
                }      
            }
            else
            {
                if(AvailableRevHeatCpData == null || AvailableRevHeatCpData.Count == 0)
                {
                    SelectedRevHeatCap = null;
                    return;
                }

                //Set it NONE or to last unset calibration.
                SelectedRevHeatCap = ValidateLastUnsetCal(CalibrationTypes.RevHeatCap) ? LastUnsetCal : Model.AllCalibrations.FirstOrDefault(x => x.InstrumentResponse.CalibrationType == CalibrationTypes.RevHeatCap);
            }       
        }

        /// <summary>
        /// This function updates the selected calibration summaries in CalSetManagement
        /// </summary>
        protected override void UpdateSelectedCalibrations()
        {
            //identify which cal is selected
            var cals = new List<ICalibrationSummaryBase>();
            if (SelectedWeightCal != null)
            {
                cals.Add(SelectedWeightCal);
            }
            if (SelectedBaselineCalibration != null)
            {
                cals.Add(SelectedBaselineCalibration);
            }
            if (SelectedTempCalData != null)
            {
                cals.Add(SelectedTempCalData);
            }
            if (SelectedKcellData != null)
            {
                cals.Add(SelectedKcellData);
            }
            if (SelectedHeatFlowCalibration != null)
            {
                cals.Add(SelectedHeatFlowCalibration);
            }
            if (SelectedDualDeltaTCal != null)
            {
                cals.Add(SelectedDualDeltaTCal);
            }
            if (SelectedDualWeightCal != null)
            {
                cals.Add(SelectedDualWeightCal);
            }
            if (SelectedRevHeatCap != null)
            {
                cals.Add(SelectedRevHeatCap);
            }
            Model.SelectedCalibrations = cals;
        }

        /// <summary>
        /// Updates selected calibrations when user selects a new cal set (handles undo case)
        /// </summary>
        protected override void UpdateSelectedCalSets()
        {
            // A null cal set leaves every current selection as it is.
            if (SelectedCalSet == null)
            {
                return;
            }

            // Each entry pairs a calibration type with a GUID. Only the types present in the set
            // are changed. Each assignment triggers a full UpdateSelectedCalibrations, so a set
            // with all eight types rebuilds the list eight times.
            foreach (var cal in SelectedCalSet.Calibrations)
            {
                ICalibrationSummaryBase toSet = null;

                // The match needs both GUID and type, because a heat flow and its duals share one
                // GUID.
                if (Model.AllCalibrations.Any(x => (x.InstrumentResponse.GUID == cal.Value) && (x.InstrumentResponse.CalibrationType == cal.Key)))
                {
                    toSet = Model.AllCalibrations.FirstOrDefault(x => (x.InstrumentResponse.GUID == cal.Value) && (x.InstrumentResponse.CalibrationType == cal.Key));
                }

                // When no stored calibration matches, toSet stays null and that type's selection
                // is cleared. Types not named in the switch are ignored.
                switch (cal.Key)
                {
                    case CalibrationTypes.Weight:
                        SelectedWeightCal = toSet;
                        break;

                    case CalibrationTypes.Baseline:
                        SelectedBaselineCalibration = toSet;
                        break;

                    case CalibrationTypes.Temperature:
                        SelectedTempCalData = toSet;
                        break;

                    case CalibrationTypes.Cell:
                        SelectedKcellData = toSet;
                        break;

                    case CalibrationTypes.HeatFlow:
                        // The heat flow setter may select duals by GUID. Dual entries later in the
                        // same set overwrite that choice, while earlier ones can be overwritten by
                        // it, so the final result depends on the order of the entries.
                        SelectedHeatFlowCalibration = toSet;
                        break;

                    case CalibrationTypes.DualDeltaT:
                        SelectedDualDeltaTCal = toSet;
                        break;

                    case CalibrationTypes.DualWeight:
                        SelectedDualWeightCal = toSet;
                        break;

                    case CalibrationTypes.RevHeatCap:
                        SelectedRevHeatCap = toSet;
                        break;
                }
            }
        }
        #endregion
        #endregion
    }
}
