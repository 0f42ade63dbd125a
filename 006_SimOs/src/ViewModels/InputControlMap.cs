/*
 * Turns a wheel's configuration, UltraLink map, capture and status, and the sets of held and
 * latched button numbers into the tile groups, captions and texts the input test page shows. Build
 * creates the map and runs its steps in a fixed order. The two resolve passes fill the claim,
 * routing and hold-output tables, and the build passes that follow read those tables to tag,
 * caption and number tiles. Each tile passes through one helper that sets its pressed and
 * has-been-pressed state and adds it to the flat tile list, so every grouped tile also appears
 * there. The wheel's layout is looked up once from the wheel id; without it the buttons fall back
 * to one numbered group and no encoder columns are built.
 */
using System.Globalization;
using SimOs.Shared.Devices;
using SimOs.Models;
using SimOs.Models.Data;
using SimOs.Models.Enums;
using SimOs.Resources.Strings;
using Wpf.Ui.Controls;

namespace SimOs.ViewModels;

/// <summary>
/// Builds the live control map the input page renders from a stable layout. It applies the user's configuration,
/// resolves each UltraLink button slot and the button it routes to, and splits each encoder into its rotate tile
/// and push tile.
/// </summary>
internal sealed class InputControlMap
{
    /// <summary>
    /// The highest button number, which is also where a wheel's hold-bound outputs are numbered down from.
    /// </summary>
    private const int HighestButton = 128;

    /// <summary>
    /// The configuration the passes read their settings from.
    /// </summary>
    private readonly InputControlMapSource _source;
    /// <summary>
    /// Button numbers pressed at some point so far; a tile shows as having been pressed only when
    /// it is also countable.
    /// </summary>
    private readonly IReadOnlySet<int> _latched;
    /// <summary>
    /// Button numbers held down right now, which set each tile's pressed state.
    /// </summary>
    private readonly IReadOnlySet<int> _held;
    /// <summary>
    /// Null when the source has no wheel or the lookup finds no layout for its id; the passes that
    /// place buttons by position check it first.
    /// </summary>
    private readonly WheelControlLayout? _layout;

    /// <summary>
    /// The control a button number is already serving, keyed by number. An empty tag marks a number that is taken
    /// without a label of its own.
    /// </summary>
    private readonly Dictionary<int, string> _claims = [];

    /// <summary>
    /// The resolved routing of each UltraLink slot in use, keyed by slot.
    /// </summary>
    private readonly Dictionary<int, SlotRouting> _routings = [];

    /// <summary>
    /// The buttons a wheel gave a second action, keyed by the output number sent on hold. The output numbers are
    /// taken from the highest button down.
    /// </summary>
    private readonly Dictionary<int, (int Button, ButtonModeSetting Setting)> _holdOutputs = [];

    /// <summary>
    /// Every tile on the page, each shown pressed while held and marked once it has been pressed.
    /// </summary>
    public List<InputTestTileViewModel> Tiles { get; } = [];
    /// <summary>
    /// Groups of wheel buttons in page order: front buttons, hold outputs when there are any, then
    /// paddles and shifters. With no layout it holds a single plain group.
    /// </summary>
    public List<InputTestTileGroupViewModel> WheelButtonGroups { get; } = [];
    /// <summary>
    /// Left then right clutch button tiles, for whichever of the two the wheel reports.
    /// </summary>
    public List<InputTestTileViewModel> ClutchButtons { get; } = [];
    /// <summary>
    /// One column per push encoder, ordered by display number rather than by slot index.
    /// </summary>
    public List<InputTestPushEncoderViewModel> PushEncoders { get; } = [];
    public List<InputTestRotaryViewModel> ThumbEncoders { get; } = [];
    public List<InputTestRotaryViewModel> FunkySwitches { get; } = [];
    /// <summary>
    /// Every tile made through EncoderTile, which covers push-encoder, thumb-encoder and
    /// funky-switch tiles but not the UltraLink mode tiles.
    /// </summary>
    public List<InputTestTileViewModel> EncoderTiles { get; } = [];
    /// <summary>
    /// One row per UltraLink slot with modes allocated, in display-number order.
    /// </summary>
    public List<InputTestUltraLinkRowViewModel> UltraLinkRows { get; } = [];
    /// <summary>
    /// A summary of each UltraLink row's current mode, added as each row is built.
    /// </summary>
    public List<InputControlMapModeState> ModeStates { get; } = [];
    /// <summary>
    /// Stays empty when there is no UltraLink map; otherwise it holds the free-button and
    /// hold-output sentences.
    /// </summary>
    public string UltraLinkFootnote { get; private set; } = string.Empty;

    /// <summary>The wheel's hat switches and the control each one operates.</summary>
    public List<(int HatIndex, string Subtitle)> HatSubtitles { get; } = [];
    /// <summary>
    /// Sentences for hats that have no matching funky switch, joined by spaces.
    /// </summary>
    public string HatNote { get; private set; } = string.Empty;
    public string ClutchModeText { get; private set; } = string.Empty;
    public string BiteText { get; private set; } = string.Empty;
    /// <summary>
    /// Set only for combined or launch clutch mode with a reported bite point; null otherwise.
    /// </summary>
    public double? BitePercent { get; private set; }
    public List<InputControlMapAnalog> AnalogPaddles { get; } = [];
    /// <summary>
    /// Both buttons of each rotary, keyed by button number, so a press on either one can be traced
    /// back to its rotary and direction.
    /// </summary>
    public Dictionary<int, InputControlMapRotary> Rotaries { get; } = [];

    /// <summary>
    /// Comes straight from the layout, so it is null whenever no layout is known.
    /// </summary>
    public ClutchAdcLayout? ClutchAdc => _layout?.ClutchAdc;

    private InputControlMap(InputControlMapSource source, IReadOnlySet<int> latched, IReadOnlySet<int> held)
    {
        _source = source;
        _latched = latched;
        _held = held;
        // Resolved once here because several later passes read the layout.
        _layout = source.Wheel is { } wheel ? WheelControlLayout.ForWheel(wheel.Id) : null;
    }

    /// <summary>Builds the control map from the configuration and the button presses seen so far.</summary>
    public static InputControlMap Build(InputControlMapSource source, IReadOnlySet<int> latched, IReadOnlySet<int> held)
    {
        // The resolve steps must come first. Front tiles read claims and hold outputs, encoder
        // columns read claims and routings, and the footnote reads hold outputs, so moving a build
        // step ahead of them would leave tiles untagged and captions wrong.
        InputControlMap map = new(source, latched, held);
        map.ResolveUltraLinkRoutings();
        map.ResolveHoldOutputs();
        map.BuildWheelButtons();
        map.BuildClutch();
        map.BuildEncoders();
        map.BuildUltraLink();
        map.BuildHats();
        return map;
    }

    /// <summary>
    /// Every display string is formatted with the current culture, so numbers such as hold
    /// thresholds and travel percentages follow the user's locale.
    /// </summary>
    private static string Format(string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);

    /// <summary>Items joined with the list separator, the last one set apart by the pair format.</summary>
    private static string JoinPair(IReadOnlyList<string> items) => items.Count switch
    {
        0 => string.Empty,
        1 => items[0],
        _ => Format(DeviceInputTestStrings.List_PairFormat, string.Join(DeviceInputTestStrings.List_Separator, items.Take(items.Count - 1)), items[^1]),
    };

    /// <summary>
    /// Maps a slot index to the number the user sees, using the wheel's own numbering; columns and
    /// rows are sorted by this number, not by slot.
    /// </summary>
    private int DisplayNumber(int slot) => Wheel.EncoderDisplayNumberOf(_source.Wheel, slot);

    /// <summary>
    /// A layout turns a zero-based direct-input index into the wheel's button number; without one
    /// the index is only shifted by one, so index 0 becomes button 1.
    /// </summary>
    private int DirectButton(int index) => _layout?.DirectButton(index) ?? index + 1;

    private InputTestTileViewModel Add(InputTestTileViewModel tile)
    {
        // The tile's number is checked against both sets: the held set decides whether it looks
        // pressed now, and the latched set whether it counts as tested.
        tile.IsPressed = _held.Contains(tile.Number);
        // A tile that is not countable never shows as having been pressed, even when its number is
        // latched.
        tile.HasBeenPressed = tile.IsCountable && _latched.Contains(tile.Number);
        // Every tile on the page passes through here, so Tiles holds the same objects that the
        // groups, columns and rows hold.
        Tiles.Add(tile);
        return tile;
    }

    /// <summary>
    /// Whether a number is already serving another control.
    /// </summary>
    private bool IsClaimed(int number) => _claims.ContainsKey(number);

    /// <summary>
    /// Gives an empty tag both for unclaimed numbers and for numbers claimed without a label, so
    /// callers that must tell the two apart use IsClaimed.
    /// </summary>
    private string ClaimTag(int number) => _claims.GetValueOrDefault(number, string.Empty);

    /// <summary>
    /// Resolves, for each UltraLink slot in use, what it is linked to and which buttons that takes, and records what
    /// the numbers it uses now mean.
    /// </summary>
    private void ResolveUltraLinkRoutings()
    {
        UltralinkButtonMap? map = _source.UltraLinkMap;
        // Without a map no routings or claims are made, so every encoder falls back to its own
        // captions.
        if (map is null) return;

        // Only slots with at least one mode allocated take part; the others get no routing and
        // claim nothing.
        foreach (UltralinkButtonSlot slot in map.Slots.Where(static slot => slot.AllocatedModeCount > 0))
        {
            int slotIndex = slot.SlotIndex;
            // Without an UltraLink config a slot counts as not inverted.
            bool inverted = _source.UltraLinkConfig?.IsInverted(slotIndex) ?? false;

            // How it is linked, when it is.
            UltraLinkCaptureSlot? capture = _source.UltraLinkCapture is { } snapshot && slotIndex < snapshot.Slots.Count && snapshot.Slots[slotIndex].IsLinked
                                              ? snapshot.Slots[slotIndex]
                                              : null;

            // The slot's own push button, when the layout has a push encoder at that index; its
            // column uses push, push plus one and two for rotation, and push plus three and four
            // for pushed rotation. The switch below then gives the buttons the link takes over and
            // a name for it: two direct buttons, the four rotation buttons after another encoder's
            // push, a thumb encoder's or funky switch's pair, or, when unlinked, this encoder's
            // own pushed-rotation pair. Example: push 20 unlinked takes 23 and 24.
            int? pushButton = _layout is not null && slotIndex < _layout.PushEncoders.Count ? _layout.PushEncoders[slotIndex] : null;

            (int[] linkedSources, string alternateName) = capture?.Kind switch
            {
                UltraLinkSourceKind.Buttons => (new[] { DirectButton(capture.LinkA), DirectButton(capture.LinkB) }, Format(DeviceInputTestStrings.Source_ButtonsFormat, DirectButton(capture.LinkA), DirectButton(capture.LinkB))),
                UltraLinkSourceKind.PushEncoder => ((_layout is null || capture.LinkA >= _layout.PushEncoders.Count) ? Array.Empty<int>() : Enumerable.Range(_layout.PushEncoders[capture.LinkA] + 1, 4).ToArray(), Format(DeviceInputTestStrings.Source_EncoderFormat, DisplayNumber(capture.LinkA))),
                UltraLinkSourceKind.ThumbEncoder => ((_layout is null || capture.LinkA >= _layout.ThumbEncoders.Count) ? Array.Empty<int>() : new[] { _layout.ThumbEncoders[capture.LinkA], _layout.ThumbEncoders[capture.LinkA] + 1 }, Format(DeviceInputTestStrings.Source_ThumbFormat, capture.LinkA + 1)),
                UltraLinkSourceKind.FunkyEncoder => ((_layout is null || capture.LinkA >= _layout.FunkySwitches.Count) ? Array.Empty<int>() : new[] { _layout.FunkySwitches[capture.LinkA].RotateButton, _layout.FunkySwitches[capture.LinkA].RotateButton + 1 }, Format(DeviceInputTestStrings.Source_FunkyFormat, capture.LinkA + 1)),
                _ => (pushButton is { } first ? new[] { first + 3, first + 4 } : Array.Empty<int>(), DeviceInputTestStrings.Source_PushRotate),
            };

            // The slot's own rotation buttons are marked as taken with no label, so they count as
            // claimed while their caption still reads as native.
            if (pushButton is { } push)
            {
                _claims.TryAdd(push + 1, string.Empty);
                _claims.TryAdd(push + 2, string.Empty);
            }

            // An unlinked slot claims its pushed-rotation pair with an empty tag; a linked slot
            // tags the borrowed buttons with what they now do for this encoder, adjust when
            // inverted and select otherwise.
            string claimTag = capture is null
                ? string.Empty
                : Format(inverted ? DeviceInputTestStrings.Tag_EncoderAdjustFormat : DeviceInputTestStrings.Tag_EncoderSelectFormat, DisplayNumber(slotIndex));

            // TryAdd keeps the first claim, so a number already claimed by an earlier slot keeps
            // that slot's tag.
            foreach (int button in linkedSources)
                _claims.TryAdd(button, claimTag);

            // Unlinked slots are recorded with kind None; the encoder column uses that to caption
            // its pushed rotation as the UltraLink control.
            _routings[slotIndex] = new SlotRouting(slotIndex, inverted, capture?.Kind ?? UltraLinkSourceKind.None, alternateName);
        }
    }

    /// <summary>
    /// Numbers the buttons a wheel gave a second action, counting down from the highest button.
    /// </summary>
    private void ResolveHoldOutputs()
    {
        // Front buttons and modes are paired by position, so with no layout or no modes the loop
        // does nothing.
        IReadOnlyList<int> frontButtons = _layout?.FrontButtons ?? [];
        IReadOnlyList<ButtonModeSetting> modes = _source.ButtonModes ?? [];
        int nextOutput = HighestButton;

        // Only positions present in both lists are read, so extra modes or extra buttons are
        // ignored.
        for (int index = 0; index < Math.Min(frontButtons.Count, modes.Count); index++)
        {
            ButtonMode mode = modes[index].Mode;
            if (mode is not (ButtonMode.Secondary or ButtonMode.LayeredHold)) continue;
            // Outputs are handed out in front-button order from 128 down. Example: modes Normal,
            // Secondary, LayeredHold give the button at position 1 output 128 and the one at
            // position 2 output 127.
            _holdOutputs[nextOutput--] = (frontButtons[index], modes[index]);
        }
    }

    /// <summary>
    /// Builds the button groups: the front buttons, their hold outputs, and the paddles and shifters. Without a
    /// known layout, every button but the clutch buttons goes in one group.
    /// </summary>
    private void BuildWheelButtons()
    {
        if (_layout is null)
        {
            // The UltraLink map's main button count is used when a map exists, so encoder buttons
            // past it are left to the UltraLink rows.
            int buttonCount = _source.UltraLinkMap?.MainButtonCount ?? _source.ButtonCount;
            // Null entries in this array never equal a button number, so a wheel without clutch
            // buttons excludes nothing.
            int?[] clutchButtons = [_source.Wheel?.LeftClutchButtonNumber, _source.Wheel?.RightClutchButtonNumber];
            // Math.Max keeps a negative count from reaching Enumerable.Range, which throws on one.
            InputTestTileViewModel[] tiles = Enumerable.Range(1, Math.Max(0, buttonCount))
                .Where(number => !clutchButtons.Contains(number))
                .Select(number => Add(new InputTestTileViewModel(number, InputTestLane.Buttons) { ReleaseHoldFormat = DeviceInputTestStrings.Event_PressedHeldFormat }))
                .ToArray();
            // An empty group is not added.
            if (tiles.Length > 0) WheelButtonGroups.Add(new InputTestTileGroupViewModel(DeviceInputTestStrings.Group_Buttons, tiles));
            return;
        }

        IReadOnlyList<ButtonModeSetting> modes = _source.ButtonModes ?? [];

        List<InputTestTileViewModel> front = [];
        // Tiles are ordered by button number, but each button's mode is found by its position in
        // the layout, because modes are stored in layout order.
        foreach (int number in _layout.FrontButtons.Order())
        {
            int index = IndexOf(_layout.FrontButtons, number);
            // A button whose position lies beyond the mode list gets no setting and shows as a
            // plain button.
            ButtonModeSetting? setting = index >= 0 && index < modes.Count ? modes[index] : null;
            front.Add(Add(FrontTile(number, setting)));
        }
        WheelButtonGroups.Add(new InputTestTileGroupViewModel(DeviceInputTestStrings.Group_FrontButtons, front));

        if (_holdOutputs.Count > 0)
        {
            // Hold-output tiles run from 128 downward, each labelled with the front button held to
            // produce it and with its mode's hold threshold.
            InputTestTileViewModel[] outputTiles = _holdOutputs.OrderByDescending(static entry => entry.Key).Select(entry => Add(new InputTestTileViewModel(entry.Key, InputTestLane.Buttons) { SubLabel = Format(DeviceInputTestStrings.SubLabel_HeldFormat, entry.Value.Button), EventInput = Format(DeviceInputTestStrings.Event_ButtonFormat, entry.Value.Button), PressText = Format(entry.Value.Setting.Mode == ButtonMode.Secondary ? DeviceInputTestStrings.Event_SecondaryFormat : DeviceInputTestStrings.Event_LayeredFormat, entry.Value.Setting.HoldThresholdSeconds) })).ToArray();
            WheelButtonGroups.Add(new InputTestTileGroupViewModel(DeviceInputTestStrings.Group_HoldOutputs, outputTiles));
        }

        // Shifters and analog paddles share one group, shifters first.
        List<InputTestTileViewModel> modifiers = _layout.ShifterButtons
            .Select(number => Add(new InputTestTileViewModel(number, InputTestLane.Buttons) { SubLabel = DeviceInputTestStrings.SubLabel_Shifter, ReleaseHoldFormat = DeviceInputTestStrings.Event_PressedHeldFormat })).ToList();
        foreach (AnalogButtonLayout analog in _layout.AnalogButtons)
        {
            // An analog paddle counts as pressed at its travel percentage, which is shown both as
            // its tag and in its press text.
            InputTestTileViewModel tile = Add(new InputTestTileViewModel(analog.Button, InputTestLane.Buttons) { SubLabel = AnalogName(analog.Role), EventInput = AnalogName(analog.Role), TagText = Format(DeviceInputTestStrings.Tag_TravelFormat, analog.PressPercent), TagIcon = SymbolRegular.Hand24, PressText = Format(DeviceInputTestStrings.Event_PressedAtTravelFormat, analog.PressPercent) });
            modifiers.Add(tile);
            // The analog entry keeps a reference to the same tile that sits in the group.
            AnalogPaddles.Add(new InputControlMapAnalog(analog, AnalogName(analog.Role), tile));
        }
        if (modifiers.Count > 0) WheelButtonGroups.Add(new InputTestTileGroupViewModel(DeviceInputTestStrings.Group_PaddlesAndShifters, modifiers));
    }

    /// <summary>One front button's tile, tagged with its claim or with its button mode.</summary>
    private InputTestTileViewModel FrontTile(int number, ButtonModeSetting? setting)
    {
        // A claimed button shows only its claim and no mode tag, because its number is serving
        // another control.
        if (IsClaimed(number))
            return new InputTestTileViewModel(number, InputTestLane.Buttons) { IsClaimed = true, TagText = ClaimTag(number), TagIcon = SymbolRegular.Person16 };

        // FirstOrDefault yields an entry with key 0 when no output belongs to this button, and the
        // greater-than-zero test turns that into null.
        int? heldOutput = _holdOutputs.FirstOrDefault(entry => entry.Value.Button == number).Key is { } output and > 0 ? output : null;
        // Secondary and layered-hold buttons are tagged with their threshold and output only when
        // an output was found; otherwise they look like plain buttons. Toggle tiles report on and
        // off instead of a hold time.
        return setting?.Mode switch
        {
            ButtonMode.Toggle     => new InputTestTileViewModel(number, InputTestLane.Buttons) { TagText = DeviceInputTestStrings.Tag_Toggle, TagIcon = SymbolRegular.ToggleLeft16, PressText = DeviceInputTestStrings.Event_ToggleOn, ReleaseText = DeviceInputTestStrings.Event_ToggleOff },
            ButtonMode.Secondary    => heldOutput is { } held ? new InputTestTileViewModel(number, InputTestLane.Buttons) { TagText = Format(DeviceInputTestStrings.Tag_SecondaryFormat, setting.HoldThresholdSeconds, held), TagIcon = SymbolRegular.Hand24, ReleaseHoldFormat = DeviceInputTestStrings.Event_PressedHeldFormat } : new InputTestTileViewModel(number, InputTestLane.Buttons) { ReleaseHoldFormat = DeviceInputTestStrings.Event_PressedHeldFormat },
            ButtonMode.LayeredHold  => heldOutput is { } held ? new InputTestTileViewModel(number, InputTestLane.Buttons) { TagText = Format(DeviceInputTestStrings.Tag_LayeredFormat, setting.HoldThresholdSeconds, held), TagIcon = SymbolRegular.Hand24, ReleaseHoldFormat = DeviceInputTestStrings.Event_PressedHeldFormat } : new InputTestTileViewModel(number, InputTestLane.Buttons) { ReleaseHoldFormat = DeviceInputTestStrings.Event_PressedHeldFormat },
            _                       => new InputTestTileViewModel(number, InputTestLane.Buttons) { ReleaseHoldFormat = DeviceInputTestStrings.Event_PressedHeldFormat },
        };
    }

    /// <summary>The two clutch buttons and the clutch controls, mode, bite point and master clutch setting.</summary>
    private void BuildClutch()
    {
        // The clutch buttons are greyed and tagged as button-mode-only whenever a clutch mode is
        // reported and it is not Button; with no mode reported they stay active.
        bool available = _source.ClutchMode is { } mode && mode != ClutchMode.Button;

        // Left is listed before right; a side whose number is null gets no tile.
        foreach ((int? number, string name) in new[] { (_source.Wheel?.LeftClutchButtonNumber, DeviceInputTestStrings.Clutch_LeftTitle), (_source.Wheel?.RightClutchButtonNumber, DeviceInputTestStrings.Clutch_RightTitle) })
        {
            if (number is int clutchButton)
                ClutchButtons.Add(Add(new InputTestTileViewModel(clutchButton, InputTestLane.Buttons) { SubLabel = name, EventInput = name, IsInactive = available, TagText = available ? DeviceInputTestStrings.Tag_ButtonModeOnly : string.Empty, TagIcon = SymbolRegular.GridNine24, ReleaseHoldFormat = DeviceInputTestStrings.Event_PressedHeldFormat }));
        }

        // The master side appears only in the combined and launch texts; any other value leaves it
        // empty, which picks the format without a side.
        string master = _source.MasterClutch switch { Clutch.Right => DeviceInputTestStrings.Master_Right, Clutch.Left => DeviceInputTestStrings.Master_Left, _ => string.Empty };
        ClutchModeText = _source.ClutchMode switch
        {
            ClutchMode.Combined => master.Length > 0 ? Format(DeviceInputTestStrings.ClutchMode_CombinedFormat, master) : DeviceInputTestStrings.ClutchMode_Combined,
            ClutchMode.Launch   => master.Length > 0 ? Format(DeviceInputTestStrings.ClutchMode_LaunchFormat, master) : DeviceInputTestStrings.ClutchMode_Launch,
            ClutchMode.Separate => DeviceInputTestStrings.ClutchMode_Separate,
            ClutchMode.Button   => DeviceInputTestStrings.ClutchMode_Button,
            ClutchMode.Auto     => DeviceInputTestStrings.ClutchMode_Auto,
            ClutchMode.None     => DeviceInputTestStrings.ClutchMode_None,
            _                   => string.Empty,
        };

        // The bite point is shown only in the two modes that name a master clutch, and only when
        // one was reported.
        if (_source.ClutchMode is ClutchMode.Combined or ClutchMode.Launch && _source.BitePoint is { } bite)
        {
            BitePercent = bite;
            BiteText = Format(DeviceInputTestStrings.Bite_Format, bite);
        }
    }

    /// <summary>The encoders, a column per physical encoder, and the thumb encoders and funky switches apart.</summary>
    private void BuildEncoders()
    {
        // With no layout there are no known encoder positions, so no columns, thumb encoders or
        // funky switches are built.
        if (_layout is null) return;

        // The encoder columns follow the display number order.
        foreach (int slot in Enumerable.Range(0, _layout.PushEncoders.Count).OrderBy(DisplayNumber))
            PushEncoders.Add(PushEncoderColumn(slot, _layout.PushEncoders[slot]));

        // Thumb encoders and funky switches are numbered from 1 in layout order, not by display
        // number.
        for (int index = 0; index < _layout.ThumbEncoders.Count; index++)
        {
            int firstButton = _layout.ThumbEncoders[index];
            string clockwise = Format(DeviceInputTestStrings.Event_ThumbFormat, index + 1);
            string name = Format(DeviceInputTestStrings.Thumb_NameFormat, index + 1);
            // Acceleration is looked up by rotary number: push encoders by slot index, thumb
            // encoders by 5 plus their index, funky switches by 11 plus theirs.
            bool accelerated = IsAccelerated(5 + index);
            ThumbEncoders.Add(new InputTestRotaryViewModel
            {
                Name = name, IsAccelerated = accelerated,
                Tiles = RotaryPair(firstButton, clockwise, DeviceInputTestStrings.Event_Clockwise, DeviceInputTestStrings.Event_Counterclockwise)
            });
            // Registered under its clockwise button so a press on either of its two buttons maps
            // back to this thumb encoder.
            AddRotary(firstButton, name, accelerated);
        }

        for (int index = 0; index < _layout.FunkySwitches.Count; index++)
        {
            FunkySwitchLayout funky = _layout.FunkySwitches[index];
            string eventInput = Format(DeviceInputTestStrings.Event_FunkyFormat, index + 1);
            string name = Format(DeviceInputTestStrings.Funky_NameFormat, index + 1);
            bool accelerated = IsAccelerated(11 + index);
            AddRotary(funky.RotateButton, name, accelerated);
            IReadOnlyList<InputTestTileViewModel> rotation = RotaryPair(funky.RotateButton, eventInput, DeviceInputTestStrings.Event_Clockwise, DeviceInputTestStrings.Event_Counterclockwise);
            // The funky switch's push tile follows its rotation pair and has no glyph.
            List<InputTestTileViewModel> tiles = [.. rotation, EncoderTile(funky.PushButton, eventInput, DeviceInputTestStrings.Event_Pushed, default, DeviceInputTestStrings.SubLabel_Push)];
            // The caption ties this switch to the hat of the same number, matching the hat
            // subtitles built later.
            FunkySwitches.Add(new InputTestRotaryViewModel { Name = name, IsAccelerated = accelerated, Tiles = tiles, Caption = Format(DeviceInputTestStrings.Funky_HatFormat, index + 1) });
        }
    }

    /// <summary>One encoder column: the push, its rotation and pushed rotation, and how its UltraLink is linked.</summary>
    private InputTestPushEncoderViewModel PushEncoderColumn(int slot, int pushButton)
    {
        int displayNumber = DisplayNumber(slot);
        string eventInput = Format(DeviceInputTestStrings.Event_EncoderFormat, displayNumber);
        // Bit n of the push mask belongs to slot n. Example: mask 5, binary 101, makes slots 0 and
        // 2 act on release.
        bool pushOnRelease = (_source.EncoderPushMask >> slot & 1) != 0;
        // Routing is null for slots the UltraLink map does not use.
        _routings.TryGetValue(slot, out SlotRouting? routing);

        // The push tile carries the on-press or on-release tag in place of a sublabel.
        InputTestTileViewModel push = EncoderTile(pushButton, eventInput, DeviceInputTestStrings.Event_Pushed, default, "", pushOnRelease ? DeviceInputTestStrings.Tag_OnRelease : DeviceInputTestStrings.Tag_OnPress, pushOnRelease ? SymbolRegular.Hand24 : SymbolRegular.HandWave24);
        IReadOnlyList<InputTestTileViewModel> rotate = RotaryPair(pushButton + 1, eventInput, DeviceInputTestStrings.Event_Clockwise, DeviceInputTestStrings.Event_Counterclockwise);
        // Only the plain rotation is registered as a rotary; the pushed-rotation pair is not.
        AddRotary(pushButton + 1, eventInput, IsAccelerated(slot));
        IReadOnlyList<InputTestTileViewModel> pushRotate = RotaryPair(pushButton + 3, eventInput, DeviceInputTestStrings.Event_PushedClockwise, DeviceInputTestStrings.Event_PushedCounterclockwise);

        // With a routing, plain rotation selects when inverted and adjusts otherwise; without one,
        // the caption comes from any claim another slot placed on the first rotation button.
        string rotateCaption = routing is not null ? (routing.Inverted ? DeviceInputTestStrings.Caption_UltraLinkSelects : DeviceInputTestStrings.Caption_UltraLinkAdjusts) : RotaryCaption(pushButton + 1);
        // Pushed rotation is captioned as the UltraLink's other role only when the slot is routed
        // and unlinked, since then its own pushed pair stands in. Example: routed, unlinked, not
        // inverted gives rotation adjusts and pushed rotation selects.
        string pushRotateCaption = routing is null || routing.LinkKind != UltraLinkSourceKind.None ? RotaryCaption(pushButton + 3) : (routing.Inverted ? DeviceInputTestStrings.Caption_UltraLinkAdjusts : DeviceInputTestStrings.Caption_UltraLinkSelects);

        // The current mode is shown only for routed slots, and the link text only when something
        // is actually linked.
        return new InputTestPushEncoderViewModel
        {
            Title = Format(DeviceInputTestStrings.Encoder_TitleFormat, displayNumber),
            NowText = routing is not null && CurrentModeName(slot) is { } mode ? Format(DeviceInputTestStrings.Encoder_NowFormat, mode) : string.Empty,
            Push = push, Rotate = rotate, RotateCaption = rotateCaption,
            PushRotate = pushRotate, PushRotateCaption = pushRotateCaption,
            LinkText = routing is not null && routing.LinkKind != UltraLinkSourceKind.None ? Format(routing.Inverted ? DeviceInputTestStrings.Link_AdjustFormat : DeviceInputTestStrings.Link_SelectFormat, routing.AlternateName) : string.Empty,
        };
    }

    /// <summary>Whether acceleration is enabled for the rotary with the given device number.</summary>
    private bool IsAccelerated(int rotary) => _source.SmartControls?.Config.IsAccelerationEnabled(rotary) ?? false;

    private void AddRotary(int clockwise, string name, bool accelerated)
    {
        // Both entries point at the clockwise number with a direction flag; a later rotary on the
        // same numbers replaces them.
        Rotaries[clockwise] = new InputControlMapRotary(clockwise, name, true, accelerated);
        Rotaries[clockwise + 1] = new InputControlMapRotary(clockwise, name, false, accelerated);
    }

    /// <summary>The caption left of one rotate tile: what a claim names it, or that it sends its own buttons.</summary>
    private string RotaryCaption(int number)
    {
        // An empty tag, whether claimed or not, falls back to the native-buttons caption.
        string claim = ClaimTag(number);
        return claim.Length > 0 ? claim : DeviceInputTestStrings.Caption_NativeButtons;
    }

    /// <summary>A rotary's two tiles side by side, clockwise first.</summary>
    private IReadOnlyList<InputTestTileViewModel> RotaryPair(int clockwise, string eventInput, string clockwiseText, string counterclockwiseText) =>
    [
        EncoderTile(clockwise, eventInput, clockwiseText, SymbolRegular.ArrowClockwise20),
        EncoderTile(clockwise + 1, eventInput, counterclockwiseText, SymbolRegular.ArrowCounterclockwise20),
    ];

    /// <summary>
    /// One tile on an encoder's column, also listed among the encoder tiles.
    /// </summary>
    private InputTestTileViewModel EncoderTile(int number, string eventInput, string pressText, SymbolRegular glyph = default, string subLabel = "", string tag = "", SymbolRegular tagIcon = SymbolRegular.GridNine24)
    {
        // Claimed tiles are flagged but keep their own press text; the claim tag is not copied
        // onto them.
        bool claimed = IsClaimed(number);
        InputTestTileViewModel tile = Add(new InputTestTileViewModel(number, InputTestLane.Encoders) { Glyph = glyph, SubLabel = subLabel, EventInput = eventInput, PressText = pressText, IsClaimed = claimed, TagText = tag, TagIcon = tagIcon });
        // The same tile object goes into both Tiles and EncoderTiles.
        EncoderTiles.Add(tile);

        return tile;
    }

    /// <summary>The mode a rotary is in now from the UltraLink status, or none when it has not reported yet.</summary>
    private string? CurrentModeName(int slot)
    {
        SimOs.Shared.Devices.UltralinkStatus? status = _source.UltraLinkStatus;
        // CurrentMode is 1-based and 0 until the encoder reports; a slot past the status list also
        // reads as 0.
        int mode = status is not null && slot < status.Encoders.Count ? status.Encoders[slot].CurrentMode : 0;
        int slotCount = _source.UltraLinkMap?.Slots.FirstOrDefault(entry => entry.SlotIndex == slot)?.AllocatedModeCount ?? 0;
        // Modes outside the allocated range give null. Example: mode 3 on a slot with 2 modes
        // gives null, while mode 2 gives the name of zero-based mode 1.
        return mode < 1 || mode > slotCount ? null : ModeName(slot, mode - 1);
    }

    /// <summary>
    /// The name a mode shows: its label when it has one, otherwise its number. A bite mode shows as the bite.
    /// </summary>
    private string ModeName(int slot, int mode)
    {
        // A bite mode takes precedence over any label.
        if (_source.SmartControls?.Config.IsBiteModeEnabled(slot, mode) ?? false)
            return DeviceInputTestStrings.UltraLink_Bite;

        // Both levels of the label lists are bounds-checked, so a missing label falls back to the
        // mode number.
        string? label = slot < _source.ModeLabels.Count && mode < _source.ModeLabels[slot].Count ? _source.ModeLabels[slot][mode] : null;
        // A label made only of whitespace counts as missing; mode index 0 shows as 1.
        return string.IsNullOrWhiteSpace(label) ? Format(DeviceInputTestStrings.UltraLink_ModeNumberFormat, mode + 1) : label;
    }

    /// <summary>
    /// Builds one row per UltraLink encoder in use, each mode with its current mode marked and with the buttons it
    /// sends in its two directions.
    /// </summary>
    private void BuildUltraLink()
    {
        UltralinkButtonMap? map = _source.UltraLinkMap;
        // Without a map the rows stay empty and the footnote keeps its empty default.
        if (map is null) return;

        // Maps each slot and mode to its clockwise and counterclockwise button; a missing entry
        // reads as (0, 0).
        Dictionary<(int Slot, int Mode), (int Clockwise, int Counterclockwise)> pairs = [];
        // Starts at the main button count, so with no encoder buttons past it the free range
        // begins right after the main buttons.
        int lastUltraLinkButton = map.MainButtonCount;

        // Every number above the main buttons up to 128 is resolved, and numbers that are not
        // encoder buttons are skipped.
        for (int number = map.MainButtonCount + 1; number <= HighestButton; number++)
        {
            UltralinkButtonAssignment buttonAssignment = map.Resolve(number);
            if (!buttonAssignment.IsEncoderButton) continue;

            // Ends as the highest encoder button found, since numbers rise through the loop.
            lastUltraLinkButton = number;
            (int clockwise, int counterclockwise) = pairs.GetValueOrDefault((buttonAssignment.EncoderSlot, buttonAssignment.ModeIndex));
            // Each direction fills its half of the pair and keeps the half already stored, so the
            // two buttons can arrive in either order.
            pairs[(buttonAssignment.EncoderSlot, buttonAssignment.ModeIndex)] = buttonAssignment.IsTurnRight ? (number, counterclockwise) : (clockwise, number);
        }

        IEnumerable<UltralinkButtonSlot> allocatedSlots = map.Slots.Where(static slot => slot.AllocatedModeCount > 0);
        // Rows follow display-number order, like the encoder columns.
        foreach (UltralinkButtonSlot slot in allocatedSlots.OrderBy(slot => DisplayNumber(slot.SlotIndex)))
            UltraLinkRows.Add(UltraLinkRow(slot, pairs));

        UltraLinkFootnote = Footnote(lastUltraLinkButton);
    }

    private InputTestUltraLinkRowViewModel UltraLinkRow(UltralinkButtonSlot slot, Dictionary<(int Slot, int Mode), (int Clockwise, int Counterclockwise)> pairs)
    {
        int slotIndex = slot.SlotIndex;
        int displayNumber = DisplayNumber(slotIndex);
        string encoderName = Format(DeviceInputTestStrings.Event_EncoderFormat, displayNumber);
        SimOs.Shared.Devices.UltralinkStatus? status = _source.UltraLinkStatus;
        SimOs.Shared.Devices.UltralinkEncoderStatus? reported = status is not null && slotIndex < status.Encoders.Count ? status.Encoders[slotIndex] : null;
        int currentMode = reported?.CurrentMode ?? 0; // 1-based; 0 until the encoder has reported.
        List<InputTestUltraLinkModeViewModel> modes = [];
        // Collects the nonzero buttons of every mode so the row can show its lowest and highest.
        List<int> capturedButtons = [];

        for (int modeIndex = 0; modeIndex < slot.AllocatedModeCount; modeIndex++)
        {
            string modeName = ModeName(slotIndex, modeIndex);
            bool isBite = _source.SmartControls?.Config.IsBiteModeEnabled(slotIndex, modeIndex) ?? false;
            (int clockwise, int counterclockwise) = pairs.GetValueOrDefault((slotIndex, modeIndex));
            // A zero means that direction had no button, so it is left out of the range.
            capturedButtons.AddRange(new[] { clockwise, counterclockwise }.Where(static number => number > 0));

            // Bite modes get no tiles; every other mode gets a clockwise and a counterclockwise
            // tile, named after the mode.
            modes.Add(new InputTestUltraLinkModeViewModel
            {
                Name = modeName, IsCurrent = modeIndex + 1 == currentMode, IsBite = isBite,
                Tiles = isBite
                    ? []
                    :
                    [
                        UltraLinkTile(clockwise, encoderName, modeName, true),
                        UltraLinkTile(counterclockwise, encoderName, modeName, false),
                    ],
            });
        }

        // A slot missing from the routings reads as not inverted, with pushed rotation as the
        // alternate control.
        _routings.TryGetValue(slotIndex, out SlotRouting? routing);
        string alternateName = routing?.AlternateName ?? DeviceInputTestStrings.Source_PushRotate;
        bool isInverted = routing?.Inverted ?? false;
        // The current mode name is filled in only when the reported mode lies within the allocated
        // modes.
        ModeStates.Add(new InputControlMapModeState(slotIndex, displayNumber, encoderName, currentMode, slot.AllocatedModeCount, currentMode >= 1 && currentMode <= slot.AllocatedModeCount ? ModeName(slotIndex, currentMode - 1) : string.Empty));

        // Not inverted, the alternate control selects and rotation adjusts; inverted swaps the two
        // roles. The range runs from the lowest to the highest captured button.
        return new InputTestUltraLinkRowViewModel
        {
            Title = encoderName,
            RangeText = capturedButtons.Count > 0 ? Format(DeviceInputTestStrings.UltraLink_RangeFormat, capturedButtons.Min(), capturedButtons.Max()) : string.Empty,
            SelectText = Format(DeviceInputTestStrings.Link_SelectFormat, isInverted ? DeviceInputTestStrings.Source_Rotate : alternateName),
            AdjustText = Format(DeviceInputTestStrings.Link_AdjustFormat, isInverted ? alternateName : DeviceInputTestStrings.Source_Rotate),
            Modes = modes,
        };
    }

    /// <summary>
    /// UltraLink mode tiles go into Tiles but not into EncoderTiles.
    /// </summary>
    private InputTestTileViewModel UltraLinkTile(int number, string encoderName, string modeName, bool isTurnRight) =>
        Add(new InputTestTileViewModel(number, InputTestLane.Encoders) { Glyph = isTurnRight ? SymbolRegular.ArrowClockwise20 : SymbolRegular.ArrowCounterclockwise20, EventInput = encoderName, PressText = Format(DeviceInputTestStrings.Event_UltraLinkFormat, modeName, isTurnRight ? DeviceInputTestStrings.UltraLink_TurnRight : DeviceInputTestStrings.UltraLink_TurnLeft) });

    /// <summary>
    /// Says which buttons past the last UltraLink button are free and which numbers the hold outputs take, so the map
    /// accounts for every button.
    /// </summary>
    private string Footnote(int lastUltraLinkButton)
    {
        List<string> sentences = [];

        // The lowest button a hold output took, or one past the highest button when there are none, so the free
        // buttons stop short of them.
        int firstHoldOutput = _holdOutputs.Count > 0 ? _holdOutputs.Keys.Min() : HighestButton + 1;
        // Holds the top of the free range: the greater of the button count and the last UltraLink
        // button, capped just below the first hold output. Example: 128 buttons, last UltraLink
        // button 100 and outputs 127 and 128 give free buttons 101 to 126.
        int firstFreeButton = Math.Min(Math.Max(_source.ButtonCount, lastUltraLinkButton), firstHoldOutput - 1);
        // When the button count or the cap leaves nothing above the last UltraLink button, no free
        // sentence is added. Example: 90 buttons with last UltraLink button 100 gives a top of
        // 100.
        if (firstFreeButton > lastUltraLinkButton)
            sentences.Add(Format(DeviceInputTestStrings.UltraLink_FreeFormat, lastUltraLinkButton + 1, firstFreeButton));

        if (_holdOutputs.Count > 0)
        {
            // Outputs are listed lowest first, and the held buttons are taken in the same order so
            // the two lists line up.
            KeyValuePair<int, (int Button, ButtonModeSetting Setting)>[] outputs = _holdOutputs.OrderBy(static entry => entry.Key).ToArray();
            // JoinPair joins all but the last item with the list separator and sets the last apart
            // with the pair format. Example: items a, b and c give the pair format of a and b
            // joined, with c.
            string buttons = JoinPair(outputs.Select(entry => Format(DeviceInputTestStrings.Button_RawIndexFormat, entry.Key)).ToArray());
            string held = JoinPair(outputs.Select(entry => entry.Value.Button.ToString(CultureInfo.CurrentCulture)).ToArray());
            // A single output uses the singular format.
            sentences.Add(Format(outputs.Length == 1 ? DeviceInputTestStrings.UltraLink_HoldOutputFormat : DeviceInputTestStrings.UltraLink_HoldOutputsFormat, buttons, held));
        }

        // Empty when there are neither free buttons nor hold outputs.
        return string.Join(" ", sentences);
    }

    /// <summary>The hat switches and the control each one operates.</summary>
    private void BuildHats()
    {
        List<string> notes = [];

        // With no layout each hat gets an empty subtitle. With one, hat i is named after the funky
        // switch at the same index, and hats beyond the funky switches get a note, numbered from
        // 1, instead of a subtitle.
        for (int index = 0; index < _source.HatCount; index++)
        {
            if (_layout is null)
                HatSubtitles.Add((index, string.Empty));
            else if (index < _layout.FunkySwitches.Count)
                HatSubtitles.Add((index, Format(DeviceInputTestStrings.Funky_NameFormat, index + 1)));
            else
                notes.Add(Format(DeviceInputTestStrings.Hat_NoControlFormat, index + 1, _source.Wheel?.Name ?? string.Empty));
        }

        HatNote = string.Join(" ", notes);
    }

    /// <summary>
    /// Any role other than the three named ones, including the top right paddle, takes the top
    /// right label.
    /// </summary>
    private static string AnalogName(AnalogButtonRole role) => role switch
    {
        AnalogButtonRole.TopPaddleLeft => DeviceInputTestStrings.SubLabel_TopPaddleLeft,
        AnalogButtonRole.ShifterLeft   => DeviceInputTestStrings.SubLabel_ShifterLeft,
        AnalogButtonRole.ShifterRight  => DeviceInputTestStrings.SubLabel_ShifterRight,
        _                              => DeviceInputTestStrings.SubLabel_TopPaddleRight,
    };

    /// <summary>
    /// Linear search returning the first match, or -1 when absent; with a duplicate number, the
    /// mode at its first position is used.
    /// </summary>
    private static int IndexOf(IReadOnlyList<int> values, int value)
    {
        for (int index = 0; index < values.Count; index++)
            if (values[index] == value) return index;
        return -1;
    }

    /// <summary>
    /// One UltraLink slot's routing: whether its rotation is inverted, what it is linked to, and the name of what
    /// stands in for the rotation.
    /// </summary>
    private sealed record SlotRouting(int Slot, bool Inverted, UltraLinkSourceKind LinkKind, string AlternateName);
}
