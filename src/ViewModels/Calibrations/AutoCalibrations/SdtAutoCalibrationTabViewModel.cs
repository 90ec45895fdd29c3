/*
 * Hosts the SDT auto-calibration tab. Its parameterless constructor pulls its services from the
 * container. It lets the user set the calibration model's file directory either to the
 * application's default save path or to a folder picked in a dialog. The first time the view loads
 * while the instrument is connected, it navigates five regions to the baseline, cell constant,
 * temperature, heat flow and weight auto-calibration views.
 */
using System.Windows.Input;
using Prism.Regions;
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.PrismUtility;
using CalroVex.UIComponents;

namespace CalroVex.MercurySdtViewModels.ViewModels.Calibrations.AutoCalibrations
{
    public class SdtAutoCalibrationTabViewModel : ViewModel<ICalibrationService>, ISdtAutoCalibrationTabViewModel
    {
        #region Fields
        private readonly IMercuryInstrument _instrument;
        private readonly IRegionManager _regionManager;
        private IMercuryInstrument _instrumentService;
        private IApplicationService _appService;
        /// <summary>
        /// Set once the regions have been navigated. From then on, later ViewLoaded calls do
        /// nothing, so the views are not navigated a second time.
        /// </summary>
        private bool _userViewed;
        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public SdtAutoCalibrationTabViewModel()
        {
            TestService = Resolve<ITestService>();
            // Both _instrument and InstrumentService resolve IMercuryInstrument. OnViewLoaded
            // checks the connection through _instrument, while InstrumentService is the property
            // that raises change notification.
            _instrument = Resolve<IMercuryInstrument>();
            _regionManager = Resolve<IRegionManager>();
            NotificationService = Resolve<INotificationService>();
            AppService = Resolve<IApplicationService>();
            InstrumentService = Resolve<IMercuryInstrument>();


            // The commands are created after the services, so their handlers find AppService,
            // _instrument and _regionManager already assigned when they run.
            DefaultCommand = new StrongDelegateCommand<object>(OnDefaultCommand);
            SelectFilePath = new StrongDelegateCommand<object>(OnSelectFilePathCommand);
            ViewLoaded = new StrongDelegateCommand<object>(OnViewLoaded);
        }

        #region Commands

        #region Properties
        /// <summary>
        /// Default command
        /// </summary>
        public ICommand DefaultCommand { get; private set; }

        /// <summary>
        /// Select File Path command
        /// </summary>
        public ICommand SelectFilePath { get; private set; }

        /// <summary>
        /// Upon the loading of the view, fill the calibration regions
        /// </summary>
        public ICommand ViewLoaded { get; protected set; }
        #endregion

        #endregion

        #region Service Properties

        public IMercuryInstrument InstrumentService
        {
            get
            {
                return _instrumentService;
            }

            set
            {
                _instrumentService = value;
                RaisePropertyChanged("InstrumentService");
            }
        }

        public INotificationService NotificationService { get; protected set; }
        public ITestService TestService { get; protected set; }

        public IApplicationService AppService
        {
            get
            {
                return _appService;
            }

            protected set
            {
                _appService = value;
                RaisePropertyChanged("AppService");
            }
        }


        #endregion

        #region Event Handlers
        /// <summary>
        /// Update directory
        /// </summary>
        /// <param name="arg"></param>
        private void OnDefaultCommand(object arg)
        {
            // Writes straight to the model. The default path is read when the command runs, not
            // cached at construction.
            Model.FileDirectory = AppService.DefaultSavePath;
        }



        /// <summary>
        /// Get File Path
        /// </summary>
        /// <param name="arg"></param>
        private void OnSelectFilePathCommand(object arg)
        {
            var folderBrowser = new TAFolderBrowser();

            // Cancelling or closing the dialog leaves FileDirectory unchanged. Only an OK result
            // copies the selected directory into the model.
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Model.FileDirectory = folderBrowser.SelectedDirectory;
            }
        }

        private void OnViewLoaded(object arg)
        {
            // Returns early once the regions have been filled, so repeated Loaded events do not
            // request navigation again.
            if (_userViewed) return;

            // The flag is set only once the regions are filled, so a tab first shown while the
            // instrument is offline fills them on a later load.
            if (_instrument.IsConnected)
            {
                // The flag is raised before the navigation requests, so it stays set even if one
                // of the requests below throws, and no later load retries them.
                _userViewed = true;
                // Determine and put the correctly named views into the columns

                _regionManager.RequestNavigate("BaselineRegion", "BaselineAutoCalView");
                _regionManager.RequestNavigate("CellConstantRegion", "CellConstantAutoCalView");
                _regionManager.RequestNavigate("TemperatureRegion", "TempAutoCalView");
                _regionManager.RequestNavigate("HeatFlowRegion", "HeatFlowAutoCalView");
                _regionManager.RequestNavigate("WeightCalRegion", "WeightAutoCalView");
                
            }

        }

        #endregion
    }
}
