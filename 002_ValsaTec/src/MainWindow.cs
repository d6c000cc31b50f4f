using TormeRa.App;
using TormeRa.App.Search;
using TormeRa.Cache;
using TormeRa.Core.Localization;
using Avalonia;
using Avalonia.Controls;
using TormeRa.Licensing;
using Constants = TormeRa.App.AppConstants;
using LogLevel = TormeRa.App.LogLevel;

namespace ValsaTec
{
    public partial class MainWindow : Window
    {
    }
}
