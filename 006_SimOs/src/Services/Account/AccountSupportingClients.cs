namespace SimOs.Services.Account;

/// <summary>Asks the person for a new profile picture.</summary>
public interface IProfilePhotoPrompt
{
    /// <summary>
    /// Lets the person choose a new picture. ProfilePhotoLoadStatus says how loading it went.
    /// </summary>
    Task<ProfilePhotoPick> PickAsync(CancellationToken cancellationToken);
}

/// <summary>How loading a picked profile picture went.</summary>
public enum ProfilePhotoLoadStatus
{
    /// <summary>The picture was loaded.</summary>
    Ok,
    /// <summary>The file is not a kind of picture the account accepts.</summary>
    UnsupportedType,
    /// <summary>The picture is bigger than allowed.</summary>
    TooLarge,
    /// <summary>The picture is smaller than allowed.</summary>
    TooSmall,
    /// <summary>The file could not be read as a picture.</summary>
    Unreadable,
}
