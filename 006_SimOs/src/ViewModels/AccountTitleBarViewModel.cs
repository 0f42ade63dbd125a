/*
 * Translates the account flow view model and its profile into what the title bar control needs:
 * visibility, whether to show the avatar, progress or a person icon, a label and a tooltip. It
 * subscribes to change events on both objects and re-raises all of its computed properties on any
 * change. It also starts the account's first refresh in the constructor and exposes that task.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SimOs.ViewModels
{
    /// <summary>
    /// Backend state for the title bar account control.
    /// </summary>
    public sealed class AccountTitleBarViewModel : ObservableObject
    {
        private readonly AccountBackupViewModel _account;

        public AccountTitleBarViewModel(AccountBackupViewModel account)
        {
            _account = account ?? throw new System.ArgumentNullException(nameof(account));
            _account.PropertyChanged += OnSourceChanged;
            // The profile is watched as well, because Label shows Profile.Name once the person is
            // signed in.
            _account.Profile.PropertyChanged += OnSourceChanged;

            // The refresh starts during construction; the task is kept so that callers can await
            // it or observe its faults.
            InitialRefresh = _account.OnNavigatedToAsync();
        }

        /// <summary>
        /// The first refresh of the account state.
        /// </summary>
        public Task InitialRefresh { get; }

        /// <summary>
        /// The flow this account control drives.
        /// </summary>
        public AccountBackupViewModel Account => _account;

        public AccountProfileViewModel Profile => _account.Profile;

        public bool IsVisible => _account.IsVisible;

        public bool ShowsAvatar => _account.IsSignedIn;

        public bool ShowsProgress => _account.IsSigningIn;

        /// <summary>
        /// The person icon is the fallback when the control is visible but the person is neither
        /// signed in nor signing in.
        /// </summary>
        public bool ShowsPersonIcon => IsVisible && !ShowsAvatar && !ShowsProgress;

        /// <summary>
        /// Label is empty in every state other than SignedIn and SignedOut, which hides the label
        /// in those states.
        /// </summary>
        public bool HasLabel => Label.Length > 0;

        /// <summary>
        /// The signed-in person's name, or the prompt for signing in at all.
        /// </summary>
        public string Label => _account.State switch
        {
            AccountPageState.SignedIn => _account.Profile.Name,
            AccountPageState.SignedOut => SimOs.Resources.Strings.SettingsStrings.Account_SignIn,
            _ => string.Empty,
        };

        public string ToolTip => _account.SummaryText;

        /// <summary>
        /// Any property change on either source, whatever its name, re-raises all seven computed
        /// properties rather than working out which ones are affected.
        /// </summary>
        private void OnSourceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(IsVisible));
            OnPropertyChanged(nameof(ShowsAvatar));
            OnPropertyChanged(nameof(ShowsProgress));
            OnPropertyChanged(nameof(ShowsPersonIcon));
            OnPropertyChanged(nameof(HasLabel));
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(ToolTip));
        }
    }
}
