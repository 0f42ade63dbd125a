/*
 * Combines the feature switches, the Safe Mode flag, the service's availability answers and the
 * account session into one page state, then derives the card's visibility flags, summary line and
 * command enablement from it. ReadServiceAsync gathers the answers in a fixed order and hands off
 * to ApplyStateAsync, which maps the session's status onto the page and loads the profile,
 * last-backup and usage lines. Every command runs through RunAsync, which allows one action at a
 * time and turns exceptions into a status message. Session and feature events can arrive on other
 * threads, so their handlers marshal back to the synchronization context captured at construction
 * before touching bound properties.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using SimOs.Core.Diagnostics;
using SimOs.Services;
using SimOs.Services.Account;
using SimOs.Core.Network;
using SimOs.Services.Backup;
using SimOs.Core.Logging;
using SimOs.Helpers;
using SimOs.Resources.Strings;
using Wpf.Ui.Abstractions.Controls;

namespace SimOs.ViewModels;

/// <summary>
/// Drives the Settings &gt; Account page.
///
/// The account, backup and data statement share one card, so the page is one state machine.
/// The service's answers ARE the state: there is no global connected/online switch to consult.
///
/// A suspended account, a stopped service and a silent sign-out end in distinct,
/// plain-language states rather than an error with a stack trace.
/// </summary>
public sealed partial class AccountBackupViewModel : ViewModelBase
{
	/// <summary>
	/// Caps how many failed items ShowBackupSummary names. For example, 5 failures list 3 names,
	/// then one line reporting the remaining 2.
	/// </summary>
	private const int MaxListedFailures = 3;

	private readonly IAccountSession _session;
	private readonly IIxtadorServiceStatus _serviceStatus;
	private readonly IBackupRunner _runner;
	private readonly IRestoreService _restore;
	private readonly IBackupApiClient _client;
	private readonly BackupStateStore _store;
	private readonly IAccountHandoff _handoff;
	private readonly IRestorePickerPrompt _picker;
	private readonly SafeModeState _safeMode;
	private readonly Func<Uri> _serviceAddress;
	private readonly OnlineFeatures _features;
	private readonly Action<Uri> _openInBrowser;
	private readonly SynchronizationContext? _context;
	private readonly ILoggerAdapter? _logger;
	/// <summary>
	/// Cached answer from the last service check. It starts as Unavailable, so ApplyStateAsync
	/// shows the Unavailable card until ReadServiceAsync has asked the service at least once.
	/// </summary>
	private IxtadorServiceAvailability _availability = IxtadorServiceAvailability.Unavailable;
	/// <summary>
	/// Makes _session.InitializeAsync run at most once for this view model, however many refreshes
	/// follow.
	/// </summary>
	private bool _sessionInitialized;
	/// <summary>
	/// True while RefreshAsync runs. _features.RefreshAsync can raise a Switches change mid-read,
	/// and this flag makes OnFeaturesChanged only repaint instead of starting a second read.
	/// </summary>
	private bool _refreshing;
	/// <summary>
	/// Source for the sign-in in flight, kept so CancelSignIn can reach it. It is null when no
	/// sign-in is running.
	/// </summary>
	private CancellationTokenSource? _signInCancellation;

	/// <summary>
	/// Injection constructor. The base address is resolved from options on every call rather than
	/// once, and links open in the system browser.
	/// </summary>
	public AccountBackupViewModel(
		IAccountSession session,
		AccountProfileViewModel profile,
		IIxtadorServiceStatus serviceStatus,
		OnlineFeatures features,
		IBackupRunner runner,
		IRestoreService restore,
		IBackupApiClient client,
		BackupStateStore store,
		IAccountHandoff handoff,
		IRestorePickerPrompt picker,
		SafeModeState safeMode,
		IOptions<IxtadorServicesOptions> options,
		ILoggerAdapter<AccountBackupViewModel> logger)
		: this(
			session, profile, serviceStatus, runner, restore, client, store, handoff, picker, safeMode,
			() => options.Value.ResolveBaseUrl(), features, OpenInSystemBrowser, logger)
	{
	}

	/// <summary>
	/// Lets the address and the browser launcher be supplied as delegates. It captures the
	/// constructing thread's SynchronizationContext and subscribes to session and feature changes;
	/// this class never unsubscribes.
	/// </summary>
	internal AccountBackupViewModel(
		IAccountSession session,
		AccountProfileViewModel profile,
		IIxtadorServiceStatus serviceStatus,
		IBackupRunner runner,
		IRestoreService restore,
		IBackupApiClient client,
		BackupStateStore store,
		IAccountHandoff handoff,
		IRestorePickerPrompt picker,
		SafeModeState safeMode,
		Func<Uri> serviceAddress,
		OnlineFeatures features,
		Action<Uri> openInBrowser,
		ILoggerAdapter? logger)
	{
		_session = session ?? throw new ArgumentNullException(nameof(session));
		Profile = profile ?? throw new ArgumentNullException(nameof(profile));
		_serviceStatus = serviceStatus ?? throw new ArgumentNullException(nameof(serviceStatus));
		_runner = runner ?? throw new ArgumentNullException(nameof(runner));
		_restore = restore ?? throw new ArgumentNullException(nameof(restore));
		_client = client ?? throw new ArgumentNullException(nameof(client));
		_store = store ?? throw new ArgumentNullException(nameof(store));
		_handoff = handoff ?? throw new ArgumentNullException(nameof(handoff));
		_picker = picker ?? throw new ArgumentNullException(nameof(picker));
		_safeMode = safeMode ?? throw new ArgumentNullException(nameof(safeMode));
		_serviceAddress = serviceAddress ?? throw new ArgumentNullException(nameof(serviceAddress));
		_features = features ?? throw new ArgumentNullException(nameof(features));
		_openInBrowser = openInBrowser ?? throw new ArgumentNullException(nameof(openInBrowser));
		_logger = logger;
		// If this is null, the event handlers run ApplyStateAsync inline on whichever thread
		// raised the event.
		_context = SynchronizationContext.Current;

		_session.StateChanged += OnSessionStateChanged;
		_features.PropertyChanged += OnFeaturesChanged;
	}

	/// <summary>
	/// The single page state. Every derived flag and SummaryText is re-raised with it, and the
	/// generated OnStateChanged hook re-evaluates all commands.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsVisible))]
	[NotifyPropertyChangedFor(nameof(IsSafeMode))]
	[NotifyPropertyChangedFor(nameof(IsUnavailable))]
	[NotifyPropertyChangedFor(nameof(IsSignedOut))]
	[NotifyPropertyChangedFor(nameof(IsSigningIn))]
	[NotifyPropertyChangedFor(nameof(IsSignedIn))]
	[NotifyPropertyChangedFor(nameof(ShowDataStatement))]
	[NotifyPropertyChangedFor(nameof(IsBackupSectionShown))]
	[NotifyPropertyChangedFor(nameof(SummaryText))]
	public partial AccountPageState State { get; private set; } = AccountPageState.Hidden;

	/// <summary>The signed-in account's profile.</summary>
	public AccountProfileViewModel Profile { get; }

	/// <summary>
	/// Filled by ApplyStateAsync and empty unless the session is signed in.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(SummaryText))]
	public partial string SignedInText { get; private set; } = string.Empty;

	/// <summary>
	/// Hidden and SignedOut both fall to the default arm, so the signed-out wording also changes
	/// with the backup switch.
	/// </summary>
	public string SummaryText => State switch
	{
		AccountPageState.SafeMode => SettingsStrings.Account_SafeMode,
		AccountPageState.Unavailable => SettingsStrings.Account_Unavailable,
		AccountPageState.SigningIn => SettingsStrings.Account_SigningIn,
		AccountPageState.SignedIn => SignedInText,
		_ => SignedOutDescription,
	};

	[ObservableProperty]
	public partial string LastBackupText { get; private set; } = string.Empty;

	[ObservableProperty]
	public partial string UsageText { get; private set; } = string.Empty;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(HasStatusMessage))]
	public partial string StatusMessage { get; private set; } = string.Empty;

	/// <summary>
	/// SetStatus always writes this together with StatusMessage, so the two never describe
	/// different messages.
	/// </summary>
	[ObservableProperty]
	public partial bool IsStatusError { get; private set; }

	/// <summary>
	/// Guards RunAsync against overlapping actions. Each change re-runs every CanExecute through
	/// OnIsBusyChanged.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(IsIdle))]
	public partial bool IsBusy { get; private set; }

	/// <summary>
	/// Set when the service reports backup as unavailable.
	/// </summary>
	[ObservableProperty]
	public partial bool IsBackupUnavailable { get; private set; }

	public string BackupUnavailableText => SettingsStrings.Account_BackupUnavailable;

	/// <summary>
	/// A declaration of what leaves the device, shown next to the account's actions.
	/// </summary>
	public string DataStatement => SettingsStrings.Account_DataStatement;

	public bool IsVisible => State != AccountPageState.Hidden;

	public bool IsSafeMode => State == AccountPageState.SafeMode;

	public bool IsUnavailable => State == AccountPageState.Unavailable;

	public bool IsSignedOut => State == AccountPageState.SignedOut;

	public bool IsSigningIn => State == AccountPageState.SigningIn;

	public bool IsSignedIn => State == AccountPageState.SignedIn;

	/// <summary>
	/// The statement only shows with backup switched on and in a state where the account can be
	/// used or joined. Hidden, SafeMode and Unavailable leave it off.
	/// </summary>
	public bool ShowDataStatement
	{
		get
		{
			if (!IsBackupShown)
			{
				return false;
			}
			return State switch
			{
				AccountPageState.SignedOut or AccountPageState.SigningIn or AccountPageState.SignedIn => true,
				_ => false,
			};
		}
	}

	/// <summary>Whether the service enables the Backup capability.</summary>
	public bool IsBackupShown => _features.IsBackupOn;

	public bool IsBackupSectionShown => IsSignedIn && IsBackupShown;

	public string SignedOutDescription => IsBackupShown
		? SettingsStrings.Account_SignedOut_Description
		: SettingsStrings.Account_SignedOut_Description_AccountOnly;

	public bool HasStatusMessage => StatusMessage.Length > 0;

	public bool IsIdle => !IsBusy;

	/// <summary>Reads the state the moment the Account page is opened.</summary>
	public override async Task OnNavigatedToAsync()
	{
		// Read failures are logged by exception type only and land in Unavailable, so the page
		// offers Retry instead of keeping a stale state.
		try
		{
			await RefreshAsync(CancellationToken.None);
		}
		catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
		{
			_logger?.LogWarning("The Account page could not read the account state ({0})", exception.GetType().Name);
			State = AccountPageState.Unavailable;
		}
	}

	/// <summary>
	/// Shared by navigation and Retry. The finally clears _refreshing even when the read throws, so
	/// later switch changes start reads again.
	/// </summary>
	public async Task RefreshAsync(CancellationToken cancellationToken)
	{
		_refreshing = true;
		try
		{
			await ReadServiceAsync(cancellationToken);
		}
		finally
		{
			_refreshing = false;
		}
	}

	private async Task ReadServiceAsync(CancellationToken cancellationToken)
	{
		// Order matters: account switch off means Hidden, then Safe Mode, and only after that is
		// the service contacted.
		await _features.RefreshAsync(cancellationToken);
		if (!_features.IsAccountOn)
		{
			State = AccountPageState.Hidden;
			return;
		}

		if (_safeMode.IsActive)
		{
			State = AccountPageState.SafeMode;
			return;
		}

		_availability = await _serviceStatus.GetAsync(cancellationToken);

		// Short-circuiting asks for backup availability only when the service is Open and backup
		// is switched on; in every other case the flag resets to false.
		IsBackupUnavailable = _availability is IxtadorServiceAvailability.Open
			&& IsBackupShown
			&& await _serviceStatus.GetBackupAsync(cancellationToken)
				is IxtadorBackupAvailability.Unavailable;

		// A closed service skips the session start-up; any other answer starts it once.
		if (_availability != IxtadorServiceAvailability.Closed && !_sessionInitialized)
		{
			// The flag is set before the await, so a read that overlaps the initialization does
			// not start it again. If InitializeAsync throws, it is not retried.
			_sessionInitialized = true;
			await _session.InitializeAsync(cancellationToken);
		}
		await ApplyStateAsync(cancellationToken);
	}

	#region Commands

	[RelayCommand(CanExecute = nameof(CanSignIn))]
	private Task SignInAsync()
	{
		// The linked source lets CancelSignIn stop only the session's sign-in call.
		// ApplyStateAsync afterwards still gets the outer token.
		return RunAsync(async cancellationToken =>
		{
			using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
			_signInCancellation = cancellation;
			try
			{
				// If cancelling surfaces as OperationCanceledException, RunAsync clears the status
				// rather than reporting an error.
				AccountState result = await _session.SignInAsync(cancellation.Token);
				await ApplyStateAsync(cancellationToken);
				// Runs after ApplyStateAsync so the page already shows SignedOut when the reason
				// message appears.
				ReportSignOutReason(result);
			}
			finally
			{
				// Cleared before the using block disposes the source, so CancelSignIn stops seeing
				// it once the sign-in ends.
				_signInCancellation = null;
			}
		});
	}

	/// <summary>
	/// IsBusy is not checked here, because the sign-in itself holds IsBusy while it waits for the
	/// user.
	/// </summary>
	[RelayCommand(CanExecute = nameof(CanCancelSignIn))]
	private void CancelSignIn()
	{
		_signInCancellation?.Cancel();
	}

	[RelayCommand(CanExecute = nameof(CanUseAccount))]
	private Task SignOutAsync()
	{
		return RunAsync(async cancellationToken =>
		{
			// The page is repainted from the session's state after signing out rather than assumed
			// to be SignedOut.
			await _session.SignOutAsync();
			await ApplyStateAsync(cancellationToken);
		});
	}

	[RelayCommand(CanExecute = nameof(CanUseBackup))]
	private Task BackUpNowAsync()
	{
		return RunAsync(async cancellationToken =>
		{
			// The running message stays until ShowBackupSummary replaces it. The last-backup line
			// and usage are then reread so they reflect this run.
			SetStatus(SettingsStrings.Account_Backup_Running, false);
			BackupRunSummary summary = await _runner.BackUpNowAsync(cancellationToken);
			ShowBackupSummary(summary);
			RefreshLastBackup();
			await LoadUsageAsync(cancellationToken);
		});
	}

	[RelayCommand(CanExecute = nameof(CanUseBackup))]
	private Task RestoreAsync()
	{
		return RunAsync(async cancellationToken =>
		{
			SetStatus(SettingsStrings.Account_Restore_Running, false);
			RestoreListing listing = await _restore.ListAsync(cancellationToken);
			// Outcomes are checked in order: Safe Mode, suspended, then any failure or a
			// signed-out status. Only a clean listing reaches the picker.
			if (listing.Status == RestoreRunStatus.SafeMode)
			{
				// Defensive only: the backup commands are disabled while Safe Mode is on.
				SetStatus(SharingStrings.Restore_SafeMode, true);
				return;
			}

			if (listing.Status == RestoreRunStatus.Suspended)
			{
				SetStatus(SettingsStrings.Account_Suspended, true);
				return;
			}

			if (listing.Failure is not null || listing.Status == RestoreRunStatus.SignedOut)
			{
				// A signed-out listing with no failure attached is described as
				// BackupError.SignedOut with an unknown limit.
				string reason = BackupMessages.Describe(
					listing.Failure?.Error ?? BackupError.SignedOut,
					listing.Failure?.Limit ?? BackupQuotaLimit.Unknown);
				SetStatus(string.Format(CultureInfo.CurrentCulture, SharingStrings.Restore_ListFailedFormat, reason), true);
				return;
			}

			SetStatus(string.Empty, false);
			await _picker.ShowAsync(new RestorePickerViewModel(_restore, listing.Documents), cancellationToken);
		});
	}

	[RelayCommand(CanExecute = nameof(CanUseAccount))]
	private void ManageAccount()
	{
		// Resolved as a relative Uri, "account" replaces the last segment of the base path unless
		// that path ends with '/'.
		OpenInBrowser(new Uri(_serviceAddress(), "account"));
	}

	[RelayCommand]
	private void OpenPrivacyPage()
	{
		// The address comes from a resource string; if it is not an absolute URI, the command does
		// nothing.
		if (Uri.TryCreate(SettingsStrings.Account_PrivacyUrl, UriKind.Absolute, out Uri? uri))
		{
			OpenInBrowser(uri);
		}
	}

	[RelayCommand(CanExecute = nameof(CanUseAccount))]
	private Task AddPasskeyAsync()
	{
		return RunAsync(async cancellationToken =>
		{
			AddPasskeyResult result = await _handoff.OpenAddPasskeyAsync(cancellationToken);
			// Any result not matched here leaves the status empty, as RunAsync cleared it.
			switch (result)
			{
				case AddPasskeyResult.SignedOut:
					// The service is answering, so this does not fall through to ServiceUnavailable.
					SetStatus(SettingsStrings.Account_SessionEnded, true);
					// Only this case repaints the page, because the session has ended. The other
					// failures leave the state untouched.
					await ApplyStateAsync(cancellationToken);
					break;
				case AddPasskeyResult.ServiceUnavailable:
					SetStatus(SettingsStrings.Account_ServiceUnreachable, true);
					break;
				case AddPasskeyResult.Suspended:
					SetStatus(SettingsStrings.Account_Suspended, true);
					break;
				case AddPasskeyResult.Failed:
					SetStatus(SettingsStrings.Account_ActionFailed, true);
					break;
			}
		});
	}

	[RelayCommand(CanExecute = nameof(CanRetry))]
	private Task RetryAsync()
	{
		// Running inside RunAsync means a failed retry shows a status message rather than being
		// set to Unavailable as OnNavigatedToAsync does.
		return RunAsync(cancellationToken => RefreshAsync(cancellationToken));
	}

	#endregion

	/// <summary>
	/// Reasons without a message map to an empty string, which ReportSignOutReason takes as "show
	/// nothing".
	/// </summary>
	private static string DescribeSignOut(AccountSignOutReason reason) => reason switch
	{
		AccountSignOutReason.SessionEnded => SettingsStrings.Account_SessionEnded,
		AccountSignOutReason.SignInRefused => SettingsStrings.Account_SignInRefused,
		AccountSignOutReason.SignInFailed => SettingsStrings.Account_SignInFailed,
		AccountSignOutReason.ServiceUnavailable => SettingsStrings.Account_ServiceUnreachable,
		_ => string.Empty,
	};

	private static void OpenInSystemBrowser(Uri uri)
	{
		// UseShellExecute hands the address to the operating system shell to open. The using
		// disposes whatever process handle Process.Start returns, which may be null.
		var startInfo = new ProcessStartInfo(uri.AbsoluteUri)
		{
			UseShellExecute = true,
		};
		using Process? process = Process.Start(startInfo);
	}

	/// <summary>
	/// These predicates read IsBusy, State and the backup flags. Any change to those must be
	/// followed by NotifyCommands, which the partial hooks and OnFeaturesChanged do.
	/// </summary>
	private bool CanSignIn()
	{
		return !IsBusy && State == AccountPageState.SignedOut;
	}

	private bool CanCancelSignIn()
	{
		return State == AccountPageState.SigningIn;
	}

	private bool CanUseAccount()
	{
		return !IsBusy && State == AccountPageState.SignedIn;
	}

	private bool CanUseBackup()
	{
		// On top of a usable account, backup commands need the switch on and no unavailable report
		// from the service.
		return CanUseAccount() && IsBackupShown && !IsBackupUnavailable;
	}

	private bool CanRetry()
	{
		return !IsBusy && State == AccountPageState.Unavailable;
	}

	/// <summary>
	/// All eight commands are raised together because their predicates share inputs.
	/// </summary>
	private void NotifyCommands()
	{
		SignInCommand.NotifyCanExecuteChanged();
		CancelSignInCommand.NotifyCanExecuteChanged();
		SignOutCommand.NotifyCanExecuteChanged();
		BackUpNowCommand.NotifyCanExecuteChanged();
		RestoreCommand.NotifyCanExecuteChanged();
		ManageAccountCommand.NotifyCanExecuteChanged();
		AddPasskeyCommand.NotifyCanExecuteChanged();
		RetryCommand.NotifyCanExecuteChanged();
	}

	private void SetStatus(string message, bool isError)
	{
		StatusMessage = message;
		IsStatusError = isError;
	}

	private void OpenInBrowser(Uri uri)
	{
		try
		{
			_openInBrowser(uri);
		}
		catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
		{
			_logger?.LogWarning("The browser could not be opened for the Account page ({0})", exception.GetType().Name);
			SetStatus(SettingsStrings.Account_BrowserFailed, true);
		}
	}

	/// <summary>
	/// A call made while another action runs is dropped, not queued. The status is cleared first,
	/// so anything the action sets stays visible afterwards.
	/// </summary>
	private async Task RunAsync(Func<CancellationToken, Task> action)
	{
		if (IsBusy)
		{
			return;
		}

		IsBusy = true;
		SetStatus(string.Empty, false);
		try
		{
			// Actions get CancellationToken.None, so only sign-in can be cancelled, through its
			// own linked source.
			await action(CancellationToken.None);
		}
		catch (OperationCanceledException)
		{
			// Cancelling the browser handoff is not an error.
			SetStatus(string.Empty, false);
		}
		catch (AccountTokenException exception)
		{
			// Logged with the exception's Failure value and shown to the user as the service being
			// unreachable.
			_logger?.LogWarning("An account action could not reach the service ({0})", exception.Failure);
			SetStatus(SettingsStrings.Account_ServiceUnreachable, true);
		}
		catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
		{
			_logger?.LogWarning("An account action failed ({0})", exception.GetType().Name);
			SetStatus(SettingsStrings.Account_ActionFailed, true);
		}
		finally
		{
			// Reset in finally so a failing action cannot leave every command disabled.
			IsBusy = false;
		}
	}

	/// <summary>
	/// Starts a repaint without awaiting it. It runs inline when no context was captured or when
	/// already on it, and is posted to the captured context otherwise.
	/// </summary>
	private void OnSessionStateChanged(object? sender, EventArgs e)
	{
		if (_context is null || SynchronizationContext.Current == _context)
		{
			_ = ApplyStateAsync(CancellationToken.None);
			return;
		}

		_context.Post(_ =>
		{
			_ = ApplyStateAsync(CancellationToken.None);
		}, null);
	}

	/// <summary>
	/// Only a change to Switches matters. The handler re-posts itself to the captured context
	/// before raising any bound property.
	/// </summary>
	private void OnFeaturesChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(OnlineFeatures.Switches))
		{
			return;
		}

		// A newly-loaded switch set must repaint the toggle-dependent rows (Backup here). A change
		// arriving during a refresh just notifies; anything else reads again.
		if (_context is not null && SynchronizationContext.Current != _context)
		{
			_context.Post(_ => OnFeaturesChanged(sender, e), null);
			return;
		}

		// These properties read _features directly, so they must be raised by hand; the generated
		// notifications only follow State and the backing properties.
		OnPropertyChanged(nameof(IsBackupShown));
		OnPropertyChanged(nameof(SignedOutDescription));
		OnPropertyChanged(nameof(ShowDataStatement));
		OnPropertyChanged(nameof(IsBackupSectionShown));
		OnPropertyChanged(nameof(SummaryText));
		NotifyCommands();
		if (_refreshing)
		{
			return;
		}

		// Outside a refresh, a new switch set triggers a full read. OnNavigatedToAsync catches its
		// own failures, so this call is not awaited.
		_ = OnNavigatedToAsync();
	}

	/// <summary>
	/// Repeats the Hidden and Safe Mode checks because it also runs from session events and
	/// commands without a fresh read. It uses the cached _availability instead of asking the
	/// service again.
	/// </summary>
	private async Task ApplyStateAsync(CancellationToken cancellationToken)
	{
		if (!_features.IsAccountOn)
		{
			State = AccountPageState.Hidden;
			return;
		}

		if (_safeMode.IsActive)
		{
			State = AccountPageState.SafeMode;
			return;
		}

		if (_availability != IxtadorServiceAvailability.Open)
		{
			State = AccountPageState.Unavailable;
			return;
		}

		AccountState account = _session.State;
		// Written before State so the SummaryText notification raised by the State change already
		// sees the new text. A blank email uses the plain signed-in wording; otherwise the email
		// is formatted in.
		SignedInText = account.Status == AccountStatus.SignedIn
			? string.IsNullOrWhiteSpace(account.Email)
				? SettingsStrings.Account_SignedIn
				: string.Format(CultureInfo.CurrentCulture, SettingsStrings.Account_SignedInFormat, account.Email)
			: string.Empty;
		// Any status other than SignedIn and SigningIn maps to SignedOut.
		State = account.Status switch
		{
			AccountStatus.SignedIn => AccountPageState.SignedIn,
			AccountStatus.SigningIn => AccountPageState.SigningIn,
			_ => AccountPageState.SignedOut,
		};

		if (account.Status == AccountStatus.SignedIn)
		{
			await Profile.LoadAsync(account.Email, cancellationToken);
		}
		else
		{
			Profile.Clear();
		}

		// Leaving the signed-in state or switching backup off blanks both backup lines, so no
		// figures from an earlier account remain.
		if (account.Status == AccountStatus.SignedIn && IsBackupShown)
		{
			RefreshLastBackup();
			await LoadUsageAsync(cancellationToken);
		}
		else
		{
			LastBackupText = string.Empty;
			UsageText = string.Empty;
		}
	}

	/// <summary>
	/// Only a signed-out result with a describable reason sets a message; a successful sign-in
	/// leaves the status empty.
	/// </summary>
	private void ReportSignOutReason(AccountState result)
	{
		if (result.Status == AccountStatus.SignedOut)
		{
			string reason = DescribeSignOut(result.Reason);
			if (!string.IsNullOrEmpty(reason))
			{
				SetStatus(reason, true);
			}
		}
	}

	/// <summary>
	/// With no account id, the line is blank. Otherwise the per-account local store supplies the
	/// last run. For example, a run with 2 failures shows the local "g" time, then " · " and the
	/// failure text filled with 2.
	/// </summary>
	private void RefreshLastBackup()
	{
		if (_session.State.AccountId is not Guid accountId)
		{
			LastBackupText = string.Empty;
			return;
		}

		BackupLastRun? last = _store.Load(accountId).LastRun;
		if (last is null)
		{
			LastBackupText = SettingsStrings.Account_LastBackup_None;
			return;
		}

		string when = string.Format(
			CultureInfo.CurrentCulture,
			SettingsStrings.Account_LastBackup_Format,
			last.At.ToLocalTime().ToString("g", CultureInfo.CurrentCulture));
		LastBackupText = last.Failed > 0
			? when + " · " + string.Format(CultureInfo.CurrentCulture, SettingsStrings.Account_LastBackup_FailedFormat, last.Failed)
			: when;
	}

	/// <summary>
	/// If the response carries no value, the usage line is blank. Otherwise the format receives
	/// documents used, the document limit, and then the used and limit byte counts, rendered with
	/// the Binary system in Storage mode.
	/// </summary>
	private async Task LoadUsageAsync(CancellationToken cancellationToken)
	{
		BackupResponse<BackupUsage> response = await _client.GetUsageAsync(cancellationToken);
		BackupUsage? usage = response.Value;
		UsageText = usage is null
			? string.Empty
			: string.Format(
				CultureInfo.CurrentCulture,
				SettingsStrings.Account_Usage_Format,
				usage.Documents.Used,
				usage.Documents.Limit,
				ByteSizeHelper.ToString(usage.CurrentBytes.Used, SimOs.Models.Enums.ByteSizeSystem.Binary, SimOs.Models.Enums.ByteSizeMode.Storage),
				ByteSizeHelper.ToString(usage.CurrentBytes.Limit, SimOs.Models.Enums.ByteSizeSystem.Binary, SimOs.Models.Enums.ByteSizeMode.Storage));
	}

	/// <summary>
	/// Run-level statuses end with their own error message. Otherwise the message reports counts
	/// and lists failed items. For example, 10 backed up and 5 failed gives the result line, 3 item
	/// lines and one line for 2 more, flagged as an error. With 0 failures, the no-failures format
	/// is used and it is not an error.
	/// </summary>
	private void ShowBackupSummary(BackupRunSummary summary)
	{
		switch (summary.Status)
		{
			case BackupRunStatus.SafeMode:
				SetStatus(SettingsStrings.Account_Backup_SafeMode, true);
				return;
			case BackupRunStatus.SignedOut:
				SetStatus(SettingsStrings.Account_Backup_SignedOut, true);
				return;
			case BackupRunStatus.AlreadyRunning:
				SetStatus(SettingsStrings.Account_Backup_AlreadyRunning, true);
				return;
			case BackupRunStatus.Suspended:
				SetStatus(SettingsStrings.Account_Suspended, true);
				return;
		}

		string message = summary.Failed > 0
			? string.Format(CultureInfo.CurrentCulture, SettingsStrings.Account_Backup_ResultFormat, summary.BackedUp, summary.Failed)
			: string.Format(CultureInfo.CurrentCulture, SettingsStrings.Account_Backup_ResultNoFailuresFormat, summary.BackedUp);

		BackupItemResult[] failures = summary.Items.Where(item => item.Status == BackupItemStatus.Failed).ToArray();
		foreach (BackupItemResult failure in failures.Take(MaxListedFailures))
		{
			message += Environment.NewLine + string.Format(
				CultureInfo.CurrentCulture,
				SettingsStrings.Account_Backup_FailedItemFormat,
				failure.Name,
				BackupMessages.Describe(failure));
		}

		if (failures.Length > MaxListedFailures)
		{
			message += Environment.NewLine + string.Format(
				CultureInfo.CurrentCulture,
				SettingsStrings.Account_Backup_MoreFailuresFormat,
				failures.Length - MaxListedFailures);
		}

		SetStatus(message, failures.Length > 0);
	}

	/// <summary>
	/// Generated hooks that the toolkit calls after each value changes. Each one keeps command
	/// enablement in step with its input.
	/// </summary>
	partial void OnStateChanged(AccountPageState value) => NotifyCommands();

	partial void OnIsBackupUnavailableChanged(bool value) => NotifyCommands();

	partial void OnIsBusyChanged(bool value) => NotifyCommands();
}
