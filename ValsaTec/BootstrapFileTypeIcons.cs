namespace ValsaTec;

/// <summary>
/// The file-type icons of the result page for the dark appearance, as images of the program
/// (Assets/FileTypes/Dark). They are placeholders for now: every icon is a blank outline.
/// </summary>
public static class BootstrapFileTypeIcons
{
    private const string Folder = "avares://TormeRa/Assets/FileTypes/Dark/";

    public static string GetFolderOpenIcon() => Folder + "folder-open.png";

    /// <summary>The icon of an extension given in lower case without its dot.</summary>
    public static string GetFileIcon(string extension)
    {
        var name = extension switch
        {
            "docm" => "docx",
            "htm" or "xhtml" or "mht" or "mhtml" => "html",
            "xlsm" => "xlsx",
            "wpt" => "wps",
            "ett" => "et",
            "dpt" => "dps",
            "kdh" or "nh" => "caj",
            "msg" or "mbox" => "eml",
            "doc" or "docx" or "html" or "odt" or "ods" or "pdf" or "ppt" or "pptx" or "xls" or "xlsx"
                or "wps" or "et" or "dps" or "ofd" or "xmind" or "caj" or "wpd" or "eml" => extension,
            _ => "txt"
        };
        return Folder + name + ".png";
    }
}
