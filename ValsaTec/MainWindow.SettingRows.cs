/*
 * Builds rows for a settings dialog as Avalonia grids. A numeric control gets an optional suffix
 * text beside it and is passed with a label to the standard preferences-row helper. A checkbox is
 * placed in the second column of an empty two-column grid. The parameterless builder supplies the
 * 220/300 column layout that the checkbox row relies on.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using TormeRa;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValsaTec
{
    public partial class MainWindow : Window
    {
        internal static Grid BuildSettingRow(string label, NumericUpDown control, string suffix)
        {
            var controlHost = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            controlHost.Children.Add(control);
            // A null, empty or whitespace-only suffix adds no text block, so the control stands
            // alone in its host.
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                controlHost.Children.Add(new TextBlock
                {
                    Text = suffix,
                    Foreground = DialogPrimaryTextBrush(),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // The label and the control host go into the standard two-column preferences row.
            return CreateStandardPreferencesRow(label, controlHost);
        }

        internal static Grid BuildSettingRow(CheckBox checkBox)
        {
            var row = BuildSettingRow();
            row.Children.Add(checkBox);
            // Column 1 is the 300-wide column, and column 0 is left empty.
            Grid.SetColumn(checkBox, 1);
            return row;
        }

        internal static Grid BuildSettingRow()
        {
            // MinHeight 28 keeps a row with short or no content from collapsing.
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("220,300"),
                MinHeight = 28
            };
        }

        internal static TextBlock BuildSettingLabel(string text)
        {
            // Right alignment plus the 10-unit right margin sets the text just off its right edge,
            // and long labels wrap rather than stretching the row.
            return new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = DialogPrimaryTextBrush(),
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
        }
    }
}
