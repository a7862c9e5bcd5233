/*
 * Holds one game account slot for the launcher's account list, loaded from a GameAccountProfile
 * and converted back into one by ToProfile. The name, user name, password and enabled flag are
 * bindable properties. HasCredentials and IsEmpty are computed from the user name and password, so
 * those two setters raise change notices for them. The slot number is fixed at construction and is
 * also used for the fallback name.
 */
using Launcher.Game;

namespace Launcher.UI.ViewModels;

public sealed class AccountSlotViewModel : ViewModelBase
{
    private string _name = "";
    private string _userName = "";
    private string _password = "";
    private bool _enabled;

    public int SlotNumber { get; }

    public string Name
    {
        get => _name;
        // A null name is stored as an empty string; the default name is only filled in again by
        // ToProfile.
        set => SetProperty(ref _name, value ?? "");
    }

    public string UserName
    {
        get => _userName;
        set
        {
            // HasCredentials and IsEmpty have no backing field, so they are re-announced only when
            // the value actually changed.
            if (SetProperty(ref _userName, value ?? ""))
            {
                OnPropertyChanged(nameof(HasCredentials));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public string Password
    {
        get => _password;
        set
        {
            if (SetProperty(ref _password, value ?? ""))
            {
                OnPropertyChanged(nameof(HasCredentials));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }
    }

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }

    /// <summary>
    /// Both fields must be non-blank, while IsEmpty needs both blank, so a slot with only one of
    /// them is neither.
    /// </summary>
    public bool HasCredentials =>
        !string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(Password);

    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(UserName) && string.IsNullOrWhiteSpace(Password);

    public AccountSlotViewModel(int slotNumber, GameAccountProfile profile)
    {
        // Slot numbers start at 1, because MainViewModel builds them as index + 1.
        if (slotNumber <= 0) throw new ArgumentOutOfRangeException(nameof(slotNumber));
        ArgumentNullException.ThrowIfNull(profile);

        SlotNumber = slotNumber;
        _name = string.IsNullOrWhiteSpace(profile.Name) ? $"Аккаунт {slotNumber}" : profile.Name;
        _userName = profile.UserName ?? "";
        _password = profile.Password ?? "";
        _enabled = profile.Enabled;
    }

    /// <summary>
    /// Name and user name are trimmed, but the password is saved exactly as typed. For slot 2, a
    /// blank name is saved as "Аккаунт 2".
    /// </summary>
    public GameAccountProfile ToProfile() =>
        new()
        {
            Name = string.IsNullOrWhiteSpace(Name) ? $"Аккаунт {SlotNumber}" : Name.Trim(),
            UserName = UserName.Trim(),
            Password = Password,
            Enabled = Enabled
        };
}
