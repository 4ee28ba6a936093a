/*
 * Provides two services for a WPF window: a toast notification whose button runs an action on the
 * window's dispatcher, and a catalog of browser profiles kept as folders under a root directory.
 * The notification subscribes to the compat manager's activation event at most once and
 * unsubscribes on Dispose. The catalog always lists a main profile backed by the root itself,
 * followed by valid named profile folders sorted by name. Profile names and the last-used profile
 * id are written through a temp-file-then-replace helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Toolkit.Uwp.Notifications;

internal sealed class WindowsUpdateNotification : IDisposable
{
    internal const string LaunchArgument = "-ToastActivated";
    private const string OpenAction = "acao=ver-atualizacao";

    private readonly Window window;
    private readonly Action openUpdates;
    private bool subscribed;

    internal WindowsUpdateNotification(Window window, Action openUpdates)
    {
        this.window = window;
        this.openUpdates = openUpdates;
    }

    internal void RegisterActivation()
    {
        // Show calls this on every toast, so the guard keeps the handler from being added twice,
        // which would run openUpdates twice per click.
        if (subscribed) return;
        ToastNotificationManagerCompat.OnActivated += Activated;
        subscribed = true;
    }

    internal string Show(string version, bool demo)
    {
        RegisterActivation();
        BuildToast(version, demo).Show();
        return "Enviada ao Centro de Notificações do Windows";
    }

    internal static ToastContentBuilder BuildToast(string version, bool demo)
    {
        return new ToastContentBuilder()
            .AddArgument("acao", "ver-atualizacao")
            .AddText(demo ? "Horizonte — teste de atualização" : "Atualização do Horizonte")
            .AddText("A versão " + version + " está disponível.")
            .AddButton("Ver atualização", ToastActivationType.Foreground, OpenAction)
            .AddButton(new ToastButtonDismiss("Agora não"));
    }

    private void Activated(ToastNotificationActivatedEventArgsCompat args)
    {
        // Only the button's argument is acted on, and nothing is queued once the dispatcher has
        // begun shutting down.
        if (args.Argument != OpenAction || window.Dispatcher.HasShutdownStarted) return;
        // Activation is raised outside the UI thread, so the action is marshalled to the window's
        // dispatcher and runs at ContextIdle, after pending work at higher priorities.
        window.Dispatcher.BeginInvoke(openUpdates, DispatcherPriority.ContextIdle);
    }

    public void Dispose()
    {
        // Safe to call repeatedly; only a live subscription is removed.
        if (!subscribed) return;
        ToastNotificationManagerCompat.OnActivated -= Activated;
        subscribed = false;
    }
}

internal sealed class BrowserProfile
{
    internal string Id { get; private set; }
    public string Name { get; private set; }
    internal string Folder { get; private set; }

    internal BrowserProfile(string id, string name, string folder)
    {
        Id = id;
        Name = name;
        Folder = folder;
    }
}

internal sealed class ProfileCatalog
{
    internal const string MainId = "principal";
    private readonly string root;

    internal ProfileCatalog(string root)
    {
        this.root = root;
    }

    private string ProfileDirectory
    {
        get { return Path.Combine(root, "Perfis"); }
    }

    private string LastProfileFile
    {
        get { return Path.Combine(root, "ultimo-perfil.txt"); }
    }

    internal BrowserProfile Resolve(string id)
    {
        // An unknown or stale id, such as a deleted profile folder, falls back to the main profile
        // rooted at root.
        return List().FirstOrDefault(delegate(BrowserProfile profile) { return profile.Id == id; }) ??
            new BrowserProfile(MainId, "Principal", root);
    }

    internal string LastProfile()
    {
        try {
            // The stored text is only trimmed, not validated; Resolve turns a bad id into the main
            // profile.
            if (File.Exists(LastProfileFile)) return File.ReadAllText(LastProfileFile).Trim();
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
        return MainId;
    }

    internal BrowserProfile[] List()
    {
        List<BrowserProfile> profiles = new List<BrowserProfile>();
        profiles.Add(new BrowserProfile(MainId, "Principal", root));
        try {
            if (Directory.Exists(ProfileDirectory)) {
                foreach (string folder in Directory.EnumerateDirectories(ProfileDirectory)) {
                    string id = Path.GetFileName(folder);
                    Guid ignored;
                    // A folder counts only if its name is a 32-hex-digit GUID in "N" format and it
                    // is not a reparse point such as a junction or symbolic link.
                    if (!Guid.TryParseExact(id, "N", out ignored) ||
                        (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) continue;
                    string nameFile = Path.Combine(folder, "nome.txt");
                    // Name files over 256 bytes are skipped without being read.
                    if (!File.Exists(nameFile) || new FileInfo(nameFile).Length > 256L) continue;
                    try {
                        string name = File.ReadAllText(nameFile).Trim();
                        // A read error skips only this folder, while an error from the enumeration
                        // itself stops the scan but keeps the profiles collected so far.
                        if (ValidName(name)) profiles.Add(new BrowserProfile(id, name, folder));
                    } catch (IOException) {
                    } catch (UnauthorizedAccessException) {
                    }
                }
            }
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
        // The main profile stays first, and the rest are ordered by name in the current culture,
        // ignoring case.
        return profiles.Take(1).Concat(profiles.Skip(1)
            .OrderBy(delegate(BrowserProfile profile) { return profile.Name; }, StringComparer.CurrentCultureIgnoreCase)).ToArray();
    }

    internal BrowserProfile Create(string rawName)
    {
        string name = (rawName ?? "").Trim();
        if (!ValidName(name)) throw new ArgumentException("Indica um nome com 1 a 32 caracteres.");
        Directory.CreateDirectory(ProfileDirectory);
        // The exclusive lock file serializes the duplicate check and the folder creation, so a
        // concurrent creator fails to open it with an IOException instead of adding the same name.
        using (FileStream creationLock = new FileStream(Path.Combine(ProfileDirectory, "catalogo.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            // The main profile is included in List, so its name is rejected here too.
            if (List().Any(delegate(BrowserProfile profile) { return string.Equals(profile.Name, name, StringComparison.OrdinalIgnoreCase); }))
                throw new ArgumentException("Já existe um perfil com esse nome.");
            string id = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(ProfileDirectory, id);
            Directory.CreateDirectory(folder);
            WriteText(Path.Combine(folder, "nome.txt"), name);
            return new BrowserProfile(id, name, folder);
        }
    }

    internal void Remember(BrowserProfile profile)
    {
        Directory.CreateDirectory(root);
        WriteText(LastProfileFile, profile.Id);
    }

    private static bool ValidName(string name)
    {
        // For example, "  Casa  " trims to 4 characters and passes, while a 33-character name or
        // one containing a tab fails.
        return name.Length > 0 && name.Length <= 32 && !name.Any(char.IsControl);
    }

    private static void WriteText(string path, string value)
    {
        // The temporary file sits beside the target with a unique name, so Replace or Move stays
        // within the same directory.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temporary, value);
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        } finally {
            // After a successful Replace or Move the temporary file is gone, and after a failure
            // it is removed here.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
