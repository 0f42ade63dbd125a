// The app's global usings: two WPF namespaces every file reads, and aliases that pick the WPF
// type where another imported namespace declares the same name.
global using System.Windows.Controls;
global using System.Windows.Media;

global using Brush = System.Windows.Media.Brush;
global using Color = System.Windows.Media.Color;
global using Colors = System.Windows.Media.Colors;
global using MessageBoxButton = System.Windows.MessageBoxButton;
global using MessageBoxResult = System.Windows.MessageBoxResult;
global using Orientation = System.Windows.Controls.Orientation;
global using Point = System.Windows.Point;
global using UserControl = System.Windows.Controls.UserControl;
