// Stand-in for the NuGet package Microsoft.Toolkit.Uwp.Notifications (the Windows notification
// centre), which cannot be restored here: its dependency Microsoft.Windows.SDK.Contracts is not
// served. It holds only the members src/ShellServices.cs calls. Show() reports that the
// notification centre is unavailable, and OnActivated is never raised.
using System;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastActivationType { Foreground }

    public sealed class ToastButtonDismiss
    {
        public ToastButtonDismiss(string customContent) { }
    }

    public sealed class ToastContentBuilder
    {
        public ToastContentBuilder AddArgument(string key, string value) { return this; }
        public ToastContentBuilder AddText(string text) { return this; }
        public ToastContentBuilder AddButton(string content, ToastActivationType activationType, string arguments) { return this; }
        public ToastContentBuilder AddButton(ToastButtonDismiss button) { return this; }

        public void Show()
        {
            throw new PlatformNotSupportedException("O Centro de Notificações do Windows não está disponível nesta edição.");
        }
    }

    public sealed class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; set; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public static class ToastNotificationManagerCompat
    {
#pragma warning disable 67 // never raised: there is no notification centre behind this stand-in
        public static event OnActivated OnActivated;
#pragma warning restore 67
    }
}
