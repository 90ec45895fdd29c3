/*
 * Loads the example host's module into a fresh container and checks that every view model type it
 * returns resolves to a matching class registered as a singleton.
 */
using CalroVex.MercurySdtViewModels.Example;
using Unity;
using Xunit;

namespace CalroVex.MercurySdtViewModels.Tests
{
    public class ModuleTests
    {
        [Fact]
        public void InitializeRegistersEveryViewModelAsASingleton()
        {
            var container = Program.BuildContainer();
            var registered = Program.LoadModule(container);

            // The module is expected to register exactly 17 view model types.
            Assert.Equal(17, registered.Count);
            foreach (var type in registered)
            {
                var viewModel = container.Resolve(type, null);
                // Each registered type is an interface whose name minus its first letter names the
                // class, as in IServicePageViewModel giving ServicePageViewModel.
                Assert.Equal(type.Name.Substring(1), viewModel.GetType().Name);
                Assert.Same(viewModel, container.Resolve(type, null));
            }
        }
    }
}
