// Stand-in for Prism (not served by any registry here): the command and the region manager
// that the view models call, and the host's plain region manager.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Prism.Commands
{
    /// <summary>A command that runs its action; it can always execute.</summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute((T)parameter);
    }
}

namespace Prism.Regions
{
    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string source);
    }

    /// <summary>The host's region manager: keeps which view each region was asked to show.</summary>
    public class RegionManager : IRegionManager
    {
        public Dictionary<string, string> Regions { get; } = new Dictionary<string, string>();

        public void RequestNavigate(string regionName, string source) => Regions[regionName] = source;
    }
}
