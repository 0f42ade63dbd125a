/*
 * Backs one wheel row of an expo booth panel. It copies the wheel's telemetry feed, the booth
 * control's clips, layouts, loop and participation state, and the wheel's LED profiles, colorways
 * and brightness into bindable properties, and turns operator edits of those properties into
 * commands. Outside refreshes come in through the constructor, RefreshFromFeed and Attach; they
 * raise _followingTheFeed so the change handlers do not send the incoming values back as commands.
 * LED state uses the same pattern with _loadingProfiles, which stops TriggerApply and the
 * brightness handler while lists and selections are filled. A third flag, _scrubbing, keeps feed
 * updates off the position slider between BeginScrub and EndScrub.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Core.Expo;
using SimOs.Core.GameTelemetry.Feeds;
using SimOs.Core.Led.Palettes;
using SimOs.Core.Led.Profiles;
using SimOs.Models.Data.Commands.Led;
using SimOs.Resources.Strings;
using ExpoRecordingLibrary = SimOs.Core.Expo.ExpoRecordingLibrary;

namespace SimOs.ViewModels;

public sealed partial class ExpoWheelViewModel : ObservableObject
{
    /// <summary>
    /// Colorway name that ResolveDefaultColorway prefers when the target's palette id is missing or
    /// not in the list; matched with ordinal string equality.
    /// </summary>
    private const string ThermalName = "Thermal Shift";

    /// <summary>
    /// Every key this row was listed under, compared ignoring case. The constructor and Attach add
    /// keys and nothing removes them, so WasListedAs stays true for earlier keys.
    /// </summary>
    private readonly HashSet<string> _keys;
    private readonly IDeviceLedProfileSelector _ledProfileSelector;
    private readonly IExpoDashboardThumbnailSource _thumbnails;
    private readonly IExpoBoothControl _control;
    private readonly SimOs.Core.Led.IDeviceLedControl _ledControl;
    /// <summary>
    /// Replaced by Attach. All feed, adapter and layout reads go through it, so they always use the
    /// most recently attached wheel.
    /// </summary>
    private ExpoWheelState _wheel;
    /// <summary>
    /// Cached so Attach can tell whether the model or LED map changed before it overwrites them.
    /// </summary>
    private string _model;
    private string _ledMapKey;
    /// <summary>
    /// True while this class writes feed or control state into properties; the change handlers
    /// check it and skip sending commands. Callers save and restore the previous value, so a nested
    /// guarded section does not clear it early.
    /// </summary>
    private bool _followingTheFeed;
    /// <summary>
    /// Same role for LED state: while true, TriggerApply, the brightness handler and option picks
    /// send nothing.
    /// </summary>
    private bool _loadingProfiles;
    /// <summary>
    /// Set between BeginScrub and EndScrub. During that time RefreshFromFeed leaves PositionSeconds
    /// alone and its change handler does not seek.
    /// </summary>
    private bool _scrubbing;

    [ObservableProperty] private string _clipName = string.Empty;
    [ObservableProperty] private string _clipHint = string.Empty;
    [ObservableProperty] private string _rotationText = string.Empty;
    /// <summary>
    /// Star widths of the rotation progress bar. UpdateHints keeps the two summing to one, and the
    /// bar starts empty.
    /// </summary>
    [ObservableProperty] private GridLength _rotationElapsed = new(0, GridUnitType.Star);
    [ObservableProperty] private GridLength _rotationRemaining = new(1, GridUnitType.Star);
    [ObservableProperty] private bool _isLooping;
    [ObservableProperty] private string _layoutName = string.Empty;
    [ObservableProperty] private ExpoLayoutOption? _selectedLayout;
    [ObservableProperty] private double _positionSeconds;
    [ObservableProperty] private double _durationSeconds;
    [ObservableProperty] private bool _isRunning;
    /// <summary>
    /// IsOperable depends on this and IsParticipating, so a change to either re-raises it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOperable))] private bool _isConnected = true;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOperable))] private bool _isParticipating = true;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private string _statusTime = string.Empty;
    [ObservableProperty] private string _positionText = FormatClock(0);
    [ObservableProperty] private string _durationText = string.Empty;
    [ObservableProperty] private ImageSource? _thumbnail;
    [ObservableProperty] private bool _isProfilePickerExpanded;
    /// <summary>
    /// UsesAdvancedProfile is its inverse, so both are notified together.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UsesAdvancedProfile))]
    private bool _usesBasicProfile;
    [ObservableProperty] private LedProfile? _selectedProfile;
    [ObservableProperty] private LedPalette? _selectedColorway;
    [ObservableProperty] private ExpoLedProfileOption? _selectedProfileOption;
    [ObservableProperty] private string _profileSectionLabel = string.Empty;
    [ObservableProperty] private string _profileCountText = string.Empty;
    [ObservableProperty] private double _brightnessPercent;
    [ObservableProperty] private string _brightnessText = string.Empty;

    public ExpoWheelViewModel(
        ExpoWheelState wheel,
        IDeviceLedProfileSelector ledProfileSelector,
        IExpoDashboardThumbnailSource thumbnails,
        IExpoBoothControl? control = null,
        SimOs.Core.Led.IDeviceLedControl? ledControl = null)
    {
        _keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Clips = [];
        Layouts = [];
        AvailableProfiles = [];
        AvailableColorways = [];
        ProfileOptions = [];
        _wheel = wheel ?? throw new ArgumentNullException(nameof(wheel));
        _keys.Add(wheel.Key);
        _model = wheel.Model;
        _ledMapKey = wheel.LedMapKey;
        _ledProfileSelector = ledProfileSelector ?? throw new ArgumentNullException(nameof(ledProfileSelector));
        _thumbnails = thumbnails ?? throw new ArgumentNullException(nameof(thumbnails));
        // Missing controls fall back to shared default instances, so the rest of the class calls
        // them without null checks.
        _control = control ?? EmptyExpoBoothControl.Instance;
        _ledControl = ledControl ?? SimOs.Core.Led.EmptyDeviceLedControl.Instance;

        // Initial values are written under the feed guard so the change handlers neither send them
        // to the booth control nor seek the feed. SyncLayouts must run before LayoutOptionFor,
        // which only searches Layouts.
        var wasFollowing = _followingTheFeed;
        _followingTheFeed = true;
        try
        {
            DurationSeconds = wheel.Feed?.Source.Duration.TotalSeconds ?? 0;
            PositionSeconds = wheel.Feed?.Source.Position.TotalSeconds ?? 0;
            IsRunning = wheel.Feed?.Source.IsRunning ?? false;
            SyncLayouts();
            SyncClips();
            ClipName = wheel.Feed is { } active ? ClipNameOf(active.Source) : string.Empty;
            IsLooping = _control.IsLooping(DeviceId);
            IsParticipating = _control.IsParticipating(DeviceId);
            SelectedLayout = LayoutOptionFor(wheel.LayoutId);
        }
        finally
        {
            _followingTheFeed = wasFollowing;
        }

        // LoadProfiles runs after the feed guard is restored and uses its own LED guard.
        // UpdateHints then builds the texts from the values set above.
        LoadProfiles();
        UpdateHints();
    }

    /// <summary>
    /// Read from the current adapter on each access, so it follows whatever wheel Attach bound
    /// last.
    /// </summary>
    public Guid DeviceId => _wheel.Adapter.Id;
    public string Model => _model;
    public string Serial => _wheel.Serial;
    public ObservableCollection<string> Clips { get; }
    public ObservableCollection<ExpoLayoutOption> Layouts { get; }
    public ObservableCollection<LedProfile> AvailableProfiles { get; }
    public ObservableCollection<LedPalette> AvailableColorways { get; }
    public ObservableCollection<ExpoLedProfileOption> ProfileOptions { get; }

    /// <summary>
    /// Inverse view of UsesBasicProfile. Setting it goes through UsesBasicProfile and therefore
    /// through its change handler.
    /// </summary>
    public bool UsesAdvancedProfile
    {
        get => !UsesBasicProfile;
        set => UsesBasicProfile = !value;
    }

    public string LayoutId => _wheel.LayoutId;
    public bool IsOperable => IsConnected && IsParticipating;

    /// <summary>
    /// Called with the current layout name on each refresh. Feed-derived values are written under
    /// the guard. With no feed, only participation is refreshed inside the guard, IsRunning falls
    /// to false, and the hints still update.
    /// </summary>
    public void RefreshFromFeed(string layoutName)
    {
        var wasFollowing = _followingTheFeed;
        _followingTheFeed = true;
        try
        {
            IsParticipating = _control.IsParticipating(DeviceId);
            if (_wheel.Feed is { } feed)
            {
                DurationSeconds = feed.Source.Duration.TotalSeconds;
                // While the operator drags, the slider keeps its own value and the feed's position
                // is ignored.
                if (!_scrubbing)
                {
                    PositionSeconds = feed.Source.Position.TotalSeconds;
                }
                SyncClips();
                ClipName = ClipNameOf(feed.Source);
                IsLooping = _control.IsLooping(DeviceId);
                SelectedLayout = LayoutOptionFor(_wheel.LayoutId);
            }
        }
        finally
        {
            _followingTheFeed = wasFollowing;
        }
        // Read after the guarded block and false when there is no feed; UpdateHints below depends
        // on it.
        IsRunning = _wheel.Feed?.Source.IsRunning ?? false;
        LayoutName = layoutName;
        UpdateHints();
    }

    /// <summary>
    /// Holds the feed's position still while the operator drags the slider, so the
    /// telemetry that keeps ticking does not carry it away under their hand.
    /// </summary>
    public void BeginScrub() => _scrubbing = true;

    /// <summary>Resumes following, and lands the clip where the slider was released.</summary>
    public void EndScrub()
    {
        _scrubbing = false;
        // Seeks once, to the released value, because OnPositionSecondsChanged skipped every
        // intermediate seek during the drag. With no feed nothing happens.
        _wheel.Feed?.Source.Seek(TimeSpan.FromSeconds(PositionSeconds));
    }

    internal string Key => _wheel.Key;

    internal bool Names(ExpoWheelState wheel) => _wheel.SameWheelAs(wheel);

    /// <summary>
    /// Whether this row was ever listed under <paramref name="key"/>, now or before.
    /// </summary>
    internal bool WasListedAs(string key) => _keys.Contains(key);

    /// <summary>
    /// Binds the row to a wheel seen again under this key, keeping every key it was listed under.
    /// </summary>
    public void Attach(ExpoWheelState wheel)
    {
        ArgumentNullException.ThrowIfNull(wheel);
        var model = wheel.Model;
        var ledMapKey = wheel.LedMapKey;
        // Both changes are measured against the cached values before those values are overwritten.
        var modelChanged = !string.Equals(_model, model, StringComparison.Ordinal);
        var ledMapChanged = !string.Equals(_ledMapKey, ledMapKey, StringComparison.Ordinal);

        // The new key joins the set and earlier keys stay, so WasListedAs matches both old and new
        // keys.
        _keys.Add(wheel.Key);
        _wheel = wheel;
        _model = model;
        _ledMapKey = ledMapKey;
        if (modelChanged)
        {
            // Model is a plain getter over _model, so its change notification has to be raised by
            // hand.
            OnPropertyChanged(nameof(Model));
        }
        if (ledMapChanged)
        {
            // Whatever was offered belonged to the previous LED map.
            AvailableProfiles.Clear();
            AvailableColorways.Clear();
            // LoadProfiles only appends, so the lists are cleared first. Reloading also re-reads
            // the target's mode, selections and brightness.
            LoadProfiles();
        }

        // Layouts and the selected layout are refreshed under the feed guard so that selecting the
        // matching option does not send a layout selection back.
        var wasFollowing = _followingTheFeed;
        _followingTheFeed = true;
        try
        {
            SyncLayouts();
            SelectedLayout = LayoutOptionFor(_wheel.LayoutId);
        }
        finally
        {
            _followingTheFeed = wasFollowing;
        }
    }

    /// <summary>
    /// Hints are rebuilt because a disconnected wheel shows the paused hint.
    /// </summary>
    public void SetStatus(bool connected, string text, string time)
    {
        IsConnected = connected;
        StatusText = text;
        StatusTime = time;
        UpdateHints();
    }

    /// <summary>
    /// Non-finite or negative input shows as 0:00. The m and ss specifiers print the minutes and
    /// seconds components, so 75 seconds gives 1:15.
    /// </summary>
    internal static string FormatClock(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
        {
            seconds = 0;
        }
        var time = TimeSpan.FromSeconds(seconds);
        return time.ToString(@"m\:ss", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// With no feed the thumbnail is cleared. A capture that returns null keeps the previous image
    /// instead of blanking it.
    /// </summary>
    public void RefreshThumbnail(int maxWidth, int maxHeight)
    {
        if (_wheel.Feed is null)
        {
            Thumbnail = null;
            return;
        }
        var image = _thumbnails.Capture(_wheel.Adapter, maxWidth, maxHeight);
        if (image is not null)
        {
            Thumbnail = image;
        }
    }

        /// <summary>
        /// These booth commands pass this wheel's DeviceId. The change handlers below run them when
        /// the operator changes the clip, layout or participation.
        /// </summary>
        [RelayCommand]
        private async Task SelectClipAsync(string clipName) => await _control.SelectClipAsync(DeviceId, clipName);

        [RelayCommand]
        private async Task SelectLayoutAsync(ExpoLayoutOption layout) => await _control.SelectLayoutAsync(DeviceId, layout.Id);

        [RelayCommand]
        private async Task SetParticipatingAsync(bool participating) => await _control.SetParticipatingAsync(DeviceId, participating);

    /// <summary>
    /// Decides what the next clip is from now on; it changes no clip itself.
    /// </summary>
    [RelayCommand]
    private void ToggleLoop()
    {
        // The local flag flips first so the hints can show the new rule without waiting for the
        // next refresh.
        IsLooping = !IsLooping;
        _control.SetLooping(DeviceId, IsLooping);
        UpdateHints();
    }

    /// <summary>
    /// Expands or collapses the LED profile picker.
    /// </summary>
    [RelayCommand]
    private void ToggleLedPanel() => IsProfilePickerExpanded = !IsProfilePickerExpanded;


        /// <summary>
        /// Goes to the LED control for the current adapter; OnBrightnessPercentChanged executes it
        /// for operator changes.
        /// </summary>
        [RelayCommand]
        private async Task ApplyBrightnessAsync(double percent) => await _ledControl.SetBrightnessPercentAsync(_wheel.Adapter, percent);

        [RelayCommand]
        private async Task IdentifyAsync() => await _ledControl.IdentifyAsync(_wheel.Adapter);

    /// <summary>Pauses a running feed, or resumes a paused one.</summary>
    [RelayCommand]
    private void TogglePlayback()
    {
        // Goes through the commands rather than calling Start or Stop directly, and chooses
        // between them by IsRunning as last recorded.
        if (IsRunning)
        {
            StopCommand.Execute(null);
            return;
        }
        StartCommand.Execute(null);
    }

    [RelayCommand]
    private void Start()
    {
        if (_wheel.Feed is not { } feed)
        {
            return;
        }
        // IsRunning is read back from the source after the call instead of being assumed. The
        // hints change only on the next refresh.
        feed.Source.Resume();
        IsRunning = feed.Source.IsRunning;
    }

    [RelayCommand]
    private void Stop()
    {
        if (_wheel.Feed is not { } feed)
        {
            return;
        }
        feed.Source.Pause();
        IsRunning = feed.Source.IsRunning;
    }


        [RelayCommand]
        private async Task ApplyLedProfileAsync()
        {
            // Adapters that do not take LED profiles are skipped without sending anything.
            if (_wheel.Adapter is not ILedProfileTarget target)
            {
                return;
            }

            // Both ids are sent in either mode, and each is null when nothing is selected.
            await _ledProfileSelector.ApplyAsync(
                target,
                UsesBasicProfile ? LedProfileMode.Basic : LedProfileMode.Advanced,
                SelectedProfile?.Id,
                SelectedColorway?.Id);
        }


    /// <summary>
    /// The palette a basic wheel is most likely to be running when it connects.
    /// </summary>
    private LedPalette? ResolveDefaultColorway(Guid? paletteId)
    {
        // Order of preference: the palette the target reports, then the colorway named by
        // ThermalName, then the first colorway, then null when the list is empty.
        if (paletteId.HasValue)
        {
            foreach (var colorway in AvailableColorways)
            {
                if (colorway.Id == paletteId.Value)
                {
                    return colorway;
                }
            }
        }

        foreach (var colorway in AvailableColorways)
        {
            if (colorway.Name == ThermalName)
            {
                return colorway;
            }
        }

        return AvailableColorways.Count > 0 ? AvailableColorways[0] : null;
    }

        private void UpdateHints()
        {
            // A wheel that is not participating shows the disabled texts and an empty progress
            // bar, whatever its connection or playback state.
            if (!IsParticipating)
            {
                ClipHint = DevToolsStrings.ExpoControl_Clip_Hint_Disabled;
                RotationText = DevToolsStrings.ExpoControl_Rotation_Disabled;
                RotationElapsed = new GridLength(0, GridUnitType.Star);
                RotationRemaining = new GridLength(1, GridUnitType.Star);
                return;
            }

            // A disconnected or paused wheel shows its current position, and the progress bar
            // keeps its last widths.
            if (!IsConnected || !IsRunning)
            {
                ClipHint = string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoControl_Clip_Hint_Paused, FormatClock(PositionSeconds));
                RotationText = DevToolsStrings.ExpoControl_Rotation_Paused;
                return;
            }

            // The loop or random rule text is filled with the clip length as formatted by
            // OnDurationSecondsChanged.
            var rule = IsLooping ? DevToolsStrings.ExpoControl_Clip_Hint_Loop : DevToolsStrings.ExpoControl_Clip_Hint_Random;
            ClipHint = string.Format(CultureInfo.CurrentCulture, rule, DurationText);

            // When no rotation is reported the text is cleared, but the bar keeps its widths.
            if (!_control.TryGetRotation(DeviceId, out var rotation))
            {
                RotationText = string.Empty;
                return;
            }

            RotationText = string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoControl_Rotation_Next, rotation.NextLayoutName, FormatClock(rotation.Remaining.TotalSeconds));
            // The fraction splits the bar; for example, 0.25 gives star widths of 0.25 elapsed and
            // 0.75 remaining.
            RotationElapsed = new GridLength(rotation.ElapsedFraction, GridUnitType.Star);
            RotationRemaining = new GridLength(1 - rotation.ElapsedFraction, GridUnitType.Star);
        }

    /// <summary>
    /// Mirrors the booth control's clips for this wheel, so the picker shows the same set the rotation draws from.
    /// </summary>
    private void SyncClips()
    {
        // Compared first so that an unchanged list is not cleared and refilled, which would reset
        // the collection for bound views.
        var incoming = _control.ClipsFor(DeviceId);
        if (Matches(Clips, incoming))
        {
            return;
        }
        Clips.Clear();
        foreach (var clip in incoming)
        {
            Clips.Add(clip);
        }
    }

    /// <summary>
    /// Mirrors the booth control's layouts, so the picker shows the same set the rotation draws from.
    /// Refills only when the layout ids differ.
    /// </summary>
    private void SyncLayouts()
    {
        var incoming = _control.Layouts;
        // A refill clears Layouts, so callers look up SelectedLayout again afterwards.
        if (Holds(Layouts, incoming))
        {
            return;
        }
        Layouts.Clear();
        foreach (var layout in incoming)
        {
            Layouts.Add(layout);
        }
    }

    /// <summary>
    /// Compares ids position by position with ordinal equality, so the same layouts in a new order
    /// or with different casing count as a change.
    /// </summary>
    private static bool Holds(ObservableCollection<ExpoLayoutOption> current, IReadOnlyList<ExpoLayoutOption> wanted)
    {
        if (current.Count != wanted.Count)
        {
            return false;
        }
        for (var index = 0; index < current.Count; index++)
        {
            if (!string.Equals(current[index].Id, wanted[index].Id, StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Matches ignoring case, unlike Holds. It returns null for an empty id or one not in Layouts;
    /// under the feed guard, that clears the selection without sending a command.
    /// </summary>
    private ExpoLayoutOption? LayoutOptionFor(string layoutId)
    {
        if (string.IsNullOrEmpty(layoutId))
        {
            return null;
        }

        foreach (var layout in Layouts)
        {
            if (string.Equals(layout.Id, layoutId, StringComparison.OrdinalIgnoreCase))
            {
                return layout;
            }
        }

        return null;
    }

    /// <summary>
    /// Ordinal and position by position, so a reordered list triggers a refill.
    /// </summary>
    private static bool Matches(ObservableCollection<string> current, IReadOnlyList<string> incoming)
    {
        if (current.Count != incoming.Count)
        {
            return false;
        }
        for (var index = 0; index < incoming.Count; index++)
        {
            if (!string.Equals(current[index], incoming[index], StringComparison.Ordinal))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// The recording a feed is playing, read off the source rather than kept beside it:
    /// the feed replays a random recording now, and only the source knows which it picked.
    /// </summary>
    private static string ClipNameOf(ITelemetryFeedSource source)
    {
        // Only tracked playback sources yield a name: the last segment of their recording folder
        // path. Any other source gives an empty name, which OnClipNameChanged ignores.
        return source is ExpoRecordingLibrary.TrackedPlaybackSource played
            ? Path.GetFileName(played.RecordingFolder)
            : string.Empty;
    }

    /// <summary>
    /// The single path for sending the LED profile. It is suppressed while loading so that filling
    /// lists and selections does not push them to the wheel.
    /// </summary>
    private void TriggerApply()
    {
        if (_loadingProfiles)
        {
            return;
        }
        ApplyLedProfileCommand.Execute(null);
    }

    /// <summary>
    /// Appends to the lists, so callers start from empty collections. Setting UsesBasicProfile and
    /// SelectedProfile here fires their handlers, but the guard makes TriggerApply return.
    /// RebuildProfileOptions is called explicitly because the mode handler runs only when the mode
    /// actually changes.
    /// </summary>
    private void LoadProfiles()
    {
        var wasLoading = _loadingProfiles;
        _loadingProfiles = true;

        try
        {
            foreach (var profile in _ledProfileSelector.ListProfiles(_wheel.LedMapKey))
            {
                AvailableProfiles.Add(profile);
            }

            foreach (var colorway in _ledProfileSelector.ListColorways())
            {
                AvailableColorways.Add(colorway);
            }

            // An adapter without LED profile support keeps the current mode and selections, but
            // the lists are still filled.
            if (_wheel.Adapter is ILedProfileTarget target)
            {
                UsesBasicProfile = target.IsBasicLedProfileEnabled;

                foreach (var profile in AvailableProfiles)
                {
                    // If the target's profile id is not in the list, the selection stays
                    // unchanged.
                    if (profile.Id == target.SelectedLedProfileId)
                    {
                        SelectedProfile = profile;
                        break;
                    }
                }

                SelectedColorway = ResolveDefaultColorway(target.BasicLedProfileSettings.PaletteId);
            }

            // Brightness is set under the guard, so its handler updates the text without sending
            // the value back.
            BrightnessPercent = _ledControl.GetBrightnessPercent(_wheel.Adapter);
            RebuildProfileOptions();
            UpdateBrightnessText();
        }
        finally
        {
            _loadingProfiles = wasLoading;
        }
    }

    /// <summary>
    /// Basic mode lists colorways with their colors; advanced mode lists profiles with their active
    /// palette's colors. The selection falls back to the first option, and both callers hold the
    /// loading guard, so that fallback does not change SelectedProfile or SelectedColorway.
    /// </summary>
    private void RebuildProfileOptions()
    {
        var basic = UsesBasicProfile;
        ProfileOptions.Clear();

        if (basic)
        {
            foreach (var colorway in AvailableColorways)
            {
                ProfileOptions.Add(new ExpoLedProfileOption(colorway.Id, colorway.Name, colorway.Colors));
            }
        }
        else
        {
            foreach (var profile in AvailableProfiles)
            {
                ProfileOptions.Add(new ExpoLedProfileOption(profile.Id, profile.Name, SwatchFor(profile)));
            }
        }

        ProfileSectionLabel = basic ? DevToolsStrings.ExpoControl_Led_Section_Basic : DevToolsStrings.ExpoControl_Led_Section_Advanced;
        // Counts the options now shown, paired with the current model.
        ProfileCountText = string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoControl_Led_Profile_Count, ProfileOptions.Count, Model);
        SelectedProfileOption = OptionById(basic ? SelectedColorway?.Id : SelectedProfile?.Id) ?? ProfileOptions.FirstOrDefault();
    }

    /// <summary>
    /// Lights the entry the mode and the fields agree on, without sending anything.
    /// </summary>
    private void SyncSelectedOption()
    {
        var wasLoading = _loadingProfiles;
        _loadingProfiles = true;
        try
        {
            // Unlike RebuildProfileOptions, there is no fallback here: no match leaves nothing
            // selected. The guard stops OnSelectedProfileOptionChanged from writing the field
            // back.
            SelectedProfileOption = OptionById(UsesBasicProfile ? SelectedColorway?.Id : SelectedProfile?.Id);
        }
        finally
        {
            _loadingProfiles = wasLoading;
        }
    }

    private void UpdateBrightnessText() =>
        BrightnessText = string.Format(CultureInfo.CurrentCulture, DevToolsStrings.ExpoControl_Led_Brightness, BrightnessPercent);

    /// <summary>
    /// Empty when the profile has no active palette or that palette is not among the colorways.
    /// </summary>
    private IReadOnlyList<RgbColor> SwatchFor(LedProfile profile)
    {
        if (profile.ActivePaletteId is not Guid paletteId)
        {
            return Array.Empty<RgbColor>();
        }

        foreach (var colorway in AvailableColorways)
        {
            if (colorway.Id == paletteId)
            {
                return colorway.Colors;
            }
        }

        return Array.Empty<RgbColor>();
    }

    /// <summary>
    /// A null id yields null, which lets RebuildProfileOptions fall back to its first entry.
    /// </summary>
    private ExpoLedProfileOption? OptionById(Guid? id)
    {
        if (id is not Guid key)
        {
            return null;
        }

        foreach (var option in ProfileOptions)
        {
            if (option.Id == key)
            {
                return option;
            }
        }

        return null;
    }

    private LedPalette? ColorwayById(Guid id)
    {
        foreach (var colorway in AvailableColorways)
        {
            if (colorway.Id == id)
            {
                return colorway;
            }
        }

        return null;
    }

    private LedProfile? ProfileById(Guid id)
    {
        foreach (var profile in AvailableProfiles)
        {
            if (profile.Id == id)
            {
                return profile;
            }
        }

        return null;
    }

    /// <summary>
    /// Only operator changes send a clip selection; feed updates and empty names are ignored.
    /// </summary>
    partial void OnClipNameChanged(string value)
    {
        if (_followingTheFeed || string.IsNullOrEmpty(value))
        {
            return;
        }
        SelectClipCommand.Execute(value);
    }

    /// <summary>
    /// A null layout, such as one from an id not in Layouts, never sends a command.
    /// </summary>
    partial void OnSelectedLayoutChanged(ExpoLayoutOption? value)
    {
        if (_followingTheFeed || value is null)
        {
            return;
        }
        SelectLayoutCommand.Execute(value);
    }

    /// <summary>
    /// The text follows every change, including feed ticks; a seek is sent only for an operator
    /// edit made outside a drag.
    /// </summary>
    partial void OnPositionSecondsChanged(double value)
    {
        PositionText = FormatClock(value);
        if (_followingTheFeed || _scrubbing)
        {
            return;
        }
        _wheel.Feed?.Source.Seek(TimeSpan.FromSeconds(value));
    }

    partial void OnDurationSecondsChanged(double value) => DurationText = FormatClock(value);

    /// <summary>
    /// Hints are rebuilt on every change so the disabled state shows at once; only operator toggles
    /// reach the booth control.
    /// </summary>
    partial void OnIsParticipatingChanged(bool value)
    {
        UpdateHints();
        if (_followingTheFeed)
        {
            return;
        }
        SetParticipatingCommand.Execute(value);
    }

        /// <summary>
        /// Options are rebuilt under the guard so the fallback selection does not fire its own
        /// apply; then one apply is sent with the new mode. During LoadProfiles the outer guard
        /// makes that apply return as well.
        /// </summary>
        partial void OnUsesBasicProfileChanged(bool value)
        {
            var wasLoading = _loadingProfiles;
            _loadingProfiles = true;
            try
            {
                RebuildProfileOptions();
            }
            finally
            {
                _loadingProfiles = wasLoading;
            }
            TriggerApply();
        }

        /// <summary>
        /// Keeps the picker in step with the field, then sends the profile unless loading.
        /// </summary>
        partial void OnSelectedProfileChanged(LedProfile? value)
        {
            SyncSelectedOption();
            TriggerApply();
        }

        partial void OnSelectedColorwayChanged(LedPalette? value)
        {
            SyncSelectedOption();
            TriggerApply();
        }


    /// <summary>
    /// Maps the operator's pick back to a colorway or a profile by id, depending on the mode, and
    /// that property's handler then applies it. An id that is not found sets the field to null.
    /// </summary>
    partial void OnSelectedProfileOptionChanged(ExpoLedProfileOption? value)
    {
        if (_loadingProfiles || value is null)
        {
            return;
        }

        if (UsesBasicProfile)
        {
            SelectedColorway = ColorwayById(value.Id);
            return;
        }

        SelectedProfile = ProfileById(value.Id);
    }


    /// <summary>
    /// The text updates even while loading; the brightness is sent only for operator changes.
    /// </summary>
    partial void OnBrightnessPercentChanged(double value)
    {
        UpdateBrightnessText();
        if (_loadingProfiles)
        {
            return;
        }

        ApplyBrightnessCommand.Execute(value);
    }
}
