namespace SimOs.ViewModels.Library;

public enum LibraryTab {
    MyItems,
    Catalog
}
