/*
 * Builds the profile-related parts of the browser window and several nearby toolbar and settings
 * features. The toolbar profile button shows either a private-window label or a coloured badge,
 * and its popup lists the catalog's profiles and offers a private window or the profile settings.
 * On the settings side, it builds the profile section, splits cards into bordered groups at each
 * heading, and indexes labelled controls for an accent-insensitive search. It also refreshes tab
 * headers, keeps pinned tabs at the front, matches suspension exceptions by host, persists the
 * order and visibility of the address-bar buttons, and builds page-translation addresses. The
 * profile button must exist before CreateProfilePopup anchors to it, and OpenProfileMenu fills the
 * profileMenu panel that CreateProfilePopup creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

partial class Browser : Window
{
    void OpenPrivateWindow()
    {
        // Starts the entry assembly again with the private flag plus the current profile's
        // argument, so the private window belongs to the same profile. A launch failure is
        // reported through Feedback instead of propagating.
        try{LaunchBrowser(Assembly.GetEntryAssembly().Location,"--privada "+ProfileArgument(browserProfile));}
        catch(Exception ex){Feedback("Não foi possível abrir a janela privada. "+ex.Message);}
    }

    void AddProfileButton(DockPanel toolbar)
    {
        // In a private window the caption is the private label; otherwise it is the profile name.
        profileButton=AddButton(toolbar,"M16,7 A4,4 0 1 1 8,7 A4,4 0 1 1 16,7 Z M4,21 V19 C4,15 8,13 12,13 C16,13 20,15 20,19 V21",privateWindow?"Janela privada":"Perfil "+browserProfile.Name,OpenProfileMenu);
        if(privateWindow)
        {
            profileButton.Foreground=Brush("#F0E7FF");
            SetButtonIcon(profileButton,"M4,9 H20 L18,15 C17,18 14,17 12,14 C10,17 7,18 6,15 Z M7,12 H9 M15,12 H17",19);
            // The cast relies on SetButtonIcon having placed a FrameworkElement in Content.
            // Content is cleared before the icon is re-parented into the StackPanel because a WPF
            // element can have only one logical parent.
            FrameworkElement mask=(FrameworkElement)profileButton.Content;
            profileButton.Content=null;
            StackPanel label=new StackPanel{Orientation=Orientation.Horizontal,IsHitTestVisible=false};
            label.Children.Add(mask);
            label.Children.Add(new TextBlock{Text="Privada",Margin=new Thickness(5,0,0,0),FontSize=12,VerticalAlignment=VerticalAlignment.Center,Foreground=Brush("#F0E7FF")});
            profileButton.Content=label;
            profileButton.Width=82;
        }
        else RefreshProfileBadge();
        DockPanel.SetDock(profileButton,Dock.Right);
    }

    void RefreshProfileBadge()
    {
        // Private windows keep their label, and the null check lets settings callbacks run before
        // the toolbar is built.
        if(privateWindow||profileButton==null)return;
        string[] colors={"#424242","#34554A","#394D66","#6F493E"};
        string[] icons={"M16,7 A4,4 0 1 1 8,7 A4,4 0 1 1 16,7 Z M4,21 V19 C4,15 8,13 12,13 C16,13 20,15 20,19 V21","M12,3 L15,9 22,10 17,15 18,22 12,18 6,22 7,15 2,10 9,9 Z","M20,16 A9,9 0 1 1 9,4 A8,8 0 0 0 20,16 Z","M2,20 L9,8 13,15 16,11 22,20 Z"};
        // A stored name that is empty or unknown gives IndexOf -1, which Math.Max turns into 0,
        // the first icon. Both lookups index four-entry arrays, so a name list longer than four
        // would index past them.
        int icon=Math.Max(0,Array.IndexOf(ProfileIconNames,preferences.Get("ProfileIcon","")));
        int color=Math.Max(0,Array.IndexOf(ProfileColorNames,preferences.Get("ProfileColor","")));
        profileButton.Foreground=Brush("#F5F5F5");
        SetButtonIcon(profileButton,icons[icon],17);
        object content=profileButton.Content;
        profileButton.Content=null;
        // Same detach-then-wrap step as the private label: the icon is moved into a rounded,
        // coloured Border that ignores hits so clicks reach the button.
        profileButton.Content=new Border{Child=(UIElement)content,Width=26,Height=26,CornerRadius=new CornerRadius(9),Background=Brush(colors[color]),IsHitTestVisible=false};
    }

    Popup CreateProfilePopup()
    {
        profileMenu=new StackPanel();
        Border box=new Border{Width=294,Padding=new Thickness(12),CornerRadius=new CornerRadius(14),Background=Brush("#242424"),BorderBrush=Brush("#4D4D4D"),BorderThickness=new Thickness(1),Child=profileMenu};
        Popup popup=CreateToolbarPopup(profileButton,box);
        // Escape closes the popup and returns focus to the profile button, so keyboard users are
        // not left on a detached element.
        box.PreviewKeyDown+=delegate(object s,KeyEventArgs e){if(e.Key==Key.Escape){popup.IsOpen=false;profileButton.Focus();e.Handled=true;}};
        return popup;
    }

    /// <summary>
    /// With a null action the row is a plain highlighted Border and the method returns null;
    /// otherwise it returns a Button whose automation name is the title. The detail text is docked
    /// right before the title is added, so the title fills the remaining width and trims with an
    /// ellipsis.
    /// </summary>
    Button AddProfileMenuRow(Panel panel,string title,string detail,Action action)
    {
        DockPanel row=new DockPanel{MinWidth=232,Margin=new Thickness(10,0,10,0)};
        if(!string.IsNullOrEmpty(detail))
        {
            TextBlock state=new TextBlock{Text=detail,FontSize=11,Foreground=Brush("#BDBDBD"),Margin=new Thickness(8,0,0,0),VerticalAlignment=VerticalAlignment.Center};
            DockPanel.SetDock(state,Dock.Right);
            row.Children.Add(state);
        }
        row.Children.Add(new TextBlock{Text=title,Foreground=Brush("#F1F1F1"),TextTrimming=TextTrimming.CharacterEllipsis,VerticalAlignment=VerticalAlignment.Center});
        if(action==null)
        {
            panel.Children.Add(new Border{Child=row,Padding=new Thickness(0),Height=34,CornerRadius=new CornerRadius(9),Background=Brush("#363636"),Margin=new Thickness(0,2,0,2)});
            return null;
        }
        Button button=new Button{Content=row,Height=36,Margin=new Thickness(0,2,0,2)};
        AutomationProperties.SetName(button,title);
        button.Click+=delegate{action();};
        panel.Children.Add(button);
        return button;
    }

    void OpenProfileMenu()
    {
        // A second click on the button closes the open menu, so the button toggles.
        if(profilePopup.IsOpen){profilePopup.IsOpen=false;profileButton.Focus();return;}
        // Closes the other toolbar popups first, so at most one of these overlays is open.
        CloseAddressSuggestions();
        CloseTabSearch(false);
        downloadsPopup.IsOpen=false;
        translationPopup.IsOpen=false;
        if(shieldPopup!=null)shieldPopup.IsOpen=false;
        // The menu is rebuilt on every open, so profiles created since the last open are listed.
        profileMenu.Children.Clear();
        profileMenu.Children.Add(new TextBlock{Text="Perfis",FontWeight=FontWeights.SemiBold,FontSize=15,Foreground=Brush("#F1F1F1"),Margin=new Thickness(8,1,0,7)});
        StackPanel options=new StackPanel();
        profileMenu.Children.Add(new ScrollViewer{Content=options,MaxHeight=208,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        foreach(BrowserProfile profile in profileCatalog.List())
        {
            // The current profile appears as a non-clickable "in use" row. In a private window
            // every profile, including the current one, gets an open action. Each row captures its
            // own profile from the per-iteration foreach variable.
            if(!privateWindow&&profile.Id==browserProfile.Id)AddProfileMenuRow(options,profile.Name,"Em uso",null);
            else AddProfileMenuRow(options,profile.Name,"",()=>OpenProfile(profile));
        }
        profileMenu.Children.Add(new Border{Height=1,Background=Brush("#484848"),Margin=new Thickness(3,8,3,6)});
        Button newPrivate=AddProfileMenuRow(profileMenu,"Nova janela privada","Ctrl+Shift+N",OpenPrivateWindow);
        // Opens settings and selects the section titled "Perfis", the title BuildProfiles gives
        // its section. First throws if no section has that title.
        AddProfileMenuRow(profileMenu,"Gerir perfis","",delegate{OpenSettings();ListBox sectionList=(ListBox)((FrameworkElement)settingsTab.Content).FindName("Sections");sectionList.SelectedItem=sectionList.Items.OfType<ListBoxItem>().First(item=>((SettingsSection)item.Tag).Title=="Perfis");});
        profilePopup.IsOpen=true;
        // Forces layout so the newly added button is realised before it takes keyboard focus.
        profileMenu.UpdateLayout();
        newPrivate.Focus();
    }

    /// <summary>
    /// Uses the value after the profile flag when one follows it. If the flag is absent or is the
    /// last argument, it falls back to the catalog's last used profile.
    /// </summary>
    static BrowserProfile ChooseProfile(string[] args)
    {
        ProfileCatalog catalog=new ProfileCatalog(LocalDataFolder());
        int index=Array.IndexOf(args,"--perfil");
        return catalog.Resolve(index>=0&&index+1<args.Length?args[index+1]:catalog.LastProfile());
    }

    static string ProfileArgument(BrowserProfile profile)
    {
        // Returns no leading space, so callers add their own separator, as OpenPrivateWindow does
        // after its flag.
        return profile==null?"":"--perfil "+profile.Id;
    }

    void BuildProfiles(ListBox navigation)
    {
        StackPanel panel=Section(navigation,"Perfis","Perfis","Cada perfil tem dados de navegação e configurações próprios.");
        Label(panel,privateWindow?"Janela privada":"Perfil nesta janela: "+browserProfile.Name);
        ListBox profiles=new ListBox{DisplayMemberPath="Name",MinHeight=38,MaxHeight=162};
        profiles.ItemsSource=profileCatalog.List();
        AutomationProperties.SetName(profiles,"Perfis do Horizonte");
        panel.Children.Add(profiles);
        TextBox name=Field(panel,"Nome do novo perfil","",false);
        WrapPanel actions=new WrapPanel();
        panel.Children.Add(actions);
        // The ProfileListActions instance keeps the list, the name box and this window together
        // for its Create handler.
        SettingButton(actions,"Criar perfil",new ProfileListActions{profiles=profiles,name=name,owner=this}.Create);
        SettingButton(actions,"Abrir perfil",delegate{if(profiles.SelectedItem!=null)OpenProfile((BrowserProfile)profiles.SelectedItem);});
        if(!privateWindow)
        {
            SettingButton(actions,"Abrir assistente de primeira utilização",OpenFirstRun);
            SettingsHeading(panel,"Aspeto deste perfil");
            // The icon and colour choices are stored under the same preference keys
            // RefreshProfileBadge reads, and passing it as the callback lets the badge follow the
            // choice.
            SelectOption(Choice(panel,"Ícone do perfil",ProfileIconNames,preferences.Get("ProfileIcon",ProfileIconNames[0])),"ProfileIcon",ProfileIconNames[0],RefreshProfileBadge);
            SelectOption(Choice(panel,"Cor do perfil",ProfileColorNames,preferences.Get("ProfileColor",ProfileColorNames[0])),"ProfileColor",ProfileColorNames[0],RefreshProfileBadge);
            BuildWorkspaces(panel);
            BuildPersonalBackup(panel);
        }
    }

    void SettingsHeading(Panel panel,string title)
    {
        // The "SettingsGroup" tag is the marker that IsSettingsHeading looks for when grouping
        // cards and building quick links.
        panel.Children.Add(new TextBlock{Text=title,Tag="SettingsGroup",FontSize=17,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,18,0,6)});
    }

    /// <summary>
    /// Cards without any heading are left untouched. Otherwise the card loses its own border,
    /// padding and background, and its children are split into bordered groups, each started by a
    /// heading. For example [Label, H1, A, H2, B] becomes [Label], [H1, A] and [H2, B].
    /// </summary>
    static void GroupSettingsCards(ListBox sections)
    {
        foreach(ListBoxItem item in sections.Items)
        {
            SettingsSection entry=(SettingsSection)item.Tag;
            StackPanel root=(StackPanel)entry.Card.Child;
            // Snapshots the children before Clear, because they are re-added one by one into the
            // new groups.
            FrameworkElement[] children=root.Children.OfType<FrameworkElement>().ToArray();
            if(!children.Any(IsSettingsHeading))continue;
            root.Children.Clear();
            entry.Card.BorderThickness=new Thickness(0);
            entry.Card.Padding=new Thickness(0);
            entry.Card.Background=null;
            StackPanel current=null;
            foreach(FrameworkElement child in children)
            {
                if(current==null||IsSettingsHeading(child))
                {
                    current=new StackPanel();
                    Border group=new Border{Child=current,Padding=new Thickness(18,12,18,14),Margin=new Thickness(0,0,0,12),CornerRadius=new CornerRadius(14),BorderThickness=new Thickness(1)};
                    // Resource references instead of fixed brushes let the groups follow later
                    // changes to those resources.
                    group.SetResourceReference(Border.BackgroundProperty,"SettingsSurface");
                    group.SetResourceReference(Border.BorderBrushProperty,"SettingsLine");
                    root.Children.Add(group);
                    // The heading's top margin is dropped because the group's padding already
                    // separates it from the border.
                    if(IsSettingsHeading(child))child.Margin=new Thickness(0,0,0,10);
                }
                current.Children.Add(child);
            }
        }
    }

    static bool IsSettingsHeading(FrameworkElement element)
    {
        return element is TextBlock&&Equals(element.Tag,"SettingsGroup");
    }

    void InitializeSettingsSearch(FrameworkElement page,ListBox sections,TextBlock title,TextBlock description,ScrollViewer scroll)
    {
        TextBox field=(TextBox)page.FindName("SettingsQuery");
        StackPanel results=(StackPanel)page.FindName("SettingsMatches");
        StackPanel options=settingsOptions;
        Button clear=(Button)page.FindName("SettingsClearQuery");
        clear.Click+=delegate{field.Text="";field.Focus();};
        List<SettingMatch> index=new List<SettingMatch>();
        foreach(ListBoxItem item in sections.Items)
        {
            SettingsSection entry=(SettingsSection)item.Tag;
            // Each section is indexed once with no control, so a search can also land on the
            // section itself.
            index.Add(new SettingMatch(item,null,entry.Title,""));
            // Controls are indexed from each card's children; SettingControls also looks inside
            // the group Borders that GroupSettingsCards adds, so the index can be built after it.
            foreach(FrameworkElement control in SettingControls((Panel)entry.Card.Child))
            {
                CheckBox check=control as CheckBox;
                // Check boxes are labelled by their string Content and other controls by their
                // automation name. Controls with a blank label are not indexed.
                string label=check==null?AutomationProperties.GetName(control):check.Content as string;
                if(!string.IsNullOrWhiteSpace(label))index.Add(new SettingMatch(item,control,label,AutomationProperties.GetHelpText(control)));
            }
        }
        Action<SettingMatch> jump=null;
        // Clearing the query first matters: its TextChanged handler sets the section selection to
        // null, so the section must be selected after it. UpdateLayout makes the new section's
        // controls measurable before TranslatePoint is used.
        jump=delegate(SettingMatch match)
        {
            field.Text="";
            sections.SelectedItem=match.Section;
            sections.UpdateLayout();
            if(match.Control!=null)
            {
                // Scrolls by the control's position relative to the options panel, leaving 55
                // pixels above it. With an offset of 100 and a control at Y 400, the new offset is
                // 445.
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset+match.Control.TranslatePoint(new Point(0,0),options).Y-55);
                if(match.Control.Focusable)match.Control.Focus();
            }
        };
        StackPanel popular=(StackPanel)page.FindName("SettingsPopular");
        WrapPanel popularLinks=(WrapPanel)page.FindName("SettingsPopularLinks");
        // Each pair is a link caption and the exact indexed label it jumps to. Pairs whose label
        // is not in the index produce no link.
        string[][] targets={new[]{"Fundo","Trocar imagem de fundo"},new[]{"Widgets","Ordem dos widgets da Nova aba"},new[]{"Downloads","Escolher pasta"},new[]{"Privacidade","Permissão"}};
        for(int i=0;i<targets.Length;i++)
        {
            SettingMatch found=index.FirstOrDefault(match=>match.Label==targets[i][1]);
            if(found==null)continue;
            // The found match is declared inside the loop, so each link captures its own target.
            Button link=SettingButton(popularLinks,targets[i][0],delegate{jump(found);});
            link.MinHeight=28;
            link.Margin=new Thickness(0,0,7,0);
        }
        WrapPanel quick=(WrapPanel)page.FindName("SettingsQuickLinks");
        Action sectionLinks=delegate
        {
            quick.Children.Clear();
            // Rebuilds the quick links from the selected section's headings, and each link scrolls
            // its heading into view.
            foreach(TextBlock heading in SettingControls((Panel)((SettingsSection)((ListBoxItem)sections.SelectedItem).Tag).Card.Child).Where(IsSettingsHeading).Cast<TextBlock>())
            {
                Button link=SettingButton(quick,heading.Text,()=>heading.BringIntoView());
                link.MinHeight=32;
                link.Margin=new Thickness(0,0,7,0);
            }
        };
        // The null check is needed because an empty query sets the selection to null.
        sections.SelectionChanged+=delegate{if(sections.SelectedItem!=null)sectionLinks();};
        field.TextChanged+=delegate
        {
            string query=field.Text.Trim();
            results.Children.Clear();
            popular.Visibility=query.Length==0?Visibility.Visible:Visibility.Collapsed;
            results.Visibility=query.Length==0?Visibility.Collapsed:Visibility.Visible;
            // An empty query shows the popular links, hides the results and clears the section
            // selection.
            if(query.Length==0){sections.SelectedItem=null;return;}
            // A match may come from the control's label, its section title or its help text.
            IEnumerable<SettingMatch> matches=index.Where(match=>MatchesSetting(match.Label,query)||MatchesSetting(match.SectionTitle,query)||MatchesSetting(match.Description,query));
            int count=0;
            foreach(SettingMatch match in matches.OrderBy(match=>match.Label))
            {
                // The counter is tested before it is incremented, so at most six result buttons
                // are added, sorted by label.
                if(count++>=6)break;
                Button result=new Button{Height=34,Margin=new Thickness(0,3,0,3)};AutomationProperties.SetName(result,match.Label);
                StackPanel line=new StackPanel{Orientation=Orientation.Horizontal};
                line.Children.Add(new TextBlock{Text=match.Label,FontWeight=FontWeights.SemiBold,Width=280,TextTrimming=TextTrimming.CharacterEllipsis});
                line.Children.Add(new TextBlock{Text=match.Control==null?AppText.SettingsSectionShortcut:AppText.SettingInSection+match.SectionTitle,Foreground=Brush("#808080"),Width=250,TextTrimming=TextTrimming.CharacterEllipsis});
                result.Content=line;
                result.ToolTip=match.SectionTitle;
                result.Click+=delegate{jump(match);};
                results.Children.Add(result);
            }
            // The count is zero only when nothing matched, which is when the no-results text is
            // shown.
            if(count==0)results.Children.Add(new TextBlock{Text=AppText.SettingsNoResults,FontSize=14,Foreground=Brush("#808080"),Margin=new Thickness(2,10,2,10)});
        };
        field.PreviewKeyDown+=delegate(object sender,KeyEventArgs e)
        {
            // Escape is handled only while there is text. On an empty box it is left unhandled so
            // other handlers still receive it.
            if(e.Key==Key.Escape&&field.Text.Length>0){field.Text="";e.Handled=true;}
        };
    }

    static bool MatchesSetting(string label,string word)
    {
        // Compares with the current culture, ignoring case and non-spacing marks, so an unaccented
        // query can find an accented label.
        return CultureInfo.CurrentCulture.CompareInfo.IndexOf(label,word,CompareOptions.IgnoreCase|CompareOptions.IgnoreNonSpace)>=0;
    }

    string TabTitle(TabItem tab)
    {
        WebView2 view=tab.Content as WebView2;
        // Non-web tabs keep their title in the header's first TextBlock. RefreshTabHeader returns
        // early for them, so no prefixes are ever added to that text.
        if(view==null)return ((TextBlock)((StackPanel)tab.Header).Children[0]).Text;
        CoreWebView2 core=view.CoreWebView2;
        // Falls back to the new-tab title while the WebView2 core is not yet created or the
        // document title is blank.
        return core!=null&&!string.IsNullOrWhiteSpace(core.DocumentTitle)?core.DocumentTitle:"Nova aba";
    }

    void RefreshTabHeader(TabItem tab)
    {
        WebView2 view=tab.Content as WebView2;
        if(view==null)return;
        CoreWebView2 core=view.CoreWebView2;
        // Before the core exists the tab counts as not suspended, not muted and not playing.
        bool suspended=core!=null&&core.IsSuspended;
        bool pinned=pinnedTabs.Contains(tab);
        string title=TabTitle(tab);
        ((TextBlock)((StackPanel)tab.Header).Children[0]).Text=(pinned?"◆ ":"")+(suspended?"Zz  ":"")+title;
        StackPanel header=(StackPanel)tab.Header;
        // Relies on the header layout putting the sound button at child index 3.
        Button sound=(Button)header.Children[3];
        bool muted=core!=null&&core.IsMuted;
        bool playing=core!=null&&core.IsDocumentPlayingAudio;
        sound.Visibility=muted||playing?Visibility.Visible:Visibility.Collapsed;
        // Resizes the header after the sound button's visibility changes, because the button's
        // width affects the header.
        ResizeTabHeader(tab);
        if(muted||playing)
        {
            SetButtonIcon(sound,"M3,9 H7 L12,5 V19 L7,15 H3 Z"+(muted?" M15,9 L21,15 M21,9 L15,15":" M16,9 Q19,12 16,15 M19,6 Q24,12 19,18"),16);
            sound.ToolTip=muted?"Reativar som da aba":"Silenciar aba";
            AutomationProperties.SetName(sound,(string)sound.ToolTip);
        }
        // The automation name carries the same pinned and suspended state that the visual prefixes
        // show.
        AutomationProperties.SetName(tab,title+(pinned?" · Fixada":"")+(suspended?" · Suspensa":""));
    }

    void TogglePinnedTab(TabItem tab)
    {
        if(!tabs.Items.Contains(tab))return;
        object selected=tabs.SelectedItem;
        // Remove returns false when the tab was not pinned, so a single line toggles the state.
        if(!pinnedTabs.Remove(tab))pinnedTabs.Add(tab);
        tabs.Items.Remove(tab);
        // Reinserts the tab after the leading run of pinned tabs. With [P1, P2, A, B], pinning B
        // gives [P1, P2, B, A]; unpinning P1 in [P1, P2, B, A] gives [P2, B, P1, A].
        int position=tabs.Items.OfType<TabItem>().TakeWhile(pinnedTabs.Contains).Count();
        tabs.Items.Insert(position,tab);
        // Removing the tab can change the selected item, so the saved selection is restored.
        tabs.SelectedItem=selected;
        RefreshTabHeader(tab);
        QueueSessionSnapshot();
    }

    static bool TrySuspensionHost(string value,out string host)
    {
        host=null;
        if(string.IsNullOrWhiteSpace(value))return false;
        string source=value.Contains("://")?value:"https://"+value;
        string address;
        if(!TryWebUrl(source,out address))return false;
        // Uses the IDN (ASCII) host form and drops a trailing root dot.
        host=new Uri(address).IdnHost.TrimEnd('.');
        return host.Length>0;
    }

    static bool KeepSiteActive(string source,string[] exceptions)
    {
        string host;
        // Matches the exact host or any subdomain. The added dot makes mail.example.com match
        // example.com while notexample.com does not.
        return TrySuspensionHost(source,out host)&&exceptions.Any(site=>host.Equals(site,StringComparison.OrdinalIgnoreCase)||host.EndsWith("."+site,StringComparison.OrdinalIgnoreCase));
    }

    void InitializeAddressActions(DockPanel toolbar)
    {
        Button[] actions={shield,translateButton,tabSearchButton,downloadsButton};
        // Buttons are keyed by tooltip, so ToDictionary throws if two tooltips are equal.
        Dictionary<string,Button> byName=actions.ToDictionary(button=>(string)button.ToolTip,StringComparer.Ordinal);
        // The saved order keeps only known names, and Concat plus Distinct appends any button
        // missing from it in default order. A saved "B, A" with defaults A, B, C, D gives B, A, C,
        // D.
        addressActionOrder=Lines(preferences.Get("AddressActionOrder","")).Where(byName.ContainsKey).Select(name=>byName[name]).Concat(actions).Distinct().ToList();
        hiddenAddressActions.UnionWith(Lines(preferences.Get("HiddenAddressActions","")).Where(byName.ContainsKey).Select(name=>byName[name]));
        addressActions=new StackPanel{Orientation=Orientation.Horizontal};
        foreach(Button button in actions)
        {
            // The buttons leave the toolbar so they can be re-hosted in one right-docked panel.
            toolbar.Children.Remove(button);
        }
        DockPanel.SetDock(addressActions,Dock.Right);
        toolbar.Children.Add(addressActions);
        RefreshAddressActions();
    }

    void RefreshAddressActions()
    {
        addressActions.Children.Clear();
        foreach(Button button in addressActionOrder)
        {
            // Hidden buttons stay in the panel as collapsed children; the preference save reads
            // the hidden names back from this panel.
            button.Visibility=hiddenAddressActions.Contains(button)?Visibility.Collapsed:Visibility.Visible;
            addressActions.Children.Add(button);
        }
    }

    void BuildAddressActionSettings(Panel panel)
    {
        SettingsHeading(panel,"Botões da barra de endereço");
        Label(panel,"Escolhe quais aparecem e ordena-os da esquerda para a direita.");
        ListBox list=new ListBox{MinHeight=32,MaxHeight=148};
        AutomationProperties.SetName(list,"Ordem dos botões da barra de endereço");
        panel.Children.Add(list);
        // show is declared before save so save can call it; it is assigned at the end of the
        // method, before any button can be clicked.
        Action<Button> show=null;
        Action<List<Button>,HashSet<Button>,Button> save=delegate(List<Button> order,HashSet<Button> hidden,Button current)
        {
            preferences.Set("AddressActionOrder",string.Join(Environment.NewLine,order.Select(button=>(string)button.ToolTip).ToArray()));
            // Hidden names are written in the panel's current order.
            preferences.Set("HiddenAddressActions",string.Join(Environment.NewLine,addressActions.Children.OfType<Button>().Where(hidden.Contains).Select(button=>(string)button.ToolTip).ToArray()));
            show(current);
        };
        Action<int> move=null;
        WrapPanel controls=new WrapPanel();
        panel.Children.Add(controls);
        move=delegate(int offset)
        {
            // List rows are built in addressActionOrder order, so the selected index maps directly
            // to a button.
            Button current=list.SelectedIndex<0?null:addressActionOrder[list.SelectedIndex];
            if(current==null)return;
            int index=addressActionOrder.IndexOf(current);
            int target=index+offset;
            // Moves past either end are ignored, so the first button cannot move further left.
            if(target<0||target>=addressActionOrder.Count)return;
            addressActionOrder.RemoveAt(index);
            addressActionOrder.Insert(target,current);
            list.SelectedItem=current;
            RefreshAddressActions();
            save(addressActionOrder,hiddenAddressActions,current);
        };
        SettingButton(controls,"Mover para a esquerda",()=>move(-1));
        SettingButton(controls,"Mover para a direita",()=>move(1));
        Button hide=SettingButton(controls,"Ocultar ou mostrar botão",delegate
        {
            Button current=list.SelectedIndex<0?null:addressActionOrder[list.SelectedIndex];
            if(current==null)return;
            if(!hiddenAddressActions.Remove(current))hiddenAddressActions.Add(current);
            list.SelectedItem=current;
            RefreshAddressActions();
            save(addressActionOrder,hiddenAddressActions,current);
        });
        // Keeps the hide button's caption naming the selected button.
        list.SelectionChanged+=delegate{if(list.SelectedItem!=null)hide.Content=AppText.Hide+" "+addressActionOrder[list.SelectedIndex].ToolTip;};
        SettingButton(controls,"Repor barra",delegate
        {
            // Restores the default order and shows every button. Saving with null leaves the list
            // with no selection.
            addressActionOrder=new[]{shield,translateButton,tabSearchButton,downloadsButton}.ToList();
            hiddenAddressActions.Clear();
            RefreshAddressActions();
            save(addressActionOrder,hiddenAddressActions,null);
        });
        show=delegate(Button selected)
        {
            list.Items.Clear();
            // Hidden buttons are listed with a hidden prefix in front of their tooltip.
            foreach(Button button in addressActionOrder)list.Items.Add(((hiddenAddressActions.Contains(button)?"Oculto · ":"")+button.ToolTip));
            if(selected!=null)
            {
                list.SelectedIndex=addressActionOrder.IndexOf(selected);
                hide.Content=AppText.Hide+" "+selected.ToolTip;
            }
        };
        show(null);
    }

    static bool TryPageForTranslation(string source,out Uri page)
    {
        // Accepts only absolute web addresses without user info that are not loopback and whose
        // host is a DNS name, so IP literals are rejected.
        if(!Uri.TryCreate(source,UriKind.Absolute,out page)||!IsWebAddress(page)||!String.IsNullOrEmpty(page.UserInfo)||page.IsLoopback||page.HostNameType!=UriHostNameType.Dns)return false;
        string host=page.IdnHost.TrimEnd('.');
        // The host needs a dot and must not be a local or internal name, or a Google Translate
        // host, so a page already shown through the translator is not wrapped again.
        return host.Contains(".")&&!host.EndsWith(".local",StringComparison.OrdinalIgnoreCase)&&!host.EndsWith(".internal",StringComparison.OrdinalIgnoreCase)&&!host.EndsWith(".localhost",StringComparison.OrdinalIgnoreCase)&&!host.EndsWith(".translate.goog",StringComparison.OrdinalIgnoreCase)&&!host.Equals("translate.google.com",StringComparison.OrdinalIgnoreCase);
    }

    static string PageTranslationAddress(Uri page,string target)
    {
        // The fragment is dropped, and the page address is escaped as the u parameter. The target
        // code is inserted unescaped, so it should come from TranslationLanguage.
        UriBuilder address=new UriBuilder(page){Fragment=""};
        return "https://translate.google.com/translate?sl=auto&tl="+target+"&u="+Uri.EscapeDataString(address.Uri.AbsoluteUri);
    }

    string TranslationLanguage()
    {
        string value=preferences.Get("TranslationTarget","pt");
        // Any stored code not in TranslationCodes falls back to "pt".
        return TranslationCodes.Contains(value)?value:"pt";
    }
}
