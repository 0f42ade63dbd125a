// Stand-in for the CsWin32-generated Windows.Win32.Foundation types: handles, BOOL, strings, NTSTATUS.
namespace Windows.Win32.Foundation;

public readonly struct HANDLE
{
    public readonly nint Value;

    public HANDLE(nint value) => Value = value;

    public static explicit operator HANDLE(nint value) => new(value);
}

public readonly struct HWND
{
    public readonly nint Value;

    public HWND(nint value) => Value = value;

    public static HWND Null => default;

    public static explicit operator HWND(nint value) => new(value);

    public static explicit operator HANDLE(HWND value) => new(value.Value);
}

public readonly struct BOOL
{
    public readonly int Value;

    public static implicit operator bool(BOOL value) => value.Value != 0;
}

public readonly struct BOOLEAN
{
    public readonly byte Value;

    public static implicit operator bool(BOOLEAN value) => value.Value != 0;
}

public readonly struct NTSTATUS
{
    public readonly int Value;
}

public readonly unsafe struct PWSTR
{
    public readonly char* Value;

    public PWSTR(char* value) => Value = value;

    public static implicit operator PWSTR(char* value) => new(value);
}

public readonly unsafe struct PCWSTR
{
    public readonly char* Value;

    public PCWSTR(char* value) => Value = value;
}

/// <summary>A list of NUL-terminated strings ended by an empty one.</summary>
public readonly unsafe struct PZZWSTR
{
    public readonly char* Value;

    public PZZWSTR(char* value) => Value = value;
}
