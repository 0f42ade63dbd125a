namespace SimOs.ViewModels.Library;

public enum LibraryDeleteResult {
    Deleted,
    Kept,
    UnsavedEdits
}
