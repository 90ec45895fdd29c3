using CalroVex.PrismUtility;
using CalroVex.MercuryCommonViewModels.ViewModel;
using CalroVex.MercurySdtViewModels.ViewModels;
using CalroVex.MercurySdtViewModels.ViewModels.Calibrations;
using CalroVex.MercurySdtViewModels.ViewModels.Calibrations.AutoCalibrations;


namespace CalroVex.MercurySdtViewModels
{
    class Module: PrismUtility.Module
    {
        public override void Initialize()
        {
            Register<ISignalViewModel, SignalViewModel>(true);
            Register<IStatusViewModel, StatusViewModel>(true);
            Register<IGeneralViewModel, GeneralViewModel>(true);
            Register<IAutoSamplerViewModel, AutoSamplerViewModel>(true);
            Register<IFormViewModel, FormViewModel>(true);
            Register<IQueuedViewModel, QueuedViewModel>(true);
            Register<ITareViewModel, TareViewModel>(true);
            Register<IPreWeighViewModel, PreWeighViewModel>(true);
            Register<IServicePageViewModel, ServicePageViewModel>(true);
            Register<ISdtCalibrationDataTabViewModel, SdtCalibrationDataTabViewModel>(true);
            Register<ISdtAutoCalibrationTabViewModel, SdtAutoCalibrationTabViewModel>(true);

            Register<IHeatFlowAutoCalViewModel, HeatFlowAutoCalViewModel>(true);
            Register<ICellConstantAutoCalViewModel, CellConstantAutoCalViewModel>(true);
            Register<ITempAutoCalViewModel, TempAutoCalViewModel>(true);
            Register<IWeightAutoCalViewModel, WeightAutoCalViewModel>(true);
            Register<IBaselineAutoCalViewModel, BaselineAutoCalViewModel>(true);
            Register<IHeatCpAutoCalViewModel, HeatCpAutoCalViewModel>(true);
        }
    }
}
