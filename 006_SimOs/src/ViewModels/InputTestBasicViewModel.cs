using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using SimOs.Core.Devices.Core;
using Vortice.DirectInput;

namespace SimOs.ViewModels
{
    /// <summary>
    /// Drives the BASIC test: one tile per button that lights up while pressed and latches once
    /// pressed, plus a Most-Important-Event log that opens an entry the moment a button goes down
    /// (or a hat leaves Center) and closes it on release. Events for devices this joystick cannot
    /// enumerate its buttons/hats for (<c>ButtonCount</c> = 0) simply have no entry here, so no
    /// special fallback case is needed.
    /// </summary>
    public sealed partial class InputTestBasicViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// How many Most-Important-Event entries the log keeps (newest first).
        /// </summary>
        public const int LogCapacity = 10;

        private const int ButtonPressedValue = 128;

        private readonly Dictionary<string, InputTestLogEntryViewModel> _openEntries = [];
        private readonly List<InputTestLogEntryViewModel> _entries = [];

        /// <summary>
        /// The row currently showing each <see cref="_entries"/> entry, parallel to it. Rebuilt from
        /// scratch on every <see cref="RefreshLogRows"/> and only read inside that call.
        /// </summary>
        private readonly InputTestLogRowViewModel?[] _rowForEntry = new InputTestLogRowViewModel?[LogCapacity];

        /// <summary>Reused as scratch for <see cref="RefreshLogRows"/>; only filled and drained within that call.</summary>
        private readonly List<InputTestLogRowViewModel> _freeRows = [];

        public ObservableCollection<InputTestButtonTileViewModel> Buttons { get; } = [];
        public ObservableCollection<InputTestHatViewModel> Hats { get; } = [];

        /// <summary>
        /// The fixed <see cref="LogCapacity"/>-row window the View renders. Each row stays the same
        /// object across log shifts and only the entry it shows changes (see <see cref="RefreshLogRows"/>).
        /// </summary>
        public IReadOnlyList<InputTestLogRowViewModel> Log { get; } = CreateLogRows();

        public InputTestBasicViewModel(IJoystickDevice? joystick, TimeProvider timeProvider, Dispatcher? dispatcher)
        {
            _joystick = joystick;
            _timeProvider = timeProvider;
            _dispatcher = dispatcher;
            RebuildButtons();
            RebuildHats();
            // Without a joystick the screen stays empty and no handlers are attached, which
            // Dispose mirrors.
            if (_joystick is null) return;

            _joystick.ButtonStateChanged += OnButtonStateChanged;
            _joystick.PovStateChanged += OnPovStateChanged;
            _joystick.PropertyChanged += OnJoystickPropertyChanged;
        }

        /// <summary>
        /// A Most-Important-Event log entry was just opened or closed with its hold text.
        /// </summary>
        public event Action<InputTestLogEntryViewModel>? EntryChanged;

        [ObservableProperty]
        public partial int PressedSinceResetCount { get; private set; }

        [ObservableProperty]
        public partial string PressedCountSuffix { get; private set; } = string.Empty;

        [ObservableProperty]
        public partial bool HasHats { get; private set; }

        public string LogCaption => string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Log_LastFormat, LogCapacity);

        public bool IsFor(IJoystickDevice joystick) => ReferenceEquals(_joystick, joystick);

        /// <summary>Applies a button's 0-based <paramref name="buttonIndex"/> (already computed
        /// from its raw DirectInput offset). Used by <see cref="OnButtonStateChanged"/>.
        /// Out-of-range indices are ignored.</summary>
        public void ApplyButton(int buttonIndex, bool isPressed)
        {
            if (buttonIndex < 0 || buttonIndex >= Buttons.Count) return;
            var button = Buttons[buttonIndex];
            // Repeated reports of the same state are ignored, so a press is counted and logged
            // once and a release never closes a range twice.
            if (button.IsPressed == isPressed) return;

            button.IsPressed = isPressed;
            string key = ButtonKey(button.Number);
            if (!isPressed)
            {
                CloseEntry(key);
                return;
            }
            // The count goes up only on the first press since Reset, so it counts distinct
            // buttons, not presses.
            if (!button.HasBeenPressed)
            {
                button.HasBeenPressed = true;
                PressedSinceResetCount++;
            }
            OpenEntry(key, string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Button_RawIndexFormat, button.Number), DeviceInputTestStrings.Log_Pressed, null, button.Number);
        }

        /// <summary>Applies a hat's 0-based <paramref name="hatIndex"/> entering <paramref name="direction"/>
        /// (a <see cref="PovDirection"/>; <see cref="PovDirection.Center"/> releases). Closes any prior
        /// range for this hat first. Used by <see cref="OnPovStateChanged"/>. Out-of-range indices are ignored.</summary>
        public void ApplyHat(int hatIndex, PovDirection direction)
        {
            if (hatIndex < 0 || hatIndex >= Hats.Count) return;
            var hat = Hats[hatIndex];
            // Repeating the current direction is ignored; a move from one direction straight to
            // another closes the old range and opens a new one.
            if (hat.HeldDirection == direction) return;

            string key = HatKey(hatIndex);
            // The prior range is closed before Apply so its hold covers only the previous
            // direction.
            CloseEntry(key);
            hat.Apply(direction);
            if (direction != PovDirection.Center)
                OpenEntry(key, hat.Name, hat.NameOf(direction), hat.CompactNameOf(direction));
        }

        [RelayCommand]
        public void Reset()
        {
            // Reset clears only the latches; buttons held right now stay lit and their open log
            // entries are left alone.
            foreach (var button in Buttons) button.HasBeenPressed = false;
            foreach (var hat in Hats) hat.ResetLatches();
            PressedSinceResetCount = 0;
        }

        public void Dispose()
        {
            if (_joystick is null) return;
            _joystick.ButtonStateChanged -= OnButtonStateChanged;
            _joystick.PovStateChanged -= OnPovStateChanged;
            _joystick.PropertyChanged -= OnJoystickPropertyChanged;
        }

        static string ButtonKey(int number) =>
            "b" + number.ToString(CultureInfo.InvariantCulture);

        static string HatKey(int index) =>
            "h" + index.ToString(CultureInfo.InvariantCulture);

        static PovDirection ToDirection(int value) =>
            Enum.IsDefined(typeof(PovDirection), value) ? (PovDirection)value : PovDirection.Center;

        static InputTestLogRowViewModel[] CreateLogRows() =>
            Enumerable.Range(0, LogCapacity).Select(_ => new InputTestLogRowViewModel()).ToArray();

        void OpenEntry(string key, string input, string eventText, string? compactInput = null, int? buttonNumber = null)
        {
            var entry = new InputTestLogEntryViewModel(
                input,
                eventText,
                _timeProvider.GetLocalNow().ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture),
                _timeProvider.GetTimestamp(),
                compactInput,
                buttonNumber);
            // Keying by input means a repeat press replaces any still-open entry for that key, and
            // the earlier one is never closed.
            _openEntries[key] = entry;
            _entries.Insert(0, entry);
            // Entries pushed past the window are dropped from the list but may still be open in
            // _openEntries until their release closes them.
            if (_entries.Count > LogCapacity)
                _entries.RemoveRange(LogCapacity, _entries.Count - LogCapacity);
            RefreshLogRows();
            EntryChanged?.Invoke(entry);
        }

        /// <summary>
        /// Points each <see cref="Log"/> row at its new <see cref="_entries"/> slot: an entry still
        /// showing from the previous call keeps its row; new/evicted slots hand the free ones out in
        /// order, in place - no <c>Clear</c>/<c>Add</c>, so the rows the View is bound to are never replaced.
        /// </summary>
        void RefreshLogRows()
        {
            // Both scratch buffers are cleared first because they hold state left from the
            // previous call.
            Array.Clear(_rowForEntry);
            _freeRows.Clear();
            foreach (var row in Log)
            {
                // A row keeps its entry only while that entry is still in the window; evicted
                // entries give IndexOf -1 and their row becomes free for a new slot.
                int index = row.Entry is null ? -1 : _entries.IndexOf(row.Entry);
                // The null check keeps a second row that happens to show the same entry from
                // claiming the slot twice; it goes to the free list instead.
                if (index >= 0 && _rowForEntry[index] is null) _rowForEntry[index] = row;
                else _freeRows.Add(row);
            }

            int next = 0;
            for (int i = 0; i < _entries.Count; i++)
            {
                // Free rows are always enough: there are LogCapacity rows and at most LogCapacity
                // entries, and every slot without a kept row has one free row left over for it.
                var row = _rowForEntry[i] ?? _freeRows[next++];
                row.Show(_entries[i]);
                row.GridRow = i;
            }
            // Rows beyond the entry count are blanked, which matters only while fewer than
            // LogCapacity presses have been logged.
            for (; next < _freeRows.Count; next++) _freeRows[next].Show(null);
        }

        void CloseEntry(string key)
        {
            if (!_openEntries.Remove(key, out var entry)) return;
            var hold = _timeProvider.GetElapsedTime(entry.StartTimestamp);
            // The hold is rounded to whole milliseconds, e.g. 1234.6 ms shows as 1235.
            entry.HoldText = string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Log_HoldFormat, (long)Math.Round(hold.TotalMilliseconds));
            entry.IsHolding = false;
            EntryChanged?.Invoke(entry);
        }

        void RebuildButtons()
        {
            // A negative count reported by the device is treated as zero, giving no tiles.
            int count = Math.Max(0, _joystick?.ButtonCount ?? 0);
            // Tiles and the count are rebuilt only when the button count actually changes, so the
            // suffix text is refreshed without losing latches.
            if (Buttons.Count != count)
            {
                Buttons.Clear();
                foreach (int number in Enumerable.Range(1, count))
                    Buttons.Add(new InputTestButtonTileViewModel(number));
                PressedSinceResetCount = 0;
            }
            PressedCountSuffix = string.Format(CultureInfo.CurrentCulture, DeviceInputTestStrings.Basic_PressedCountSuffixFormat, count);
        }

        void RebuildHats()
        {
            int count = Math.Max(0, _joystick?.PovCount ?? 0);
            if (Hats.Count != count)
            {
                Hats.Clear();
                foreach (int index in Enumerable.Range(0, count))
                    Hats.Add(new InputTestHatViewModel(index));
            }
            HasHats = Hats.Count > 0;
        }

        Task OnButtonStateChanged(JoystickOffset offset, int value) // handler raised on a DirectInput thread
        {
            // DirectInput reports buttons as consecutive bytes after Buttons0, so the byte
            // distance is the 0-based index; offsets below Buttons0 give a negative index that
            // ApplyButton ignores.
            int index = (int)offset - (int)JoystickOffset.Buttons0;
            // Only the high bit of the button byte means pressed, so values such as 0x80 and 0xFF
            // both count as down and 0 as up.
            bool pressed = (value & ButtonPressedValue) != 0;
            RunOnDispatcher(() => ApplyButton(index, pressed));
            return Task.CompletedTask;
        }

        Task OnPovStateChanged(JoystickOffset offset, int value) // see note on OnButtonStateChanged
        {
            // Each POV controller occupies a 4-byte int in the joystick state, so the byte
            // distance divided by 4 gives the hat index.
            int index = ((int)offset - (int)JoystickOffset.PointOfViewControllers0) / 4;
            // Values that are not a defined PovDirection, including anything outside the enum, are
            // treated as Center so an unexpected reading releases the hat.
            var direction = ToDirection(value);
            RunOnDispatcher(() => ApplyHat(index, direction));
            return Task.CompletedTask;
        }

        void OnJoystickPropertyChanged(object? sender, PropertyChangedEventArgs e) // handler raised on a DirectInput thread
        {
            if (e.PropertyName == nameof(IJoystickDevice.ButtonCount)) RunOnDispatcher(RebuildButtons);
            else if (e.PropertyName == nameof(IJoystickDevice.PovCount)) RunOnDispatcher(RebuildHats);
        }

        /// <summary>
        /// Runs <paramref name="action"/> on the dispatcher, or inline when there is none or the caller
        /// is already on it. Otherwise it is queued; multiple events collapse through one drain operation
        /// and the actions run in arrival order.
        /// </summary>
        void RunOnDispatcher(Action action)
        {
            // Inline execution keeps tests without a dispatcher, and calls already on the UI
            // thread, synchronous and in order.
            if (_dispatcher is null || _dispatcher.CheckAccess())
            {
                action();
                return;
            }

            _pendingJoystickEvents.Enqueue(action);
            // Only the caller that flips the flag from 0 to 1 schedules a drain, so a burst of
            // events costs one dispatcher operation instead of one per event.
            if (Interlocked.Exchange(ref _joystickDrainQueued, 1) == 0)
                _dispatcher.InvokeAsync(DrainJoystickEvents);
        }

        void DrainJoystickEvents()
        {
            // The flag is cleared before draining so an action enqueued during the loop either
            // gets dequeued by this loop or schedules a fresh drain; clearing it afterwards could
            // strand that action until the next event.
            Volatile.Write(ref _joystickDrainQueued, 0);

            while (_pendingJoystickEvents.TryDequeue(out var action))
                action();
        }

        private readonly IJoystickDevice? _joystick;
        private readonly TimeProvider _timeProvider;
        private readonly Dispatcher? _dispatcher;
        private int _joystickDrainQueued;
        private readonly ConcurrentQueue<Action> _pendingJoystickEvents = new();
    }

    /// <summary>One BASIC-tab button tile: its 1-based button number, whether it is currently pressed, and
    /// whether it has ever been pressed since the last Reset.</summary>
    public sealed partial class InputTestButtonTileViewModel : ObservableObject
    {
        public InputTestButtonTileViewModel(int number)
        {
            Number = number;
            Label = number.ToString(CultureInfo.InvariantCulture);
        }

        public int Number { get; }
        public string Label { get; }

        [ObservableProperty]
        public partial bool IsPressed { get; set; }

        [ObservableProperty]
        public partial bool HasBeenPressed { get; set; }
    }
}
