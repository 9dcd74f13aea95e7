using System.ComponentModel;
using System.Windows;
using RenriDex.Modules.Shell;

namespace RenriDex.Windows;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Shell.PropertyChanged += (_, e) =>
        {
            // The shell clears the password after sign-in and sign-out; a PasswordBox cannot be bound.
            if (e.PropertyName == nameof(MainWindowViewModel.Password) && Shell.Password.Length == 0)
            {
                PasswordInput.Clear();
            }
        };
    }

    private MainWindowViewModel Shell => (MainWindowViewModel)DataContext;

    private void OnPasswordChanged(object sender, RoutedEventArgs e) => Shell.Password = PasswordInput.Password;

    // Back from the browser's checkout: a locked product page checks its ownership again.
    private async void OnActivated(object? sender, EventArgs e) => await Shell.RefreshLockedProductOnActivationAsync();

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        e.Cancel = Shell.HasRunningGame && MessageBox.Show(this, MainWindowViewModel.RunningGameWarning, "RenriDex",
            MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel, MessageBoxOptions.RtlReading) != MessageBoxResult.OK;
    }
}
