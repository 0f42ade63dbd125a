/*
 * Holds the signed-in person's name, email, initials and avatar photo for binding, and lets them
 * add, change or remove that photo. LoadAsync first shows the supplied email and then refines it
 * from the profile client, fetching the photo only when the profile reports one. Clear resets
 * everything. Both photo commands go through RunAsync, which lets one action run at a time via
 * IsBusy and turns failures into a status message. The private setters raise notifications for the
 * computed properties and command states that depend on them, so these values must be changed
 * through the properties rather than the fields.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Logging;
using SimOs.Resources.Strings;
using SimOs.Services.Account;

namespace SimOs.ViewModels
{
    /// <summary>
    /// Who the signed-in user is, and their avatar.
    /// </summary>
    public sealed partial class AccountProfileViewModel : ObservableObject
    {
        private readonly IAccountProfileClient _client;
        private readonly IProfilePhotoPrompt _prompt;
        /// <summary>
        /// Optional: every log call goes through ?., so a null logger simply turns logging off.
        /// </summary>
        private readonly ILoggerAdapter? _logger;

        private string _name = string.Empty;
        private string _email = string.Empty;
        private string _initials = string.Empty;
        private ImageSource? _photo;
        /// <summary>
        /// Becomes true only after LoadAsync has read a profile successfully; LoadAsync and Clear
        /// both reset it to false.
        /// </summary>
        private bool _canEditPhoto;
        private string _statusMessage = string.Empty;
        private bool _isStatusError;
        /// <summary>
        /// Guards RunAsync against overlapping photo actions and disables both commands while set.
        /// </summary>
        private bool _isBusy;

        public AccountProfileViewModel(
            IAccountProfileClient client,
            IProfilePhotoPrompt prompt,
            ILoggerAdapter<AccountProfileViewModel>? logger)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _prompt = prompt ?? throw new ArgumentNullException(nameof(prompt));
            _logger = logger;
        }

        #region Identity

        /// <summary>
        /// The spelling the person chose, else their email address.
        /// </summary>
        public string Name
        {
            get => _name;
            private set => SetProperty(ref _name, value);
        }

        public string Email
        {
            get => _email;
            private set
            {
                // SetProperty returns true only when the value actually changed, so HasEmailLine,
                // which is computed from Email, is re-announced only then.
                if (SetProperty(ref _email, value))
                {
                    OnPropertyChanged(nameof(HasEmailLine));
                }
            }
        }

        /// <summary>
        /// Up to two letters for the avatar when there is no photo: first and last word of
        /// the name, or of the email when no name was supplied. Empty when nothing
        /// letter-like can be found.
        /// </summary>
        public string Initials
        {
            get => _initials;
            private set
            {
                if (SetProperty(ref _initials, value))
                {
                    // HasInitials and ShowsInitials are both computed from Initials, so the view
                    // must be told they may have changed too.
                    OnPropertyChanged(nameof(HasInitials));
                    OnPropertyChanged(nameof(ShowsInitials));
                }
            }
        }

        #endregion

        #region Photo

        /// <summary>
        /// The photo to draw, or <see langword="null"/> when there is none or it could
        /// not be read.
        /// </summary>
        public ImageSource? Photo
        {
            get => _photo;
            private set
            {
                if (!SetProperty(ref _photo, value))
                {
                    return;
                }

                // HasPhoto, ShowsInitials and PhotoActionText all derive from Photo, and the
                // remove command's CanExecute reads HasPhoto.
                NotifyDerived();
                ChangePhotoCommand.NotifyCanExecuteChanged();
                RemovePhotoCommand.NotifyCanExecuteChanged();
            }
        }

        /// <summary>
        /// Whether the account's photo can be edited.
        /// </summary>
        public bool CanEditPhoto
        {
            get => _canEditPhoto;
            private set
            {
                if (!SetProperty(ref _canEditPhoto, value))
                {
                    return;
                }

                // Both commands' CanExecute read CanEditPhoto, so the buttons must be re-evaluated
                // whenever it flips.
                ChangePhotoCommand.NotifyCanExecuteChanged();
                RemovePhotoCommand.NotifyCanExecuteChanged();
            }
        }

        // Derived from Photo.
        public bool HasPhoto => Photo is not null;

        /// <summary>
        /// The initials are drawn in place of the photo.
        /// </summary>
        public bool ShowsInitials => !HasPhoto && HasInitials;

        public bool HasInitials => Initials.Length > 0;

        public bool HasEmailLine => Email.Length > 0;

        public bool HasStatusMessage => StatusMessage.Length > 0;

        /// <summary>
        /// The first action on a freshly signed-in account is to add a photo, not to
        /// change one nobody has set.
        /// </summary>
        public string PhotoActionText => HasPhoto
            ? AccountStrings.Profile_ChangePhoto
            : AccountStrings.Profile_AddPhoto;

        #endregion

        #region Status

        public string StatusMessage
        {
            get => _statusMessage;
            private set
            {
                if (SetProperty(ref _statusMessage, value))
                {
                    OnPropertyChanged(nameof(HasStatusMessage));
                }
            }
        }

        public bool IsStatusError
        {
            get => _isStatusError;
            private set => SetProperty(ref _isStatusError, value);
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (!SetProperty(ref _isBusy, value))
                {
                    return;
                }

                // Re-evaluating both commands disables the buttons while an action runs and
                // enables them again afterwards.
                ChangePhotoCommand.NotifyCanExecuteChanged();
                RemovePhotoCommand.NotifyCanExecuteChanged();
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// The toolkit generates ChangePhotoCommand from this method, and CanChangePhoto gates it.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanChangePhoto))]
        private async Task ChangePhotoAsync()
        {
            await RunAsync(async cancellationToken =>
            {
                var pick = await _prompt.PickAsync(cancellationToken);
                // Any pick status other than Ok is shown as an error using the
                // ProfilePhotoLoadStatus overload of Describe.
                if (pick.Status != ProfilePhotoLoadStatus.Ok)
                {
                    SetStatus(Describe(pick.Status), isError: true);
                    return;
                }

                // An Ok pick without bytes ends quietly, with no upload and no message.
                if (pick.Jpeg is null)
                {
                    return;
                }

                var result = await _client.SetPhotoAsync(pick.Jpeg, cancellationToken);
                if (result != AccountProfileStatus.Ok)
                {
                    SetStatus(Describe(result), isError: true);
                    return;
                }

                // The photo is shown only after the server has accepted it. It is decoded from the
                // same bytes that were uploaded, so no second fetch is needed.
                Photo = ProfilePhoto.Decode(pick.Jpeg);
            });
        }

        [RelayCommand(CanExecute = nameof(CanRemovePhoto))]
        private async Task RemovePhotoAsync()
        {
            await RunAsync(async cancellationToken =>
            {
                var result = await _client.RemovePhotoAsync(cancellationToken);
                if (result != AccountProfileStatus.Ok)
                {
                    SetStatus(Describe(result), isError: true);
                    return;
                }

                // Clearing Photo flips HasPhoto, shows the initials again, switches the action
                // text to "add" and disables remove.
                Photo = null;
            });
        }

        private bool CanChangePhoto() => !IsBusy && CanEditPhoto;

        /// <summary>
        /// Removing also requires an existing photo.
        /// </summary>
        private bool CanRemovePhoto() => !IsBusy && CanEditPhoto && HasPhoto;

        #endregion

        #region Lifecycle

        /// <summary>
        /// Loads who the person is, and their photo when they have one.
        /// A profile that cannot be read leaves the supplied email showing, which is
        /// still the fullest answer available.
        /// </summary>
        public async Task LoadAsync(string? email, CancellationToken cancellationToken)
        {
            // The supplied identity is shown at once; the profile only ever refines it.
            ShowIdentity(displayName: null, email);
            // These are reset before the first await, so a previous account's photo or edit rights
            // never show while the new profile loads.
            Photo = null;
            CanEditPhoto = false;
            SetStatus(string.Empty, isError: false);

            try
            {
                var response = await _client.GetProfileAsync(cancellationToken);
                // On failure or an empty value the method returns early, leaving the email-only
                // identity in place and editing off.
                if (response.Status != AccountProfileStatus.Ok || response.Value is null)
                {
                    return;
                }

                var profile = response.Value;
                ShowIdentity(profile.DisplayName, email);
                // Editing becomes available only once a profile has actually been read.
                CanEditPhoto = true;

                if (!profile.HasPhoto)
                {
                    return;
                }

                var photo = await _client.GetPhotoAsync(cancellationToken);
                // A failed photo fetch leaves Photo null, so the initials are shown instead.
                Photo = photo.Status == AccountProfileStatus.Ok
                    ? ProfilePhoto.Decode(photo.Value!)
                    : null;
            }
            catch (Exception exception) when (
                exception is not OutOfMemoryException and not StackOverflowException and not OperationCanceledException)
            {
                // Any other exception is logged by its type name only, and the identity already
                // shown stays. Cancellation is excluded from this catch and reaches the caller.
                _logger?.LogWarning("The account profile could not be read ({0})", exception.GetType().Name);
            }
        }

        /// <summary>
        /// Forgets the person.
        /// </summary>
        public void Clear()
        {
            // Clear leaves IsBusy untouched.
            Name = string.Empty;
            Email = string.Empty;
            Initials = string.Empty;
            Photo = null;
            CanEditPhoto = false;
            SetStatus(string.Empty, isError: false);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Up to two letters: the first letter of the first word and of the last word.
        /// A single word gives one letter rather than borrowing a second one.
        /// </summary>
        internal static string InitialsOf(string? nameOrEmail)
        {
            // Example: a mailbox such as "ab.cd" before the @ has no whitespace, so it counts as
            // one word and gives "A".
            var value = nameOrEmail?.Trim() ?? string.Empty;
            var at = value.IndexOf('@', StringComparison.Ordinal);
            if (at >= 0)
            {
                // Only the mailbox before the @ counts; the domain says nothing about
                // the person.
                value = value[..at];
            }

            // A null separator splits on whitespace. Each word contributes its first letter,
            // skipping leading digits or punctuation, and words with no letter are dropped. For
            // "3rd Street" this gives 'r' and 'S', hence "RS".
            var words = value
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .Select(word => word.FirstOrDefault(char.IsLetter))
                .Where(letter => letter != default)
                .ToArray();

            // With three or more words the middle ones are ignored: "mary ann smith" gives "MS".
            return words.Length switch
            {
                0 => string.Empty,
                1 => char.ToUpper(words[0], CultureInfo.CurrentCulture).ToString(),
                _ => string.Concat(
                    char.ToUpper(words[0], CultureInfo.CurrentCulture),
                    char.ToUpper(words[^1], CultureInfo.CurrentCulture))
            };
        }

        private void ShowIdentity(string? displayName, string? email)
        {
            // The trimmed address is used both for the comparison and for display.
            var address = email?.Trim() ?? string.Empty;

            // A display name identical to the address adds nothing but a stutter.
            if (!string.IsNullOrWhiteSpace(displayName)
                && !string.Equals(displayName, address, StringComparison.OrdinalIgnoreCase))
            {
                // A distinct display name takes the main line, the address moves to the secondary
                // line, and the initials come from the name.
                Name = displayName;
                Email = address;
                Initials = InitialsOf(displayName);
                return;
            }

            // Otherwise the address becomes the main line, or the generic signed-in text when
            // there is no address. Email is emptied so the address is not shown twice, which turns
            // HasEmailLine off.
            Name = address.Length > 0 ? address : SettingsStrings.Account_SignedIn;
            Email = string.Empty;
            Initials = InitialsOf(address);
        }

        /// <summary>
        /// The size limits shown are fixed numbers formatted into localized templates. Any status
        /// not listed here maps to the unreadable-photo message.
        /// </summary>
        private static string Describe(ProfilePhotoLoadStatus status) => status switch
        {
            ProfilePhotoLoadStatus.UnsupportedType => AccountStrings.Photo_UnsupportedType,
            ProfilePhotoLoadStatus.TooLarge => string.Format(
                CultureInfo.CurrentCulture,
                AccountStrings.Photo_TooLargeFormat,
                10L),
            ProfilePhotoLoadStatus.TooSmall => string.Format(
                CultureInfo.CurrentCulture,
                AccountStrings.Photo_TooSmallFormat,
                128),
            _ => AccountStrings.Photo_Unreadable,
        };

        /// <summary>
        /// Statuses not listed here, including any new ones, fall back to the generic action-failed
        /// message.
        /// </summary>
        private static string Describe(AccountProfileStatus status)
        {
            // TooLarge/UnsupportedType reaching here mean the server refused the
            // upload; everything the local check could have caught never gets that far.
            return status switch
            {
                AccountProfileStatus.TooLarge or AccountProfileStatus.UnsupportedType
                    => AccountStrings.Photo_UploadRefused,
                AccountProfileStatus.NotAvailable => AccountStrings.Photo_NotAvailable,
                AccountProfileStatus.SignedOut => SettingsStrings.Account_SessionEnded,
                AccountProfileStatus.Suspended => SettingsStrings.Account_Suspended,
                AccountProfileStatus.ServiceUnavailable => SettingsStrings.Account_ServiceUnreachable,
                _ => SettingsStrings.Account_ActionFailed,
            };
        }

        /// <summary>
        /// Runs one photo action at a time. A call made while another is running returns at once
        /// without queuing. The status is cleared before the action starts, so a new attempt never
        /// shows an earlier error.
        /// </summary>
        private async Task RunAsync(Func<CancellationToken, Task> action)
        {
            if (IsBusy)
            {
                return;
            }

            IsBusy = true;
            SetStatus(string.Empty, isError: false);

            try
            {
                // The action receives CancellationToken.None, so nothing on this path ever
                // requests cancellation.
                await action(CancellationToken.None);
            }
            catch (OperationCanceledException)
            {
                // A cancellation ends with an empty, non-error status rather than a failure
                // message.
                SetStatus(string.Empty, isError: false);
            }
            catch (Exception exception) when (
                exception is not OutOfMemoryException and not StackOverflowException)
            {
                // Failures are logged by type name only and shown to the person as the generic
                // action-failed message.
                _logger?.LogWarning("A profile photo action failed ({0})", exception.GetType().Name);
                SetStatus(SettingsStrings.Account_ActionFailed, isError: true);
            }
            finally
            {
                // IsBusy is reset in finally, so the commands become available again even after an
                // exception.
                IsBusy = false;
            }
        }

        /// <summary>
        /// The message and the error flag are always set together; an empty message hides the
        /// status line through HasStatusMessage.
        /// </summary>
        private void SetStatus(string message, bool isError)
        {
            StatusMessage = message;
            IsStatusError = isError;
        }

        private void NotifyDerived()
        {
            OnPropertyChanged(nameof(HasPhoto));
            OnPropertyChanged(nameof(ShowsInitials));
            OnPropertyChanged(nameof(PhotoActionText));
        }

        #endregion
    }
}
