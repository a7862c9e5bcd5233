/*
 * Shows a modal, borderless dialog and reports which button was pressed. Show builds the window,
 * and the constructor picks the title and icon glyph from the button set and image, then labels
 * the buttons and focuses one. ShowDialog blocks until a click handler ends the dialog. Each
 * handler writes _result before closing, and Show reads that field after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Input;
using Launcher.UI.Services;

namespace Launcher.UI
{
    public partial class WelrirelMessageBox : Window
    {
        private readonly MessageBoxButton _buttons;
        /// <summary>
        /// Stays MessageBoxResult.None unless a click handler sets it, so a window closed any other
        /// way returns None.
        /// </summary>
        private MessageBoxResult _result;

        private WelrirelMessageBox(
            string message,
            string? caption,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult defaultResult)
        {
            InitializeComponent();
            // Deferred to SourceInitialized, when the window first has a native handle.
            SourceInitialized += (_, _) => WindowCornerHelper.Apply(this);

            _buttons = buttons;
            MessageText.Text = message ?? "";

            ConfigureTitleAndIcon(caption, buttons, icon);
            ConfigureButtons(buttons, defaultResult);
        }

        public static MessageBoxResult Show(
            Window? owner,
            string message,
            string? caption,
            MessageBoxButton buttons,
            MessageBoxImage icon)
        {
            // A None default falls to the else branch in ConfigureButtons, so the primary button
            // gets focus.
            return Show(owner, message, caption, buttons, icon, MessageBoxResult.None);
        }

        public static MessageBoxResult Show(
            Window? owner,
            string message,
            string? caption,
            MessageBoxButton buttons,
            MessageBoxImage icon,
            MessageBoxResult defaultResult)
        {
            var messageBox = new WelrirelMessageBox(message, caption, buttons, icon, defaultResult);

            if (owner != null)
                messageBox.Owner = owner;

            // Blocks until the window closes, so _result read on the next line already holds the
            // handler's choice.
            messageBox.ShowDialog();
            return messageBox._result;
        }

        private void ConfigureTitleAndIcon(
            string? caption,
            MessageBoxButton buttons,
            MessageBoxImage icon)
        {
            // The button set wins over the icon: YesNo with MessageBoxImage.Error still gets the
            // confirmation title and "?".
            bool isConfirmation =
                buttons == MessageBoxButton.YesNo ||
                buttons == MessageBoxButton.YesNoCancel;

            if (isConfirmation)
            {
                TitleText.Text = "ПОДТВЕРЖДЕНИЕ";
                IconText.Text = "?";
                return;
            }

            if (icon == MessageBoxImage.Error)
            {
                TitleText.Text = "ОШИБКА";
                IconText.Text = "!";
                return;
            }

            if (icon == MessageBoxImage.Warning)
            {
                TitleText.Text = "ВНИМАНИЕ";
                IconText.Text = "!";
                return;
            }

            // Every other icon, including None and Question, ends here.
            TitleText.Text = "ИНФОРМАЦИЯ";
            IconText.Text = "i";
        }

        private void ConfigureButtons(
            MessageBoxButton buttons,
            MessageBoxResult defaultResult)
        {
            // Starts from a lone OK button; YesNo, YesNoCancel and OKCancel make the secondary
            // button visible, and YesNoCancel adds the cancel button.
            SecondaryButton.Visibility = Visibility.Collapsed;
            CancelButton.Visibility = buttons == MessageBoxButton.YesNoCancel
                ? Visibility.Visible
                : Visibility.Collapsed;
            PrimaryButton.Content = "OK";

            if (buttons == MessageBoxButton.YesNo || buttons == MessageBoxButton.YesNoCancel)
            {
                SecondaryButton.Visibility = Visibility.Visible;
                PrimaryButton.Content = "Да";
                SecondaryButton.Content = "Нет";
            }

            if (buttons == MessageBoxButton.OKCancel)
            {
                SecondaryButton.Visibility = Visibility.Visible;
                PrimaryButton.Content = "OK";
                SecondaryButton.Content = "Отмена";
            }

            // For example, YesNo with defaultResult No focuses the "Нет" button; any other default
            // focuses the primary one.
            if (defaultResult == MessageBoxResult.Cancel && buttons == MessageBoxButton.YesNoCancel)
            {
                CancelButton.Focus();
            }
            else if (defaultResult == MessageBoxResult.No ||
                defaultResult == MessageBoxResult.Cancel)
            {
                SecondaryButton.Focus();
            }
            else
            {
                PrimaryButton.Focus();
            }
        }

        private void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // The primary button means Yes for YesNo and YesNoCancel, and OK for every other set.
            _result = _buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
                ? MessageBoxResult.Yes
                : MessageBoxResult.OK;

            // Setting DialogResult closes the dialog, which ends ShowDialog; Show returns _result,
            // not this value.
            DialogResult = true;
        }

        private void SecondaryButton_Click(object sender, RoutedEventArgs e)
        {
            _result = _buttons is MessageBoxButton.YesNo or MessageBoxButton.YesNoCancel
                ? MessageBoxResult.No
                : MessageBoxResult.Cancel;

            DialogResult = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Gives the close cross the same result as the secondary button, so dismissing counts
            // as declining; with YesNoCancel it and the cancel button give Cancel.
            _result = _buttons == MessageBoxButton.YesNo
                ? MessageBoxResult.No
                : MessageBoxResult.Cancel;

            Close();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so the state is checked first.
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
    }
}
