/*
 * Hosts a MainWindowViewModel as data context and, when it implements IShowWindowDataContext,
 * hands it ShowDialogWindow so view models open modal dialogs by passing only another view model.
 * A data context implementing IHasClosingHandler can veto closing.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Telrovik.Rundungen.Presentation;

namespace Telrovik.Rundungen
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel();
            if (DataContext is IShowWindowDataContext showWindowDataContext)
                showWindowDataContext.ShowDialog = ShowDialogWindow;
        }

        /// <summary>
        /// Needs WindowAttribute on the view model's type, naming a Window with a parameterless
        /// constructor; CloseDialog sets DialogResult, which ends the modal ShowDialog call.
        /// </summary>
        private bool? ShowDialogWindow(object viewModel)
        {
            var attribute = (WindowAttribute) Attribute.GetCustomAttribute(viewModel.GetType(), typeof(WindowAttribute));
            var window = (Window) Activator.CreateInstance(attribute.WindowType);
            window.Owner = this;
            window.DataContext = viewModel;
            if (viewModel is ICloseDialog closeDialog)
                closeDialog.CloseDialog = result => window.DialogResult = result;
            return window.ShowDialog();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (DataContext is IHasClosingHandler closingHandler && !closingHandler.OnClose(this))
                e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
