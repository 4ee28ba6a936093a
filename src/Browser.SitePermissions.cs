/*
 * Decides WebView2 permission requests for the kinds listed in SiteKinds, and applies later
 * changes to a site's stored permission. Each request starts denied and is held open by a deferral
 * while the profile's stored settings are read. If no setting matches, the user is asked through
 * one prompt at a time, guarded by the shared permissionPromptOpen flag. Every await can outlast
 * the tab or its page, so the tab, its origin, the active view and the navigation id are checked
 * again before any answer is applied.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

internal sealed partial class Browser : Window
{
    private async Task HandlePermissionRequestAsync(WebView2 view, CoreWebView2PermissionRequestedEventArgs request)
    {
        var core = view.CoreWebView2;
        var kind = request.PermissionKind;
        var origin = SecurePermissionOrigin(request.Uri);
        var pageOrigin = SecurePermissionOrigin(core.Source);
        protectionPages.TryGetValue(view, out var page);
        // Snapshot of the navigation id, or 0 when the view has no page entry, compared after each
        // await to detect a new navigation.
        var navigation = page == null ? 0ul : page.NavigationId;
        // Unlisted kinds, a null origin, or a requesting origin different from the page's own are
        // denied at once without a deferral.
        if (!SiteKinds.Contains(kind) || origin == null || !string.Equals(origin, pageOrigin, StringComparison.OrdinalIgnoreCase))
        {
            request.SavesInProfile = false;
            request.State = CoreWebView2PermissionState.Deny;
            return;
        }
        var deferral = request.GetDeferral();
        // Deny is set before any await, so every early return or caught exception leaves the
        // request denied, and the answer is never saved in the profile.
        request.SavesInProfile = false;
        request.State = CoreWebView2PermissionState.Deny;
        var ownsPrompt = false;
        try
        {
            var profile = core.Profile;
            var existing = (await profile.GetNonDefaultPermissionSettingsAsync()).FirstOrDefault(s => s.PermissionKind == kind && string.Equals(s.PermissionOrigin.TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase));
            if (!WebTabs().Contains(view) || SecurePermissionOrigin(core.Source) != origin || (page != null && page.NavigationId != navigation)) return;
            if (existing != null) request.State = existing.PermissionState;
            else if (ReferenceEquals(ActiveCore, core) && !permissionPromptOpen)
            {
                // Only the active tab may prompt, and ownsPrompt lets only the request that raised
                // the flag clear it.
                permissionPromptOpen = ownsPrompt = true;
                var choice = testLog != null && testPermissionPrompt != null
                    ? await testPermissionPrompt(origin, kind)
                    : await Dispatcher.InvokeAsync(() => Message("Permissão do site", "Permitir que " + origin + " " + new[] { "use a câmara", "use o microfone", "aceda à localização", "mostre notificações" }[Array.IndexOf(SiteKinds, kind)] + " durante esta sessão?", MessageBoxImage.Question, MessageBoxButton.YesNo));
                if (choice == MessageBoxResult.Yes && WebTabs().Contains(view) && ReferenceEquals(ActiveCore, core) && SecurePermissionOrigin(core.Source) == origin && (page == null || page.NavigationId == navigation))
                {
                    var active = await profile.GetNonDefaultPermissionSettingsAsync();
                    if (!WebTabs().Contains(view) || !ReferenceEquals(ActiveCore, core) || SecurePermissionOrigin(core.Source) != origin || (page != null && page.NavigationId != navigation)) return;
                    // A Deny stored while the dialog was open overrides the user's Yes.
                    if (!active.Any(s => s.PermissionKind == kind && s.PermissionState == CoreWebView2PermissionState.Deny && string.Equals(s.PermissionOrigin.TrimEnd('/'), origin, StringComparison.OrdinalIgnoreCase)))
                        request.State = CoreWebView2PermissionState.Allow;
                }
            }
        }
        catch (InvalidOperationException) { }
        catch (COMException) { }
        finally
        {
            if (ownsPrompt) permissionPromptOpen = false;
            // The deferral is always completed, even after a failure, so the request is not left
            // pending.
            try { deferral.Complete(); }
            catch (InvalidOperationException) { }
            catch (COMException) { }
        }
    }
    private async Task ChangeSitePermission(CoreWebView2Profile profile, string origin, CoreWebView2PermissionKind kind, CoreWebView2PermissionState state)
    {
        await profile.SetPermissionStateAsync(kind, origin, state);
        // Any state other than Allow reloads each open tab on that origin, so pages already
        // running lose the access they had.
        if (state == CoreWebView2PermissionState.Allow) return;
        foreach (var tab in WebTabs().ToArray())
        {
            var coreView = tab.CoreWebView2;
            if (coreView != null && string.Equals(SecurePermissionOrigin(coreView.Source), origin, StringComparison.OrdinalIgnoreCase))
                coreView.Reload();
        }
    }
}
