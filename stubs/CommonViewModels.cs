// Stand-ins for the vendor's common view models: the bases the SDT view models derive from,
// the tray model, and the shared view models the module registers (empty: nothing here calls
// a member of them).
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonNotificationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.PrismUtility;

namespace CalroVex.MercuryCommonViewModels.ViewModel
{
    /// <summary>The instrument and the pans on its tray.</summary>
    public class TrayConfigModel : INotifyPropertyChanged
    {
        private List<TrayPan> _tray;

        public TrayConfigModel(IMercuryInstrument instrumentService)
        {
            InstrumentService = instrumentService;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IMercuryInstrument InstrumentService { get; }

        public List<TrayPan> Tray
        {
            get => _tray;
            set
            {
                _tray = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Tray"));
            }
        }
    }

    public abstract class TrayConfigViewModel : ViewModel<TrayConfigModel>
    {
    }

    public interface ITareViewModel { }
    public interface ISignalViewModel { }
    public class SignalViewModel : ISignalViewModel { }
    public interface IStatusViewModel { }
    public class StatusViewModel : IStatusViewModel { }
    public interface IGeneralViewModel { }
    public class GeneralViewModel : IGeneralViewModel { }
    public interface IAutoSamplerViewModel { }
    public class AutoSamplerViewModel : IAutoSamplerViewModel { }
    public interface IFormViewModel { }
    public class FormViewModel : IFormViewModel { }
    public interface IQueuedViewModel { }
    public class QueuedViewModel : IQueuedViewModel { }
    public interface IPreWeighViewModel { }
    public class PreWeighViewModel : IPreWeighViewModel { }
}

namespace CalroVex.MercuryCommonViewModels.ViewModel.CalibrationViewModels
{
    public abstract class AutoCalibrationBase<TModel> : ViewModel<TModel> where TModel : INotifyPropertyChanged
    {
        protected AutoCalibrationBase(IMercuryInstrument instrumentService, ITestService testService, IUnitsService unitsService)
        {
            InstrumentService = instrumentService;
            TestService = testService;
            Model.PropertyChanged += Model_OnPropertyChanged;
        }

        public IMercuryInstrument InstrumentService { get; }

        public ITestService TestService { get; }

        protected virtual void Model_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    /// <summary>
    /// The calibration data tab: set and unset commands, the lists and selections refreshed when
    /// the stored calibrations change, and the chosen calibration set.
    /// </summary>
    public abstract class BaseCalibrationDataTabViewModel : ViewModel<ICalibrationService>
    {
        private CalibrationSet _selectedCalSet;

        protected BaseCalibrationDataTabViewModel()
        {
            InstrumentService = Resolve<IMercuryInstrument>();
            NotificationService = Resolve<INotificationService>();
            SetCalibrationCommand = new StrongDelegateCommand<object>(OnSetCalibration);
            UnsetCalibrationCommand = new StrongDelegateCommand<object>(OnUnsetCalibration);
            Model.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName == "AllCalibrations") Refresh();
            };
            Refresh();
        }

        public IMercuryInstrument InstrumentService { get; }

        public INotificationService NotificationService { get; }

        public ICommand SetCalibrationCommand { get; }

        public ICommand UnsetCalibrationCommand { get; }

        /// <summary>The calibration the user unset last.</summary>
        public ICalibrationSummaryBase LastUnsetCal { get; protected set; }

        public CalibrationSet SelectedCalSet
        {
            get => _selectedCalSet;
            set
            {
                _selectedCalSet = value;
                RaisePropertyChanged("SelectedCalSet");
                UpdateSelectedCalSets();
            }
        }

        protected bool ValidateLastUnsetCal(CalibrationTypes calibrationType) =>
            LastUnsetCal?.InstrumentResponse?.CalibrationType == calibrationType;

        protected abstract void OnSetCalibration(object arg);
        protected abstract void OnUnsetCalibration(object arg);
        protected abstract void UpdateLists();
        protected abstract void InitializeSelected();
        protected abstract void UpdateSelectedCalibrations();
        protected abstract void UpdateSelectedCalSets();

        private void Refresh()
        {
            UpdateLists();
            InitializeSelected();
        }
    }
}
