/*
 * Base for device programmers. Query, Reset, Erase, Verify and Program are empty virtual methods
 * for subclasses to override, and Read throws unless overridden. Progress reaches listeners
 * through ProgressChanged as a percentage plus an indeterminate flag. Bindable properties in
 * subclasses go through SetField, which raises PropertyChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using SimOs.Core.Devices.Core;
using SimOs.Core.Logging;
using SimOs.Models.Data.Hex;

namespace SimOs.Core.Devices.Programmers;

public class DeviceProgrammerBase(ILoggerAdapter logger) : IDeviceProgrammer, INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public event Action<double, bool>? ProgressChanged;
    
    protected ILoggerAdapter Logger = logger;
    
    public bool ShouldPreprocessFile { get; set; }

    public string? FirmwareLocation { get; set; }
    
    public virtual void Query() {}
    
    public virtual void Reset() {}
    
    public virtual void Erase() {}
    
    public virtual HexFile? Read()
    {
        throw new NotFiniteNumberException();
    }

    public virtual void Verify(HexFile hex) {}

    public virtual void Program(HexFile hex, bool programConfigs = false) {}

    protected virtual void OnProgressChanged(double progress, bool isIndeterminate = false)
    {
        ProgressChanged?.Raise(progress, isIndeterminate);
    }
    
    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns false and raises nothing when the new value equals the stored one under the type's
    /// default comparer. CallerMemberName fills in the calling setter's property name, so subclass
    /// setters pass only the field and the value.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}
