// Stand-in for WPF-UI: namespaces that files of the app import without using a member of them.
namespace Wpf.Ui.Extensions
{
    internal static class NamespaceAnchor
    {
    }
}

namespace Wpf.Ui.TaskBar
{
    internal static class NamespaceAnchor
    {
    }
}
