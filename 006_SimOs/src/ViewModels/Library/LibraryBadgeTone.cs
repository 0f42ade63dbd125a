namespace SimOs.ViewModels.Library;

public enum LibraryBadgeTone {
    Muted,
    Accent,
    Positive,
    Caution,
    Critical
}
