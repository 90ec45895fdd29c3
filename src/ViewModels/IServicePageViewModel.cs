namespace CalroVex.MercurySdtViewModels.ViewModels
{
    /// <summary>
    /// The SDT service page; the shell resolves the page's view model by this interface.
    /// </summary>
    public interface IServicePageViewModel
    {
    }
}
