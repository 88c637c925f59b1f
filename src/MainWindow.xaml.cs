using System.Windows;
using System.Windows.Controls;
using XmlSigner.ViewModels;

namespace XmlSigner;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();

        // Povezati PasswordBox s ViewModelom
        if (DataContext is MainViewModel vm)
        {
            // Runs once in the constructor, so it relies on DataContext being set by the time
            // InitializeComponent returns; if it were assigned later, profile selection would not
            // reach the PasswordBox.
            vm.SyncPasswordBox = pwd => TsaPasswordBox.Password = pwd;
            // The last used profile was selected in the view model's constructor, before the
            // callback existed, so its password is pushed to the box here.
            TsaPasswordBox.Password = vm.TsaPassword;
        }
    }

    private void TsaPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.TsaPassword = ((PasswordBox)sender).Password;
    }
}
