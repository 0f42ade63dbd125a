namespace SimOs.ViewModels.Library;

public enum LibraryRowKind {
    Category,
    Group,
    Item
}
