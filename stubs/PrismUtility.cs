// Stand-in for the vendor's CalroVex.PrismUtility: the module base (handing registrations on to
// the Unity container), the view-model base and the commands the view models use.
using System;
using System.ComponentModel;
using System.Windows.Input;
using System.Windows.Threading;
using Unity;

namespace CalroVex.PrismUtility
{
    public abstract class Module
    {
        /// <summary>The shell's container; the host sets it before it loads a module.</summary>
        public static IUnityContainer Container { get; set; }

        public virtual void Initialize()
        {
        }

        protected void Register<TInterface, TImpl>(bool singleton) where TImpl : TInterface
        {
            if (singleton)
                Container.RegisterSingleton<TInterface, TImpl>();
            else
                Container.RegisterType<TInterface, TImpl>();
        }
    }

    public abstract class ViewModel<TModel> : INotifyPropertyChanged
    {
        protected ViewModel()
        {
            Dispatcher = Dispatcher.CurrentDispatcher;
            Model = Resolve<TModel>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TModel Model { get; }

        public Dispatcher Dispatcher { get; }

        protected T Resolve<T>() => Module.Container.Resolve<T>();

        protected void RaisePropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class StrongDelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public StrongDelegateCommand(Action<T> execute) : this(execute, null)
        {
        }

        public StrongDelegateCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute((T)parameter);

        public void Execute(object parameter) => _execute((T)parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public static class StrongDelegateCommandHelper
    {
        /// <summary>
        /// Tells the command's listeners to ask CanExecute again. Nothing pumps a dispatcher here,
        /// so the change is raised on the calling thread rather than queued on the dispatcher.
        /// </summary>
        public static void ReEvaluateCanExecutCommand(this ICommand command, Dispatcher dispatcher) =>
            (command as StrongDelegateCommand<object>)?.RaiseCanExecuteChanged();
    }
}
