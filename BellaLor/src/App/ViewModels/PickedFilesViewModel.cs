using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BellaLor.App.ViewModels;

/// <summary>One file picked to go with a message: a file on disk, or a picture pasted from the clipboard.</summary>
public sealed record PickedFile(string Name, string? Path, byte[]? Pasted, long Bytes)
{
    /// <summary>What the list shows for the file.</summary>
    public override string ToString() => $"{Name} · {Bytes / 1024 + 1} KB";
}

/// <summary>
/// The files attached to a message, kept within the limits a message may carry; the reason a file
/// was refused stays in <see cref="Problem"/>.
/// </summary>
public sealed partial class PickedFilesViewModel : ObservableObject
{
    private const int MaxFiles = 5;
    private const long MaxBytes = 10 * 1024 * 1024;

    /// <summary>The files in the order they were picked.</summary>
    public ObservableCollection<PickedFile> Files { get; } = new();

    /// <summary>Why the last file was refused; empty when none was.</summary>
    [ObservableProperty] private string _problem = "";

    /// <summary>The open-file dialog's filter: pictures, documents, anything.</summary>
    public static string DialogFilter =>
        $"{Strings.Attach_Pictures}|*.png;*.jpg;*.jpeg;*.gif;*.bmp|{Strings.Attach_Documents}|*.txt;*.log;*.pdf;*.zip|{Strings.Attach_AllFiles}|*.*";

    /// <summary>Adds the files named, as far as the limits allow.</summary>
    public void Add(string[] paths)
    {
        Problem = "";
        foreach (var path in paths)
        {
            // The same file twice is one attachment.
            if (Files.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) continue;
            if (Files.Count >= MaxFiles) { Problem = string.Format(Strings.Attach_TooMany, MaxFiles); return; }

            long length;
            try { length = new FileInfo(path).Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                Problem = string.Format(Strings.Attach_CouldNotRead, System.IO.Path.GetFileName(path));
                continue;
            }

            if (length > MaxBytes) { Problem = string.Format(Strings.Attach_TooBig, System.IO.Path.GetFileName(path), MaxBytes / (1024 * 1024)); continue; }
            Files.Add(new PickedFile(System.IO.Path.GetFileName(path), path, null, length));
        }
    }

    /// <summary>
    /// Takes a picture from the clipboard as a PNG attachment. False when the clipboard holds no
    /// picture, so the key goes on to the text box.
    /// </summary>
    public bool TryPasteFromClipboard()
    {
        try
        {
            if (!Clipboard.ContainsImage()) return false;
            Problem = "";
            var image = Clipboard.GetImage();
            if (image is null) { Problem = Strings.Attach_CouldNotPaste; return true; }

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            using var png = new MemoryStream();
            encoder.Save(png);

            if (png.Length > MaxBytes) { Problem = Strings.Attach_PastedTooBig; return true; }
            if (Files.Count >= MaxFiles) { Problem = string.Format(Strings.Attach_TooMany, MaxFiles); return true; }
            Files.Add(new PickedFile($"screenshot-{DateTime.Now:yyyyMMdd-HHmmss}.png", null, png.ToArray(), png.Length));
            return true;
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or NotSupportedException)
        {
            // The clipboard is held by another program, or holds a picture that cannot be read.
            Problem = Strings.Attach_CouldNotPaste;
            return true;
        }
    }

    /// <summary>The files' contents, read now; null when one could not be read, with the reason in <see cref="Problem"/>.</summary>
    public async Task<IReadOnlyList<(string FileName, byte[] Bytes)>?> ToUploadsAsync(CancellationToken ct)
    {
        var uploads = new List<(string FileName, byte[] Bytes)>(Files.Count);
        foreach (var file in Files)
        {
            if (file.Pasted is { } pasted) { uploads.Add((file.Name, pasted)); continue; }
            try
            {
                var bytes = await File.ReadAllBytesAsync(file.Path!, ct);
                // A file that grew past the limit since it was picked is refused like a new one.
                if (bytes.Length > MaxBytes) { Problem = string.Format(Strings.Attach_TooBig, file.Name, MaxBytes / (1024 * 1024)); return null; }
                uploads.Add((file.Name, bytes));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Problem = string.Format(Strings.Attach_CouldNotRead, file.Name);
                return null;
            }
        }
        return uploads;
    }
}
