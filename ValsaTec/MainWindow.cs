using TormeRa.App;
using TormeRa.Cache;
using TormeRa.Core.Localization;
using Avalonia;
using Avalonia.Controls;
using TormeRa.Licensing;

namespace ValsaTec
{
    public partial class MainWindow : Window
    {
    }
}
