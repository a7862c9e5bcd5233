/*
 * Exposes a PasswordBox's password as the attached Password property, which binds two-way by
 * default. Setting Attach to true subscribes to PasswordChanged so typed text flows into Password,
 * while source changes to Password are written into the box. The private IsUpdating flag marks
 * writes that came from the box, so the property callback does not assign the same text back to
 * it.
 */
using System.Windows;
using System.Windows.Controls;

namespace Launcher.UI.Behaviors;

/// <summary>
/// Привязка PasswordBox.Password к ViewModel (WPF не биндит пароль по умолчанию).
/// </summary>
public static class PasswordBoxBinding
{
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.RegisterAttached(
            "Password",
            typeof(string),
            typeof(PasswordBoxBinding),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                PasswordChanged));

    /// <summary>
    /// Without Attach set to true, edits in the box never reach the bound source; only
    /// source-to-box updates work.
    /// </summary>
    public static readonly DependencyProperty AttachProperty =
        DependencyProperty.RegisterAttached(
            "Attach",
            typeof(bool),
            typeof(PasswordBoxBinding),
            new PropertyMetadata(false, AttachChanged));

    /// <summary>
    /// True only while a write from the box to Password is in progress.
    /// </summary>
    private static readonly DependencyProperty IsUpdatingProperty =
        DependencyProperty.RegisterAttached(
            "IsUpdating",
            typeof(bool),
            typeof(PasswordBoxBinding),
            new PropertyMetadata(false));

    public static string GetPassword(DependencyObject obj) => (string)obj.GetValue(PasswordProperty);
    public static void SetPassword(DependencyObject obj, string value) => obj.SetValue(PasswordProperty, value);

    public static bool GetAttach(DependencyObject obj) => (bool)obj.GetValue(AttachProperty);
    public static void SetAttach(DependencyObject obj, bool value) => obj.SetValue(AttachProperty, value);

    private static bool GetIsUpdating(DependencyObject obj) => (bool)obj.GetValue(IsUpdatingProperty);
    private static void SetIsUpdating(DependencyObject obj, bool value) => obj.SetValue(IsUpdatingProperty, value);

    /// <summary>
    /// Removing on an old true and adding on a new true keeps at most one handler for each toggle.
    /// </summary>
    private static void AttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox pb) return;

        if ((bool)e.OldValue)
            pb.PasswordChanged -= PasswordBox_PasswordChanged;

        if ((bool)e.NewValue)
            pb.PasswordChanged += PasswordBox_PasswordChanged;
    }

    private static void PasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox pb) return;

        // The handler is detached while the box is written so setting Password does not raise back
        // into the property; it is attached again only while Attach is true, so there is at most
        // one subscription.
        pb.PasswordChanged -= PasswordBox_PasswordChanged;

        if (!GetIsUpdating(pb))
            pb.Password = e.NewValue as string ?? "";

        if (GetAttach(pb))
            pb.PasswordChanged += PasswordBox_PasswordChanged;
    }

    private static void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not PasswordBox pb) return;
        // The flag brackets the write so PasswordChanged skips copying the text back into the box.
        SetIsUpdating(pb, true);
        SetPassword(pb, pb.Password);
        SetIsUpdating(pb, false);
    }
}
