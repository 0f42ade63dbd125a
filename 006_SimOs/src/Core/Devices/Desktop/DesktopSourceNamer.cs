using System.Globalization;
using System.Linq;
using SimOs.Core.Visualizer.Models;
using SimOs.Models;
using SimOs.Resources.Strings;
using SimOs.Shared.Devices;

namespace SimOs.Core.Devices.Desktop;

public sealed class DesktopSourceNamer {
	public DesktopSourceNamer( DesktopInputInventory inventory, DeviceRegionMap? regionMap, Wheel? wheel, IReadOnlyList<IReadOnlyList<string>>? modeNames ) {
		ArgumentNullException.ThrowIfNull( inventory );

		_funkySwitchCount = inventory.FunkySwitchCount;
		_wheel = wheel;
		_modeNames = modeNames ?? Array.Empty<IReadOnlyList<string>>();
		// Without a region map, every button gets the generic numbered name.
		_buttonLabels = regionMap is null ? new Dictionary<int, string>() : CollectButtonLabels( regionMap );
	}

	/// <summary>
	/// The caller's nickname wins outright when it has one - this namer is only the fallback it falls back to -
	/// so no source ever renders both as a trailing "(…)" detail under the nickname.
	/// </summary>
	public string GetName( DesktopSource source, string? userLabel = null ) {
		// A whitespace-only label counts as none. Every kind other than Button or Funky is named
		// as an UltraLink encoder.
		return !string.IsNullOrWhiteSpace( userLabel ) ? userLabel.Trim() : source.Kind switch {
			DesktopSourceKind.NativeButton => GetButtonName( source ),
			DesktopSourceKind.FunkyTilt => GetFunkyName( source ),
			_ => GetUltraLinkName( source )
		};
	}

	private static Dictionary<int, string> CollectButtonLabels( DeviceRegionMap regionMap ) {
		// Only a group whose labels agree names a button. A dial can share a number between altitude and
		// heading, and guessing which one it would have meant to store is worse than the generic "Button N".
		return regionMap.Regions
			.Where( region => region.ButtonNumber is not null )
			.GroupBy( region => region.ButtonNumber!.Value )
			.Where( group => group.Count() == 1 && IsDescriptiveLabel( group.Single().Label ) )
			.ToDictionary( group => group.Key, group => group.Single().Label.Trim() );
	}

	private static bool IsDescriptiveLabel( string label ) {
		// A region nobody identified carries its button's own digits as its label ("5", "E7") rather than a
		// description, and all-digit strings read as being numeric in every locale this app ships. Naming the
		// binding "Button 5: 5" adds nothing "Button 5" did not already say.
		return !string.IsNullOrWhiteSpace( label ) && !label.Trim().All( char.IsAsciiDigit );
	}

	private static string Format( string format, params object[] arguments ) {
		// Numbers in the formats follow the user's current locale.
		return string.Format( CultureInfo.CurrentCulture, format, arguments );
	}

	private string GetButtonName( DesktopSource source ) {
		return _buttonLabels.TryGetValue( source.ButtonNumber, out string? label )
			? label
			: Format( DeviceDesktopInputStrings.Source_ButtonFormat, source.ButtonNumber );
	}

	private string GetFunkyName( DesktopSource source ) {
		string direction = source.FunkyDirection switch {
			DesktopFunkyDirection.Up => DeviceDesktopInputStrings.Source_FunkyUp,
			DesktopFunkyDirection.Right => DeviceDesktopInputStrings.Source_FunkyRight,
			DesktopFunkyDirection.Down => DeviceDesktopInputStrings.Source_FunkyDown,
			_ => DeviceDesktopInputStrings.Source_FunkyLeft
		};
		// A lone funky switch is named without a number. Otherwise numbering starts at 1, so
		// FunkyIndex 0 shows as 1.
		return _funkySwitchCount == 1
			? Format( DeviceDesktopInputStrings.Source_FunkySingleFormat, direction )
			: Format( DeviceDesktopInputStrings.Source_FunkyNumberedFormat, source.FunkyIndex + 1, direction );
	}

	private string GetUltraLinkName( DesktopSource source ) {
		string encoder = Format( DeviceDesktopInputStrings.Source_EncoderFormat, Wheel.EncoderDisplayNumberOf( _wheel, source.UltraLinkSlot ) );
		string rotation = source.IsClockwise ? DeviceDesktopInputStrings.Source_Clockwise : DeviceDesktopInputStrings.Source_CounterClockwise;
		return Format( DeviceDesktopInputStrings.Source_UltraLinkFormat, encoder, GetModeName( source ), rotation );
	}

	private string GetModeName( DesktopSource source ) {
		// A missing slot, a missing mode or a blank name falls back to a one-based "Mode N": mode
		// 0 shows as 1.
		if( source.UltraLinkSlot < _modeNames.Count ) {
			var slotModes = _modeNames[source.UltraLinkSlot];
			if( source.UltraLinkMode < slotModes.Count ) {
				string? name = slotModes[source.UltraLinkMode];
				if( !string.IsNullOrWhiteSpace( name ) ) {
					return name.Trim();
				}
			}
		}
		return Format( DeviceDesktopInputStrings.Source_ModeFormat, source.UltraLinkMode + 1 );
	}

	private readonly Dictionary<int, string> _buttonLabels;
	private readonly int _funkySwitchCount;
	private readonly IReadOnlyList<IReadOnlyList<string>> _modeNames;
	private readonly Wheel? _wheel;
}
