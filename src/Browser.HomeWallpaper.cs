  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Media;
  using System.Runtime;
  using System.Threading.Tasks;
  using System.Web.Security;
  using System.Windows;
  using System.Windows.Automation;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Documents;
  using System.Windows.Markup;
  using System.Windows.Threading;
  using Microsoft.Toolkit.Uwp.Notifications;
  using Microsoft.Win32;
  using Microsoft.Web.WebView2.Core;
  using Microsoft.Web.WebView2.Wpf;

  internal sealed partial class Browser: Window {
    private async Task<bool> ApplyHomeWallpaper(string file) {
      // Preparing the file runs off the UI thread; saving and settings resume on it afterwards.
      // A bad or oversized image, a decoder error or a failed save returns false; the caller
      // then asks for another image.
      try {
      SaveWallpaper(await Task.Run(() => PrepareWallpaper(file)));
      preferences.SetMany(new KeyValuePair<string, string>("UseIncludedWallpapers", "False"), new KeyValuePair<string, string>("UseWallpaper", "True"));
      } catch (System.IO.IOException) { return false; } catch (UnauthorizedAccessException) { return false; } catch (NotSupportedException) { return false; } catch (FormatException) { return false; }
      var result = this.WallpaperEnabled();
      // Start pages refresh only when wallpaper is still enabled.
      if (result) RefreshHomePages();
      return result;
    }

    private void ClickSettingButton(StackPanel panel, string caption) {
      // Single throws unless exactly one button's automation name equals the caption. Raising
      // ClickEvent runs Click handlers only, not a bound Command.
      SettingControls(panel).OfType<Button>().Single(button => AutomationProperties.GetName(button) == caption).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
    }
  }
