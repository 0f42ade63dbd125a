// The project's global usings (they stood at the top of RegisteredServiceRegistrations.cs).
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
