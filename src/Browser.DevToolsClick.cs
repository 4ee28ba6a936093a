/*
 * Clicks a page element through the DevTools protocol. A script finds the element and returns its
 * centre in viewport coordinates, and those coordinates feed a real mouse press and release.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;

/// <summary>Small WPF browser that hosts Chromium through Microsoft's WebView2 runtime.</summary>
sealed partial class Browser : Window
{
    static async Task ClickElement(CoreWebView2 core, string selector)
    {
        JavaScriptSerializer serializer = FilterProcess.Serializer();
        // The selector is serialized to a JSON string so it drops into the script as a quoted,
        // escaped literal. The script scrolls the node to the vertical centre before measuring, so
        // the returned point is inside the visible viewport. It returns null when nothing matches.
        string position = await core.ExecuteScriptAsync("(() => {\r\n            const node = document.querySelector(" + serializer.Serialize(selector) + ");\r\n            if (!node) return null;\r\n            node.scrollIntoView({block:'center'});\r\n            const rect = node.getBoundingClientRect();\r\n            return {x:rect.left + rect.width / 2,y:rect.top + rect.height / 2};\r\n        })()");
        Dictionary<string, object> click = serializer.Deserialize<Dictionary<string, object>>(position);
        // A missing element comes back as JSON null, which deserializes to a null dictionary. That
        // case fails here before any input is sent.
        if (click == null) throw new InvalidOperationException("Controlo de atalho ausente: " + selector);
        // The x/y dictionary is reused as the Input.dispatchMouseEvent parameters: a single left
        // click.
        click["button"] = "left"; click["clickCount"] = 1; click["type"] = "mousePressed";
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", serializer.Serialize(click));
        // The same coordinates are sent again as a release, which completes the click.
        click["type"] = "mouseReleased";
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", serializer.Serialize(click));
    }
}
