// Stand-in for the DevolutionsMacOsTheme styles class of the macOS theme package, which the
// registry does not serve. It holds no styles: the program removes it on Linux and puts SemiTheme
// in its place, and on macOS the platform's own look remains.
using Avalonia.Styling;

namespace Devolutions.AvaloniaTheme.MacOS;

public class DevolutionsMacOsTheme : Styles
{
}
