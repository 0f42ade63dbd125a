namespace SimOs.ViewModels.Library;

public enum LibraryItemsMode {
    Items,
    Import
}
