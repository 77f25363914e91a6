using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ObnoTec;

// Application-wide dialog primitives. Every dialog the app opens goes through here:
// confirmations, alerts, Save/Open/Browse file & folder pickers, and opening or revealing
// files with the OS. Message dialogs are small fixed-size windows with an optional icon
// badge and a right-aligned button bar. File and folder dialogs use Avalonia's storage
// provider pickers.
internal static class Dialogs
{
    /// <summary>Default title for message dialogs — the platform app name.</summary>
    public static string DefaultTitle { get; set; } = "SelroRen";

    public static async Task<MsgResult> Show(Window? owner, string text,
        string? title = null, MsgButtons buttons = MsgButtons.OK, MsgIcon icon = MsgIcon.None)
    {
        // The starting result is what closing the window without a button gives: OK for a lone OK
        // button, No for Yes/No, and Cancel for every other set.
        var result = buttons == MsgButtons.OK ? MsgResult.OK
                   : buttons == MsgButtons.YesNo ? MsgResult.No : MsgResult.Cancel;

        // The window sizes itself to its content between 320 and 640 pixels wide and cannot be
        // resized.
        var win = new Window
        {
            Title = title ?? DefaultTitle,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = owner is null,
            WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            MinWidth = 320, MaxWidth = 640
        };

        var root = new DockPanel { Margin = new Thickness(18, 16, 18, 12) };

        // Coloured round badges instead of text "Icon" labels; none = text-only.
        if (Glyph(icon) is (var mark, var fill))
        {
            var badge = new Border
            {
                Width = 30, Height = 30, CornerRadius = new CornerRadius(15), Background = fill,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = mark, Foreground = Brushes.White, FontWeight = FontWeight.Bold,
                    FontSize = 17, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            };
            // The badge must be docked before the content is added, because the last DockPanel
            // child fills whatever space is left.
            DockPanel.SetDock(badge, Dock.Left);
            root.Children.Add(badge);
        }

        // The text can be selected so that messages can be copied; MaxWidth keeps long lines
        // wrapping inside the 640 window limit.
        var body = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 560,
            VerticalAlignment = VerticalAlignment.Center };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };

        void AddButton(string label, MsgResult r, bool isDefault = false, bool isCancel = false)
        {
            var b = new Button { Content = label, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center,
                IsDefault = isDefault, IsCancel = isCancel };
            // The button records its result before closing, so the value returned after the wait
            // is the last button pressed.
            b.Click += (_, _) => { result = r; win.Close(); };
            bar.Children.Add(b);
        }
        switch (buttons)
        {
            // With a single button, Enter and Escape both press OK.
            case MsgButtons.OK:          AddButton("OK", MsgResult.OK, true, true); break;
            case MsgButtons.OKCancel:    AddButton("OK", MsgResult.OK, true); AddButton("Cancel", MsgResult.Cancel, false, true); break;
            case MsgButtons.YesNo:       AddButton("Yes", MsgResult.Yes, true); AddButton("No", MsgResult.No, false, true); break;
            // Only Cancel answers Escape here; No has to be clicked or chosen from the keyboard.
            case MsgButtons.YesNoCancel: AddButton("Yes", MsgResult.Yes, true); AddButton("No", MsgResult.No); AddButton("Cancel", MsgResult.Cancel, false, true); break;
        }

        var content = new StackPanel { Children = { body, bar } };
        root.Children.Add(content);
        win.Content = root;

        // A parent that exists but is hidden cannot host a modal dialog, so that case also takes
        // the free-standing path.
        if (owner is not null && owner.IsVisible)
            await win.ShowDialog(owner);          // modal, centred over the app window
        else
        {
            // No visible parent: show it free-standing and wait until it is closed.
            var done = new TaskCompletionSource();
            // TrySetResult is used because Closed may be raised again for the same window; a
            // second completion must not throw.
            win.Closed += (_, _) => done.TrySetResult();
            win.Show();
            await done.Task;
        }
        return result;
    }

    /// <summary>
    /// Shows a window modally: as a dialog of the given window when that one is visible,
    /// otherwise free-standing, returning once it has been closed.
    /// </summary>
    public static async Task ShowModal(Window window, Window? owner)
    {
        if (owner is not null && owner.IsVisible)
        {
            await window.ShowDialog(owner);
            return;
        }
        var done = new TaskCompletionSource();
        window.Closed += (_, _) => done.TrySetResult();
        window.Show();
        await done.Task;
    }

    // (glyph, fill) per icon kind.
    private static (string mark, IBrush fill)? Glyph(MsgIcon icon) => icon switch
    {
        MsgIcon.Info     => ("i", new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9))),
        MsgIcon.Warning  => ("!", new SolidColorBrush(Color.FromRgb(0xE0, 0x8E, 0x0B))),
        MsgIcon.Error    => ("×", new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28))),
        MsgIcon.Question => ("?", new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9))),
        _ => null,
    };

    // "Label|*.ext;*.ext;..." pairs (the standard .NET filter form) → Avalonia file types.
    // A "*.*" pattern is passed on to the picker as "*".
    public static List<FilePickerFileType> ParseFilter(string? filter)
    {
        var types = new List<FilePickerFileType>();
        if (string.IsNullOrWhiteSpace(filter)) return types;
        var parts = filter.Split('|');
        // Reads label and pattern pairs; an odd trailing entry without patterns is dropped, so
        // "A|*.a|B" gives one type.
        for (int i = 0; i + 1 < parts.Length; i += 2)
        {
            // Empty and blank pattern entries are removed, so "*.s2p; ;*.s3p" gives two patterns.
            var patterns = parts[i + 1].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                       .Select(s => s == "*.*" ? "*" : s).ToList();
            types.Add(new FilePickerFileType(parts[i].Trim()) { Patterns = patterns });
        }
        return types;
    }

    // The storage provider of the top-level window that hosts the given visual.
    private static IStorageProvider? Storage(Visual owner) => TopLevel.GetTopLevel(owner)?.StorageProvider;

    // Start folder for the pickers; null when the directory is missing or can't be resolved.
    private static async Task<IStorageFolder?> Folder(IStorageProvider? sp, string? dir)
    {
        // The disk check comes first, so a missing folder gives null without asking the provider;
        // sp is only dereferenced past this point.
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
        try { return await sp!.TryGetFolderFromPathAsync(dir); }
        // Bogus paths (e.g. from saved history) can throw.
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException) { return null; }
    }

    public static async Task<string?> OpenFile(Visual owner, string title, string? filter = null, string? initialDir = null)
    {
        var files = await OpenFiles(owner, title, filter, initialDir, multiple: false);
        return files.FirstOrDefault();
    }

    public static async Task<string[]> OpenFiles(Visual owner, string title, string? filter = null, string? initialDir = null, bool multiple = true)
    {
        var sp = Storage(owner);
        if (sp is null) return Array.Empty<string>();
        var picked = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            FileTypeFilter = ParseFilter(filter),
            SuggestedStartLocation = await Folder(sp, initialDir)
        });
        // Picked items that have no local file path are dropped, so the array can be shorter than
        // the selection.
        return picked.Select(f => f.TryGetLocalPath()).OfType<string>().ToArray();
    }

    // The shared "Save as" dialog: the chosen local path, or null when cancelled.
    public static async Task<string?> SaveFile(Visual owner, string title, string? filter = null,
        string? fileName = null, string? initialDir = null)
    {
        var sp = Storage(owner);
        if (sp is null) return null;

        // The first filter pair provides a default extension for suggestions.
        var types = ParseFilter(filter);
        var pattern = types.FirstOrDefault()?.Patterns?.FirstOrDefault();
        // Only a concrete "*.ext" pattern yields a default extension; "*.*" was already turned
        // into "*" by ParseFilter, so for a filter such as "Touchstone|*.s2p" the default is
        // "s2p", and for "All|*.*" it is null.
        var def = pattern is not null && pattern.StartsWith("*.") && pattern != "*.*" ? pattern[2..] : null;

        // A full path in fileName is split into start folder and file name when no
        // start folder was given.
        if (string.IsNullOrEmpty(initialDir) && fileName is not null && Path.IsPathRooted(fileName))
        {
            initialDir = Path.GetDirectoryName(fileName);
            fileName = Path.GetFileName(fileName);
        }

        var file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = fileName,
            DefaultExtension = def,
            FileTypeChoices = types,
            ShowOverwritePrompt = true,
            SuggestedStartLocation = await Folder(sp, initialDir)
        });
        var path = file?.TryGetLocalPath();
        // The picker can omit the extension; add the default one.
        if (path is not null && def is not null && Path.GetExtension(path).Length == 0)
            path += "." + def;
        return path;
    }

    public static async Task<string?> PickFolder(Visual owner, string title, string? initialDir = null)
    {
        var sp = Storage(owner);
        if (sp is null) return null;
        var picked = await sp.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = await Folder(sp, initialDir)
        });
        return picked.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>Opens a file or folder with the OS default program; false on failure.</summary>
    public static bool OpenPath(string pathOrUrl)
    {
        try
        {
            // Windows goes through the shell so that its file association decides the program;
            // macOS and Linux hand the path to open or xdg-open as a single argument, so spaces
            // need no quoting.
            if (OperatingSystem.IsWindows())
                Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
            else
                Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open")
                    { ArgumentList = { pathOrUrl }, UseShellExecute = false });
            return true;
        }
        // Missing launcher, a cancelled auth prompt, or a file with no association.
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException) { return false; }
    }

    /// <summary>Reveals a file selected in the OS file manager (opening its folder where that isn't possible).</summary>
    public static void RevealFile(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                Process.Start("explorer.exe", "/select,\"" + path + "\"");
            else if (OperatingSystem.IsMacOS())
                Process.Start(new ProcessStartInfo("open") { ArgumentList = { "-R", path } });
            else
                OpenPath(Path.GetDirectoryName(path) ?? path);   // no select-file xdg-open
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { /* nothing sensible to do */ }
    }

    // -- Clipboard (through the top-level window's clipboard) ------------------------------

    public static Task CopyText(Visual owner, string text) =>
        TopLevel.GetTopLevel(owner)?.Clipboard?.SetTextAsync(text) ?? Task.CompletedTask;

    // Not every host exposes a text clipboard; callers still need a null signal at that point.
    public static async Task<string?> PasteText(Visual owner) =>
        await (TopLevel.GetTopLevel(owner)?.Clipboard?.GetTextAsync() ?? Task.FromResult<string?>(null));
}
