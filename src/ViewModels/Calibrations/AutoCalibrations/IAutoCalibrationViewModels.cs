namespace CalroVex.MercurySdtViewModels.ViewModels.Calibrations.AutoCalibrations
{
    // The shell resolves the auto-calibration tab and each of its panels by these interfaces.

    public interface ISdtAutoCalibrationTabViewModel
    {
    }

    public interface IBaselineAutoCalViewModel
    {
    }

    public interface IHeatFlowAutoCalViewModel
    {
    }

    public interface ICellConstantAutoCalViewModel
    {
    }

    public interface ITempAutoCalViewModel
    {
    }

    public interface IWeightAutoCalViewModel
    {
    }

    public interface IHeatCpAutoCalViewModel
    {
    }
}
