namespace SimOs;

/// <summary>The service lifetime that <see cref="ServiceRegistrationAttribute"/> asks for.</summary>
public enum Lifetime
{
    Transient,
    Singleton,
    Scoped,
}
