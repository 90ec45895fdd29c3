/*
 * Declares five auto-calibration view models, one per panel interface, each a thin subclass of
 * AutoCalibrationBase<ICalibrationService>. Their classes are internal, so the shell reaches them
 * only through the interfaces the module registers. On a resolve, Unity fills the constructor's
 * three services from the container and passes them on to the base. The base resolves its Model,
 * the calibration service, from Module.Container and subscribes to its PropertyChanged.
 */
using CalroVex.InstrumentSupport;
using CalroVex.MercuryCommonCalibrationService;
using CalroVex.MercuryCommonTestService;
using CalroVex.MercuryCommonUnitsService;
using CalroVex.MercuryCommonViewModels.ViewModel.CalibrationViewModels;

namespace CalroVex.MercurySdtViewModels.ViewModels.Calibrations.AutoCalibrations
{
    // The auto-calibration panels beside the baseline panel. Each one is the common
    // auto-calibration base on the calibration service; none adds behaviour of its own.

    class HeatFlowAutoCalViewModel : AutoCalibrationBase<ICalibrationService>, IHeatFlowAutoCalViewModel
    {
        /// <summary>
        /// This is the only constructor, so Unity resolves its three interfaces from the container.
        /// If any of them is not registered, this panel cannot be built.
        /// </summary>
        public HeatFlowAutoCalViewModel(IMercuryInstrument instrumentService, ITestService testService, IUnitsService unitsService)
            : base(instrumentService, testService, unitsService)
        {
        }
    }

    class CellConstantAutoCalViewModel : AutoCalibrationBase<ICalibrationService>, ICellConstantAutoCalViewModel
    {
        public CellConstantAutoCalViewModel(IMercuryInstrument instrumentService, ITestService testService, IUnitsService unitsService)
            : base(instrumentService, testService, unitsService)
        {
        }
    }

    class TempAutoCalViewModel : AutoCalibrationBase<ICalibrationService>, ITempAutoCalViewModel
    {
        public TempAutoCalViewModel(IMercuryInstrument instrumentService, ITestService testService, IUnitsService unitsService)
            : base(instrumentService, testService, unitsService)
        {
        }
    }

    class WeightAutoCalViewModel : AutoCalibrationBase<ICalibrationService>, IWeightAutoCalViewModel
    {
        public WeightAutoCalViewModel(IMercuryInstrument instrumentService, ITestService testService, IUnitsService unitsService)
            : base(instrumentService, testService, unitsService)
        {
        }
    }

    class HeatCpAutoCalViewModel : AutoCalibrationBase<ICalibrationService>, IHeatCpAutoCalViewModel
    {
        public HeatCpAutoCalViewModel(IMercuryInstrument instrumentService, ITestService testService, IUnitsService unitsService)
            : base(instrumentService, testService, unitsService)
        {
        }
    }
}
