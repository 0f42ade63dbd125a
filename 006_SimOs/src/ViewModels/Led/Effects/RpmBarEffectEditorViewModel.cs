namespace SimOs.ViewModels.Led.Effects;

using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using SimOs.Core.Led.Effects;
using SimOs.Core.Led.Effects.Rendering;
using SimOs.Models.Data.Commands.Led;


/// <summary>
/// Edits a <see cref="RpmBarEffect" /> through a live-updating gradient strip plus an Auto / Manual mode
/// selector, redline colour + blink period, and a per-gear RPM threshold editor. Every edit raises
/// <see cref="Changed" />, so the effect from <see cref="IEffectEditorViewModel.BuildEffect" /> can be
/// previewed immediately.
/// </summary>
[ServiceRegistration]
public partial class RpmBarEffectEditorViewModel : ObservableObject, IEffectEditorViewModel
  {
    private static readonly RgbColor[] DefaultAutoRamp =
    [
        new( 0, 255, 0 ),
        new( 128, 255, 0 ),
        new( 255, 255, 0 ),
        new( 255, 128, 0 ),
        new( 255, 0, 0 )
        ];

    private int _barLedCount;

    private bool _loadingStops;

    private bool _stopsEdited;

    private bool _showsBarRamp;

    /// <inheritdoc />
    public event EventHandler? Changed;

    /// <summary>The live-editable gradient stops — sorted by their position when the effect is built.</summary>
    public ObservableCollection<GradientStopViewModel> GradientStops { get; } = [];

    /// <summary>Positional list API over <see cref="GradientStops" />, used to add stops.</summary>
    public GradientStopListViewModel StopList { get; }

    /// <summary>
    /// The stop the colour/position editor is bound to; picking one in the strip updates this, and the
    /// editor below edits its <see cref="GradientStopViewModel.Color" /> / <see
    /// cref="GradientStopViewModel.Position" />. Remove operates on this as well.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedStop), nameof(SelectedStopColor), nameof(SelectedStopPosition))]
    [NotifyCanExecuteChangedFor(nameof(RemoveSelectedStopCommand))]
    public partial GradientStopViewModel? SelectedStop { get; set; }

    /// <summary>True when a stop is selected.</summary>
    public bool HasSelectedStop => this.SelectedStop is not null;

    /// <summary>
    /// The selected stop's color, settable through the colour picker bound on screen; delegates to the stop's own
    /// <see cref="GradientStopViewModel.Color" /> and is white when no stop is selected.
    /// </summary>
    public System.Windows.Media.Color SelectedStopColor
      {
      get => this.SelectedStop?.Color ?? System.Windows.Media.Colors.White;
      set
        {
        if (this.SelectedStop is not null && this.SelectedStop.Color != value)
          {
          this.SelectedStop.Color = value;
          this.OnPropertyChanged(nameof(this.SelectedStopColor));
          }
        }
      }

    /// <summary>The selected stop's position, delegating to the stop; settable through the slider on screen.</summary>
    public double SelectedStopPosition
      {
      get => this.SelectedStop?.Position ?? 0.0;
      set
        {
        if (this.SelectedStop is not null)
          {
          // Positions are kept in 0..1; for example a slider value of 1.3 is stored as 1.
          var normalized = Math.Clamp( value, 0, 1 );
          // A clamped value equal to the current position raises nothing, so dragging past either
          // end does not keep firing change events.
          if (Math.Abs( this.SelectedStop.Position - normalized ) > double.Epsilon)
            {
            this.SelectedStop.Position = normalized;
            this.OnPropertyChanged(nameof(this.SelectedStopPosition));
            }
          }
        }
      }

    /// <summary>Per-gear RPM thresholds editor — saved as a single threshold group.</summary>
    public ObservableCollection<RpmThresholdEntry> GearThresholds { get; } = [];

    /// <summary>The colour the rev bar blinks in at redline.</summary>
    [ObservableProperty]
    public partial Color RedlineColor { get; set; } = Color.FromRgb( 255, 0, 0 );

    /// <summary>The redline blink period, in milliseconds.</summary>
    [ObservableProperty]
    public partial int RedlineBlinkPeriodMs { get; set; } = 250;

    /// <summary>The available <see cref="RpmBarMode" /> values, for the Auto/Manual mode selector.</summary>
    public IReadOnlyList<RpmBarMode> AvailableModes { get; } = Enum.GetValues<RpmBarMode>();

    /// <summary>True when <see cref="Mode" /> is <see cref="RpmBarMode.Manual" />.</summary>
    public bool IsManualMode => this.Mode == RpmBarMode.Manual;


    /// <summary>The bar's auto colour ramp vs. a per-LED colour list — see <see cref="RpmBarMode" />.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsManualMode))]
    public partial RpmBarMode Mode { get; set; }


    /// <summary>
    /// The number of bar LEDs on the panel, used to build the default ramp shown in the strip. When 0 — no
    /// panel found — a fallback ramp is used. Changing it reseeds the strip while the default ramp is shown and unedited.
    /// </summary>
    internal int BarLedCount
      {
      get => this._barLedCount;
      set
        {
        if (this._barLedCount == value)
          {
          return;
          }

        this._barLedCount = value;
        // The strip is reseeded only while it shows an untouched default ramp, so a size change
        // never overwrites stops the user has edited or loaded.
        if (this._showsBarRamp && !this._stopsEdited)
          {
          this.LoadStops( this.BarRamp(), null );
          this.SelectedStop = this.GradientStops.Count > 0 ? this.GradientStops[ 0 ] : null;
          }
        }
      }


    /// <summary>
    /// Sets up the gradient stops and gear-threshold collections, wiring each to notify the editor when an
    /// entry is added, removed, or edited.
    /// </summary>
    public RpmBarEffectEditorViewModel()
      {
      this.GradientStops.CollectionChanged += this.OnGradientStopsCollectionChanged;
      this.GearThresholds.CollectionChanged += this.OnThresholdsCollectionChanged;
      this.StopList = new( this.GradientStops, stop => this.SelectedStop = stop );
      }

    /// <summary>
    /// Builds the bar effect from the current gradient stops + redline + gear thresholds, sorted by position;
    /// positions are only stored once stops were edited, and an unedited default bar ramp is not stored at all.
    /// </summary>
    public ILedEffect BuildEffect()
      {
      // Sorting here means the strip may list stops in any order; colours and positions are both
      // taken from this sorted array, so they stay paired one to one.
      var sortedStops = this.GradientStops.OrderBy( s => s.Position ).ToArray();
      var perLedColors = sortedStops.Select( s => new RgbColor( s.Color.R, s.Color.G, s.Color.B ) ).ToArray();
      // Positions stay null until the user edits a stop, so an unedited ramp is rebuilt evenly
      // spaced on load instead of pinning positions to a particular stop count.
      var positions = this._stopsEdited ? sortedStops.Select( s => s.Position ).ToArray() : null;
      var thresholds = this.GearThresholds.Select( e => e.Value ).ToArray();
      var redline = new RgbColor( this.RedlineColor.R, this.RedlineColor.G, this.RedlineColor.B );
      if (this.Mode == RpmBarMode.Manual)
        {
        return new RpmBarEffect
          {
          Mode = RpmBarMode.Manual,
          RedlineColor = redline,
          RedlineBlinkPeriodMs = this.RedlineBlinkPeriodMs,
          PerLedColors = perLedColors.Length == 0 ? null : perLedColors,
          GearThresholds = thresholds.Length == 0 ? null : [thresholds],
          ColorRampPositions = positions
          };
        }

      return new RpmBarEffect
        {
        Mode = RpmBarMode.Auto,
        RedlineColor = redline,
        RedlineBlinkPeriodMs = this.RedlineBlinkPeriodMs,
        AutoColorRamp = perLedColors.Length == 0 || (this._showsBarRamp && !this._stopsEdited) ? null : perLedColors,
        ColorRampPositions = positions
        };
      }


    /// <summary>
    /// Loads an effect back into the editor — restores mode, redline, threshold entries, and gradient stops,
    /// falling back to the default bar ramp when an auto-mode effect had no saved colour ramp.
    /// </summary>
    public void LoadEffect(ILedEffect effect)
      {
      ArgumentNullException.ThrowIfNull( effect );
      var rpm = (RpmBarEffect)effect;
      this.Mode = rpm.Mode;
      this.RedlineColor = Color.FromRgb( rpm.RedlineColor.R, rpm.RedlineColor.G, rpm.RedlineColor.B );
      this.RedlineBlinkPeriodMs = rpm.RedlineBlinkPeriodMs;

      // No saved auto ramp → show the default ramp for the current bar LED count. Saved positions are only
      // restored when they match the saved colours one to one.
      var ramp = rpm.Mode == RpmBarMode.Manual ? rpm.PerLedColors : rpm.AutoColorRamp;
      // The default ramp is shown only for an auto effect with no saved ramp; a manual effect with
      // no colours loads an empty strip.
      this._showsBarRamp = ramp is null && rpm.Mode == RpmBarMode.Auto;
      if (this._showsBarRamp)
        {
        ramp = this.BarRamp();
        }

      // Positions are dropped unless their count equals the colour count, because LoadStops
      // indexes positions by colour index and would throw on a shorter list.
      var positions = !this._showsBarRamp && rpm.ColorRampPositions is { } restored && ramp is not null &&
                      restored.Count == ramp.Count
          ? restored
          : null;
      // Flagging the stops as edited whenever positions were restored keeps them stored on the
      // next build; otherwise a reload would quietly switch back to even spacing.
      this._stopsEdited = positions is not null;
      // LoadStops runs with the loading flag set, so it neither marks the stops edited nor raises
      // Changed; the flag set just above stays as it is.
      this.LoadStops( ramp, positions );

      this.ClearThresholdsWithHandlers();
      if (rpm.GearThresholds is { Count: > 0 } groups)
        {
        // Only the first threshold group is loaded; any later groups are dropped and do not come
        // back on the next build.
        var thresholds = groups[ 0 ];
        for (var i = 0; i < thresholds.Count; i++)
          {
          // Gear numbers start at 1, so the first threshold belongs to gear 1.
          var entry = new RpmThresholdEntry( i + 1, thresholds[ i ] );
          this.GearThresholds.Add( entry );
          }
        }

      this.SelectedStop = this.GradientStops.Count > 0 ? this.GradientStops[ 0 ] : null;
      }


    /// <summary>Adds a stop through <see cref="StopList" />.</summary>
    [RelayCommand]
    private void AddStop() => this.StopList.AddStop();

    /// <summary>Removes the selected stop if doing so keeps the strip at two or more stops.</summary>
    [RelayCommand( CanExecute = nameof(CanRemoveSelectedStop) )]
    private void RemoveSelectedStop()
      {
      // At least two stops must remain; the command's CanExecute holds the same rule, and this
      // check also covers a direct call.
      if (this.SelectedStop is null || this.GradientStops.Count <= 2)
        {
        return;
        }

      var stop = this.SelectedStop;
      var index = this.GradientStops.IndexOf( stop );
      this.GradientStops.Remove( stop );
      // The stop that moves into the removed slot becomes selected, or the new last stop when the
      // last one was removed; for example, removing index 3 of 4 selects index 2.
      this.SelectedStop = this.GradientStops.Count > 0
          ? this.GradientStops[ Math.Clamp( index, 0, this.GradientStops.Count - 1 ) ]
          : null;
      }

    private bool CanRemoveSelectedStop() => this.SelectedStop is not null && this.GradientStops.Count > 2;

    /// <summary>Evenly spaced position for slot <paramref name="index" /> of <paramref name="count" /> (0 when single).</summary>
    private static double EvenPosition( int index, int count ) => count == 1 ? 0.0 : index / (double)( count - 1 );

    /// <summary>
    /// The default ramp for a bar the size of the current <see cref="BarLedCount" />. Falls back to a fixed
    /// ramp when the LED count is unknown.
    /// </summary>
    private IReadOnlyList<RgbColor> BarRamp() => this._barLedCount > 0
        ? RpmBarRenderer.BuildDefaultRamp( this._barLedCount )
        : DefaultAutoRamp;

    /// <summary>
    /// Replaces the gradient stops with the supplied colours at the given positions (evenly spaced when none are
    /// given), without flagging an edit or raising <see cref="Changed" />.
    /// </summary>
    private void LoadStops( IReadOnlyList<RgbColor>? colors, IReadOnlyList<double>? positions )
      {
      // The flag stops the collection handler from marking these programmatic adds as user edits;
      // finally resets it even when an add throws.
      this._loadingStops = true;
      try
        {
        this.ClearGradientStopsWithHandlers();
        if (colors is null)
          {
          return;
          }

        for (var i = 0; i < colors.Count; i++)
          {
          // Positions passed in may lie outside 0..1 and are clamped, in line with the slider
          // setter.
          var position = positions is null ? EvenPosition( i, colors.Count ) : Math.Clamp( positions[ i ], 0, 1 );
          var color = colors[ i ];
          this.GradientStops.Add( new GradientStopViewModel( position, System.Windows.Media.Color.FromRgb( color.R, color.G, color.B ) ) );
          }
        }
      finally
        {
        this._loadingStops = false;
        }
      }

    /// <summary>Detaches the property-changed handlers on every gradient stop before clearing them.</summary>
    private void ClearGradientStopsWithHandlers()
      {
      // Handlers are detached by hand because Clear raises a Reset with no OldItems, so the
      // collection handler cannot unhook the cleared stops.
      foreach (var stop in this.GradientStops)
        {
        stop.PropertyChanged -= this.OnGradientStopItemPropertyChanged;
        }

      this.GradientStops.Clear();
      }

    /// <summary>Detaches the property-changed handlers on every gear threshold entry before clearing them.</summary>
    private void ClearThresholdsWithHandlers()
      {
      // Clear raises a Reset with no OldItems, so the cleared entries must be unhooked here or
      // they would keep raising Changed.
      foreach (var entry in this.GearThresholds)
        {
        entry.PropertyChanged -= this.OnThresholdItemPropertyChanged;
        }

      this.GearThresholds.Clear();
      }

    /// <summary>Detaches removed gradient stops, attaches new ones, then flags the edit and raises <see cref="Changed" /> unless this was a programmatic load.</summary>
    private void OnGradientStopsCollectionChanged( object? sender, NotifyCollectionChangedEventArgs e )
      {
      if (e.OldItems is not null)
        {
        foreach (GradientStopViewModel item in e.OldItems.OfType<GradientStopViewModel>())
          {
          item.PropertyChanged -= this.OnGradientStopItemPropertyChanged;
          }
        }

      if (e.NewItems is not null)
        {
        foreach (GradientStopViewModel item in e.NewItems.OfType<GradientStopViewModel>())
          {
          item.PropertyChanged += this.OnGradientStopItemPropertyChanged;
          }
        }

      // Handlers are attached and detached before this early return, so stops added during a load
      // still report later edits.
      if (this._loadingStops)
        {
        return;
        }

      this._stopsEdited = true;
      this.Changed?.Invoke( this, EventArgs.Empty );
      }

    /// <summary>
    /// Detaches removed gear threshold entries, attaches new ones, then raises <see cref="Changed" />.
    /// </summary>
    private void OnThresholdsCollectionChanged( object? sender, NotifyCollectionChangedEventArgs e )
      {
      if (e.OldItems is not null)
        {
        foreach (RpmThresholdEntry item in e.OldItems.OfType<RpmThresholdEntry>())
          {
          item.PropertyChanged -= this.OnThresholdItemPropertyChanged;
          }
        }

      if (e.NewItems is not null)
        {
        foreach (RpmThresholdEntry item in e.NewItems.OfType<RpmThresholdEntry>())
          {
          item.PropertyChanged += this.OnThresholdItemPropertyChanged;
          }
        }

      this.Changed?.Invoke( this, EventArgs.Empty );
      }

    /// <summary>
    /// Keeps the selected stop's mirrored <see cref="SelectedStopColor" />/<see cref="SelectedStopPosition" /> in step with edits made
    /// through the stop list or the editor below, and raises <see cref="Changed" /> for any per-stop
    /// <c>Color</c>/<c>Position</c> edit.
    /// </summary>
    private void OnGradientStopItemPropertyChanged( object? sender, System.ComponentModel.PropertyChangedEventArgs e )
      {
      // Changes to any other stop property, IsSelected for instance, are ignored, so selecting a
      // stop never counts as an edit.
      if (e.PropertyName is not (nameof(GradientStopViewModel.Color) or nameof(GradientStopViewModel.Position)))
        {
        return;
        }

      // The mirrored SelectedStop properties are refreshed only for the selected stop; any stop's
      // colour or position edit still raises Changed.
      if (ReferenceEquals( sender, this.SelectedStop ))
        {
        if (e.PropertyName == nameof(GradientStopViewModel.Color))
          {
          this.OnPropertyChanged(nameof(this.SelectedStopColor));
          }
        else if (e.PropertyName == nameof(GradientStopViewModel.Position))
          {
          this.OnPropertyChanged(nameof(this.SelectedStopPosition));
          }
        }

      this._stopsEdited = true;
      this.Changed?.Invoke( this, EventArgs.Empty );
      }

    /// <summary>Relays any gear-threshold edit as a <see cref="Changed" /> edit.</summary>
    private void OnThresholdItemPropertyChanged( object? sender, System.ComponentModel.PropertyChangedEventArgs e ) =>
      this.Changed?.Invoke( this, EventArgs.Empty );

    /// <summary>Relays a mode edit as a <see cref="Changed" /> edit.</summary>
    partial void OnModeChanged( RpmBarMode value ) => this.Changed?.Invoke( this, EventArgs.Empty );

    /// <summary>Relays a redline colour edit as a <see cref="Changed" /> edit.</summary>
    partial void OnRedlineColorChanged( System.Windows.Media.Color value ) => this.Changed?.Invoke( this, EventArgs.Empty );

    /// <summary>Relays a redline blink-period edit as a <see cref="Changed" /> edit.</summary>
    partial void OnRedlineBlinkPeriodMsChanged( int value ) => this.Changed?.Invoke( this, EventArgs.Empty );

    /// <summary>
    /// Clears the previous stop's <see cref="GradientStopViewModel.IsSelected" /> flag and sets it on
    /// the new one, so the strip's highlight tracks <see cref="SelectedStop" />.
    /// </summary>
    partial void OnSelectedStopChanged( GradientStopViewModel? oldValue, GradientStopViewModel? newValue )
      {
      if (oldValue is not null)
        {
        oldValue.IsSelected = false;
        }

      if (newValue is not null)
        {
        newValue.IsSelected = true;
        }
      }
  }
