using System.Reflection;
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace TormeRa.Tests.App;

/// <summary>
/// What the desktop gives the program, for tests: file pickers that answer with the paths the test
/// chose, and an xdg-open that writes down what it was asked to open.
/// </summary>
public sealed class DesktopStandIns : IDisposable
{
    private static readonly Assembly AvaloniaBase = typeof(IStorageProvider).Assembly;
    private readonly string _originalPath = Environment.GetEnvironmentVariable("PATH");
    private readonly TempFolder _bin = new();

    public string PickedFile;
    public string PickedFolder;

    /// <summary>Every target handed to xdg-open, one a line.</summary>
    public string OpenedLog => Path.Combine(_bin.Path, "opened.log");

    public DesktopStandIns(Window window)
    {
        var opener = _bin.File("xdg-open", $"#!/bin/sh\necho \"$1\" >> '{OpenedLog}'\n");
        File.SetUnixFileMode(opener, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _bin.Path + ":" + _originalPath);
        var pickers = DispatchProxy.Create<IStorageProvider, Pickers>();
        ((Pickers)(object)pickers).Owner = this;
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, pickers);
    }

    public string[] Opened() => File.Exists(OpenedLog) ? File.ReadAllLines(OpenedLog) : Array.Empty<string>();

    private static T Create<T>(string typeName, object info) =>
        (T)Activator.CreateInstance(AvaloniaBase.GetType(typeName)!, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { info }, null)!;

    /// <summary>The storage provider interface is not for implementing by hand, so a proxy answers it.</summary>
    public class Pickers : DispatchProxy
    {
        public DesktopStandIns Owner;

        private IStorageFile File() => Owner.PickedFile == null ? null : Create<IStorageFile>("Avalonia.Platform.Storage.FileIO.BclStorageFile", new FileInfo(Owner.PickedFile));

        protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
        {
            "get_CanOpen" or "get_CanSave" or "get_CanPickFolder" => true,
            "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(File() is { } file ? [file] : []),
            "SaveFilePickerAsync" => Task.FromResult(File()),
            "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Owner.PickedFolder == null ? [] :
                [Create<IStorageFolder>("Avalonia.Platform.Storage.FileIO.BclStorageFolder", new DirectoryInfo(Owner.PickedFolder))]),
            _ => throw new NotSupportedException(method.Name)
        };
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _originalPath);
        _bin.Dispose();
    }
}
