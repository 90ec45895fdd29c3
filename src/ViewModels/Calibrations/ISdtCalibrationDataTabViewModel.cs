namespace CalroVex.MercurySdtViewModels.ViewModels.Calibrations
{
    /// <summary>
    /// The SDT calibration data tab; the shell resolves the tab's view model by this interface.
    /// </summary>
    public interface ISdtCalibrationDataTabViewModel
    {
    }
}
