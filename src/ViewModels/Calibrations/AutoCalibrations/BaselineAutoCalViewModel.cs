/*
 * Builds the baseline auto-calibration view model. On construction, and again whenever the
 * calibration model raises a "ReInitialize" property change, it prepares a completed DSC
 * temperature test from the instrument's procedure and stores it as the SDT calibration service's
 * baseline test. The edit reference table command only asks for the "OptionsAutoSampler" options
 * page to be opened.
 */
#region Using Directives

using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using Prism.Commands;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryCommonViewModels.ViewModel.CalibrationViewModels;
using CalroVex.MercurySDTCalibrationService;
using CalroVex.MercuryTypesSdt.TestModes;
using CalroVex.PrismUtility;
#endregion
namespace CalroVex.MercurySdtViewModels.ViewModels.Calibrations.AutoCalibrations
{
    class BaselineAutoCalViewModel : AutoCalibrationBase<ICalibrationService>, IBaselineAutoCalViewModel
    {

        #region Constructor

        /// <summary>
        /// The base class Model seen as the SDT calibration service. Initialize writes the baseline
        /// test here, so this field must be assigned before Initialize runs in the constructor.
        /// </summary>
        private readonly ISdtCalibrationService _sdtCalibrationService;
        private IApplicationService _applicationService;


        public BaselineAutoCalViewModel(IApplicationService applicationService, IMercuryInstrument instrumentService, ITestService testService,
                                            IUnitsService unitsService)
            : base(instrumentService, testService, unitsService)
        {
            if (applicationService == null) throw new ArgumentNullException("applicationService");
            _sdtCalibrationService = Model as ISdtCalibrationService;
            _applicationService = applicationService;
            EditReferenceTableCommand = new DelegateCommand<object>(OnEditReferenceTableCommand);
            Initialize();
        }




        public ICommand EditReferenceTableCommand { get; private set; }

        public IApplicationService ApplicationService
        {
            get
            {
                return _applicationService;
            }
            set
            {
                _applicationService = value;
                RaisePropertyChanged("ApplicationService");
            }
        }

        private void OnEditReferenceTableCommand(object arg)
        {
            TestService.ApplicationService.RequestOptions("OptionsAutoSampler");
        }

       

        #endregion

        #region Event Handlers
        protected override void Model_OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.Model_OnPropertyChanged(sender, e);
            // Rebuilds the baseline test only after the base handler has processed the change,
            // replacing the previous BaselineTest with a freshly created one.
            if (e.PropertyName == "ReInitialize")
            {
                Initialize();
            }

        }

        [SuppressMessage("Microsoft.Performance", "CA1800:DoNotCastUnnecessarily")]
        private void Initialize()
        {
            var test = (ISdtTest) TestService.CreateTest(MercuryTestStatus.Diagnostic);
            // The limits passed are the ones the newly created test already holds, so the
            // procedure is fetched with the test's default upper and lower limits before its own
            // settings are loaded into the test.
            test.FromInstrument(InstrumentService.GetProcedureOfType(MercuryProcedureType.TemperatureDsc, test.UpperLimit, test.LowerLimit), null);

            test.TestMode = MercuryTestMode.Dsc;
            test.Status = MercuryTestStatus.Complete;
            test.TestType = MercuryProcedureType.TemperatureDsc;
            // These assignments come after FromInstrument, so they override any pan values it set:
            // both pan numbers become zero and the sample pan type becomes unknown.
            test.SamplePanNumber = 0;
            test.SamplePan.PanType = CalroVex.InstrumentSupport.TrayAndPans.MercuryPanTypesEnum.UnknownPan;
            test.ReferencePanNumber = 0;


            test.UpdateTemplate = true;
            
            _sdtCalibrationService.BaselineTest = test;
        }
        #endregion

    }
}
