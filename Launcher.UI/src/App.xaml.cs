/*
 * The program's start: creates and shows MainWindow. A failure while it starts (such as a broken
 * configuration) is shown with WelrirelMessageBox and ends the program.
 */
using System.Windows;

namespace Launcher.UI;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
        catch (Exception exception)
        {
            WelrirelMessageBox.Show(
                null,
                "Не удалось запустить лаунчер: " + exception.Message,
                "Welrirel",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
