// Stand-ins for the vendor's services: the interfaces the view models call and the plain
// implementations the host registers (application, notification, test, units and the SDT
// calibration service), with the SDT test they create.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using CalroVex.InstrumentMercury;
using CalroVex.InstrumentSupport;
using CalroVex.InstrumentSupport.TrayAndPans;
using CalroVex.MercuryCommonApplicationService;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryTypesSdt.TestModes;

namespace CalroVex.MercuryCommonApplicationService
{
    public interface IApplicationService
    {
        string DefaultSavePath { get; }
        void RequestOptions(string optionsPage);
        void PostTAMessageBox(string title, string text, MessageBoxButtons buttons, MessageBoxIcon icon, string detail);
        bool PostTAYesNOMessageBox(string title, string text, string detail);
    }

    /// <summary>The host's application service: real Windows Forms message boxes.</summary>
    public class ApplicationService : IApplicationService
    {
        public string DefaultSavePath { get; set; }

        /// <summary>The options page last asked for.</summary>
        public string RequestedOptions { get; private set; }

        public void RequestOptions(string optionsPage) => RequestedOptions = optionsPage;

        public void PostTAMessageBox(string title, string text, MessageBoxButtons buttons, MessageBoxIcon icon, string detail) =>
            MessageBox.Show(text, title, buttons, icon);

        public bool PostTAYesNOMessageBox(string title, string text, string detail) =>
            MessageBox.Show(text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }
}

namespace CalroVex.MercuryCommonNotificationService
{
    public interface INotificationService
    {
        void LogErrorMessage(int errorCode, string message, bool show);
        void LogDebugMessage(string message);
        void LogDebugButtonPressMessage(string message);
    }

    /// <summary>The host's notification service: writes to the console.</summary>
    public class NotificationService : INotificationService
    {
        public void LogErrorMessage(int errorCode, string message, bool show) => Console.WriteLine("Error " + errorCode + ": " + message);
        public void LogDebugMessage(string message) => Console.WriteLine(message);
        public void LogDebugButtonPressMessage(string message) => Console.WriteLine(message);
    }
}

namespace CalroVex.MercuryCommonUnitsService
{
    public interface IUnitsService
    {
    }

    public class UnitsService : IUnitsService
    {
    }
}

namespace CalroVex.MercuryCommonTestService
{
    public interface IMercuryTest
    {
        MercuryTestStatus Status { get; set; }
    }

    public interface ITestService
    {
        IApplicationService ApplicationService { get; }
        IMercuryTest CreateTest(MercuryTestStatus status);
    }

    /// <summary>The host's test service: creates SDT tests.</summary>
    public class TestService : ITestService
    {
        public TestService(IApplicationService applicationService)
        {
            ApplicationService = applicationService;
        }

        public IApplicationService ApplicationService { get; }

        public IMercuryTest CreateTest(MercuryTestStatus status) => new SdtTest { Status = status };
    }
}

namespace CalroVex.MercuryTypesSdt.TestModes
{
    public enum MercuryTestMode { Dsc }

    public interface ISdtTest : MercuryCommonTestService.IMercuryTest
    {
        double UpperLimit { get; }
        double LowerLimit { get; }
        MercuryTestMode TestMode { get; set; }
        MercuryProcedureType TestType { get; set; }
        int SamplePanNumber { get; set; }
        TrayPan SamplePan { get; }
        int ReferencePanNumber { get; set; }
        bool UpdateTemplate { get; set; }
        void FromInstrument(MercuryProcedure procedure, object segments);
    }

    public class SdtTest : ISdtTest
    {
        public MercuryTestStatus Status { get; set; }
        public double UpperLimit { get; private set; }
        public double LowerLimit { get; private set; }
        public MercuryProcedure Procedure { get; private set; }
        public MercuryTestMode TestMode { get; set; }
        public MercuryProcedureType TestType { get; set; }
        public int SamplePanNumber { get; set; }
        public TrayPan SamplePan { get; } = new TrayPan();
        public int ReferencePanNumber { get; set; }
        public bool UpdateTemplate { get; set; }

        /// <summary>Fills the test from the instrument's procedure.</summary>
        public void FromInstrument(MercuryProcedure procedure, object segments)
        {
            Procedure = procedure;
            TestType = procedure.ProcedureType;
            UpperLimit = procedure.UpperLimit;
            LowerLimit = procedure.LowerLimit;
        }
    }
}

namespace CalroVex.MercuryCommonCalibrationService
{
    public interface ICalibrationSummaryBase
    {
        IMercuryCalibration InstrumentResponse { get; }
    }

    public class CalibrationSummary : ICalibrationSummaryBase
    {
        public CalibrationSummary(IMercuryCalibration instrumentResponse)
        {
            InstrumentResponse = instrumentResponse;
        }

        public IMercuryCalibration InstrumentResponse { get; }
    }

    /// <summary>A named choice of calibrations: the GUID chosen for each calibration type.</summary>
    public class CalibrationSet
    {
        public Dictionary<CalibrationTypes, Guid> Calibrations { get; } = new Dictionary<CalibrationTypes, Guid>();
    }

    public interface ICalibrationService : INotifyPropertyChanged
    {
        string FileDirectory { get; set; }
        List<ICalibrationSummaryBase> AllCalibrations { get; }
        List<ICalibrationSummaryBase> SelectedCalibrations { get; set; }
        void UpdateDefaultSet();
    }
}

namespace CalroVex.MercurySDTCalibrationService
{
    public interface ISdtCalibrationService : ICalibrationService
    {
        ISdtTest BaselineTest { get; set; }
    }

    /// <summary>The SDT calibration service: the stored calibrations and the default set.</summary>
    public class SdtCalibrationService : ISdtCalibrationService
    {
        private readonly IMercuryInstrument _instrument;
        private string _fileDirectory;
        private List<ICalibrationSummaryBase> _allCalibrations = new List<ICalibrationSummaryBase>();

        public SdtCalibrationService(IMercuryInstrument instrument)
        {
            _instrument = instrument;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string FileDirectory
        {
            get => _fileDirectory;
            set
            {
                _fileDirectory = value;
                RaisePropertyChanged("FileDirectory");
            }
        }

        public List<ICalibrationSummaryBase> AllCalibrations
        {
            get => _allCalibrations;
            set
            {
                _allCalibrations = value;
                RaisePropertyChanged("AllCalibrations");
            }
        }

        public List<ICalibrationSummaryBase> SelectedCalibrations { get; set; }

        public ISdtTest BaselineTest { get; set; }

        public CalibrationSet DefaultSet { get; private set; } = new CalibrationSet();

        /// <summary>Rebuilds the default set from the calibrations active on the instrument.</summary>
        public void UpdateDefaultSet()
        {
            var set = new CalibrationSet();
            foreach (var active in _instrument.Cortex.Calibrations)
                set.Calibrations[active.Key] = active.Value.GUID;
            DefaultSet = set;
        }

        /// <summary>Tells the panels that hold tests built from this service to build them anew.</summary>
        public void ReInitialize() => RaisePropertyChanged("ReInitialize");

        private void RaisePropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
