/*
 * Lists the reasons a shared package file can be refused.
 */
namespace SimOs.Content.Sharing;

public enum SharePackageRefusal
{
    NotAPackage,
    TooLarge,
    NewerFormat,
    UnsupportedKind,
    WrongKind,
    Malformed,
    InvalidLicense,
}
