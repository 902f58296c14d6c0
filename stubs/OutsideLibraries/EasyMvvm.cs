// Stand-in for the EasyMvvm library (not its code): the members Stealth calls.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace EasyMvvm
{
    public class BaseEntity : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}

namespace EasyMvvm.Core
{
    /// <summary>
    /// A model shown in one window at a time.
    /// </summary>
    public class BaseModel : BaseEntity
    {
        Window window;

        /// <summary>
        /// Shows the model in the view with the view model as its DataContext.
        /// </summary>
        public void Show(Window view, BaseViewModel viewModel, bool isDialog = false)
        {
            window = view;
            view.Owner = Application.Current.MainWindow != view ? Application.Current.MainWindow : null;
            view.Closed += (s, e) => Closing();
            viewModel.Model = this;
            viewModel.View = view;
            view.DataContext = viewModel;
            if (isDialog)
                view.ShowDialog();
            else
                view.Show();
        }

        /// <summary>
        /// Shows the text to the user over the model's window, from any thread.
        /// </summary>
        public void OnSendMessage(string text)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var owner = window ?? Application.Current.MainWindow;
                if (owner != null && owner.IsLoaded)
                    MessageBox.Show(owner, text, owner.Title);
                else
                    MessageBox.Show(text);
            });
        }

        public void Close() => window?.Close();

        /// <summary>
        /// Runs when the model's window has closed.
        /// </summary>
        public virtual void Closing()
        {
        }
    }

    public class BaseViewModel : BaseEntity
    {
        BaseModel model;
        Window view;

        public BaseModel Model { get => model; set { model = value; TryInitialize(); } }

        public Window View { get => view; set { view = value; TryInitialize(); } }

        /// <summary>
        /// Runs once both Model and View are set.
        /// </summary>
        public virtual void InitializeViewModel()
        {
        }

        /// <summary>
        /// Runs the model's public method named by the command parameter: the views' buttons reach
        /// the model through it.
        /// </summary>
        public RelayCommand RunCommand => new RelayCommand(name => Model.GetType().GetMethod((string)name, Type.EmptyTypes).Invoke(Model, null));

        void TryInitialize()
        {
            if (model == null || view == null)
                return;
            model.PropertyChanged += (s, e) => OnPropertyChanged(e.PropertyName);
            InitializeViewModel();
        }
    }

    public class RelayCommand : ICommand
    {
        readonly Action<object> execute;

        public RelayCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }
}
