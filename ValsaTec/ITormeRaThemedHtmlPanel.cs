/*
 * Contract for a host to turn a panel's dark theme on or off.
 */
namespace ValsaTec;

public interface ITormeRaThemedHtmlPanel
{
    void SetDarkTheme(bool dark);
}
