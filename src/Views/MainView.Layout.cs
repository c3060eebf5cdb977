/*
 * Builds the launcher's main view entirely in code: a fixed 1280×720 black panel whose background
 * image follows the selected game tab, with an update banner, window caption buttons, game tabs, a
 * news and log panel, link buttons and a full-screen updating overlay stacked inside it.
 * InitializeComponent adds the view-wide styles, then calls one builder per layer and adds the
 * results in a fixed order, so among children with equal ZIndex the later one draws on top. Every
 * builder that names controls receives the same NameScope and registers them through WithName.
 * That scope is attached to the view and completed only after all builders have run. Most visible
 * state, commands and text come from bindings whose paths resolve against the view's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;

namespace syrifen.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// Icons are loaded from embedded Avalonia resources, so every file name passed to LoadIcon
    /// must exist under this folder in the brirenix-launcher assembly, or AssetLoader.Open throws
    /// while the view is being built.
    /// </summary>
    private const string IconBase = "avares://brirenix-launcher/Assets/Icons/";

    /// <summary>
    /// Builds the tree in one pass, so the view has no content until this returns. The converter is
    /// looked up on the view first, then on the application; if neither has a converter under that
    /// key, inverseBool is null and the play buttons bind IsEnabled to IsUpdating unconverted. The
    /// background image sits at ZIndex -1 and ignores hit testing, so it stays behind every layer
    /// and never takes clicks. The scope is completed last because a completed NameScope refuses
    /// further registrations.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Width = 1280;
        Height = 720;
        AddViewStyles();

        var inverseBool = this.FindResource("InverseBoolConverter") as IValueConverter
            ?? Application.Current?.FindResource("InverseBoolConverter") as IValueConverter;

        var mainPanel = WithName(scope, "MainPanel", new Panel
        {
            Background = new ImmutableSolidColorBrush(0xFF000000),
        });

        mainPanel.Children.Add(WithName(scope, "imgBackground", new Image
        {
            Stretch = Stretch.UniformToFill,
            Width = 1280,
            Height = 720,
            IsHitTestVisible = false,
            ZIndex = -1,
            [!Image.SourceProperty] = new Binding("SelectedTab.Background"),
        }));

        mainPanel.Children.Add(CreateUpdateBanner());
        mainPanel.Children.Add(CreateCaptionButtons(scope));
        mainPanel.Children.Add(CreateGameTabs(scope, inverseBool));
        mainPanel.Children.Add(CreateNewsPanel(scope));
        mainPanel.Children.Add(CreateLinkButtons(scope));
        mainPanel.Children.Add(CreateUpdatingOverlay());

        Content = mainPanel;

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// Gives a control its Name and registers it in the shared scope under that name, then returns
    /// it so the call can sit inside an object initializer or Children.Add. Names must be unique
    /// within the scope; registering a second control under a taken name throws.
    /// </summary>
    private static T WithName<T>(NameScope scope, string name, T control) where T : StyledElement
    {
        control.Name = name;
        // Registration is what lets the control be found by name through the scope attached to the
        // view in InitializeComponent.
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// Opens a new stream and decodes a fresh Bitmap on each call; nothing is cached, so each tab
    /// and link button gets its own copy. The stream is closed once decoded.
    /// </summary>
    private static Bitmap LoadIcon(string fileName)
    {
        using var stream = AssetLoader.Open(new Uri(IconBase + fileName));
        // The Bitmap decodes the whole stream in its constructor, before the using declaration
        // disposes the stream on return.
        return new(stream);
    }

    /// <summary>
    /// These styles live in the view's own Styles, so they reach only controls inside this view.
    /// Within one collection a later style wins over an earlier one when both match and set the
    /// same property.
    /// </summary>
    private void AddViewStyles()
    {
        // Only Background is set here, and the base tab-header style below never sets it, so the
        // two cannot conflict despite their order.
        Styles.Add(new Style(x => x.Class("tab-header").Class(":pointerover"))
        {
            Setters = { new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0x40FFFFFF)) },
        });

        // Matches the Border that CreateGameTab wraps around each tab header. The fixed 80-pixel
        // height leaves room around the 70-pixel header panel inside it.
        Styles.Add(new Style(x => x.Class("tab-header"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.HeightProperty, 80d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // The template is RoundedContentTemplate: a rounded Border named "Normal_Border" around
        // the button's Content, and the state styles below reach it by that name. If the name
        // changes, hover and press colours stop applying.
        Styles.Add(new Style(x => x.OfType<Button>().Class("normal-buttons"))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, RoundedContentTemplate),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF81878C)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFF000000)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(2)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });

        // Aims at the template part by name rather than at the Button itself, so the state colour
        // outranks the border's template binding to the Button's Background.
        Styles.Add(new Style(x => x.OfType<Button>().Class("normal-buttons").Class(":pointerover").Template().Name("Normal_Border"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF4F5359)) },
        });

        // Added after the pointerover style, so while a button is both hovered and pressed this
        // lighter colour takes effect.
        Styles.Add(new Style(x => x.OfType<Button>().Class("normal-buttons").Class(":pressed").Template().Name("Normal_Border"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFC1C1C1)) },
        });

        // Replaces the button chrome with a bare ContentPresenter whose brushes, padding and
        // cursor are template-bound to the Button, so a link button draws only its content, in
        // light blue, with a hand cursor.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, null),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFADD8E6)),
                new Setter(TemplatedControl.TemplateProperty,
                    new FuncControlTemplate<Button>((button, templateScope) => new ContentPresenter
                    {
                        [!ContentPresenter.ContentProperty] = new TemplateBinding(ContentControl.ContentProperty),
                        [!ContentPresenter.ContentTemplateProperty] = new TemplateBinding(ContentControl.ContentTemplateProperty),
                        [!ContentPresenter.BackgroundProperty] = new TemplateBinding(TemplatedControl.BackgroundProperty),
                        [!ContentPresenter.BorderBrushProperty] = new TemplateBinding(TemplatedControl.BorderBrushProperty),
                        [!ContentPresenter.BorderThicknessProperty] = new TemplateBinding(TemplatedControl.BorderThicknessProperty),
                        [!InputElement.CursorProperty] = new TemplateBinding(InputElement.CursorProperty),
                        [!ContentPresenter.PaddingProperty] = new TemplateBinding(TemplatedControl.PaddingProperty),
                    })),
            },
        });

        // A string Content is shown by the presenter through a generated TextBlock, so this
        // underlines link text without the caller building its own TextBlock.
        Styles.Add(new Style(x => x.OfType<Button>().Class("link").Template().OfType<ContentPresenter>().Descendant().OfType<TextBlock>())
        {
            Setters = { new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline) },
        });

        // The tab template is TabItemTemplate: it draws only the tab's Header, with the selection
        // strip, while the TabControl presents the tab's Content. A transparent background and a
        // zero border keep the game background image visible behind it.
        Styles.Add(new Style(x => x.OfType<TabItem>().Class("custom-tab"))
        {
            Setters =
            {
                new Setter(TemplatedControl.TemplateProperty, TabItemTemplate),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            },
        });
    }

    /// <summary>
    /// The banner shows only while IsLauncherUpdateAvailable is true. Clicking it runs the launcher
    /// update command, and its tooltip carries the launcher update tooltip.
    /// </summary>
    private static Button CreateUpdateBanner()
    {
        // The 64-pixel right margin equals the caption panel's width, so the banner sits just left
        // of the close and minimize buttons. ZIndex 998 keeps it below them at 999. The button
        // follows the bound command's CanExecute for its enabled state.
        var banner = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 64, 0),
            ZIndex = 998,
            Padding = new Thickness(10, 4, 10, 4),
            [!Visual.IsVisibleProperty] = new Binding("IsLauncherUpdateAvailable"),
            [!Button.CommandProperty] = new Binding("ApplyLauncherUpdateCommand"),
            [!ToolTip.TipProperty] = new Binding("LauncherUpdateTooltip"),
            Content = new TextBlock
            {
                Text = "⬆ Launcher update available — click here to restart and update",
                Foreground = new ImmutableSolidColorBrush(0xFFFFA500),
                FontSize = 13,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };

        // Styles attached to the banner itself reach only the banner. The base background is 80
        // percent opaque black.
        banner.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xCC000000)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            },
        });
        // Targets the ContentPresenter in the template, so the hover colour lands on the part that
        // paints the background.
        banner.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xCC333333)) },
        });
        // While the command cannot execute the button is disabled; the presenter keeps the dark
        // background but drops to half opacity.
        banner.Styles.Add(new Style(x => x.OfType<Button>().Class(":disabled").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xCC000000)),
                new Setter(Visual.OpacityProperty, 0.5d),
            },
        });

        return banner;
    }

    /// <summary>
    /// Both 32-pixel buttons share one cell of a 64×32 panel. The close button's 32-pixel left
    /// margin keeps it out of the panel's left half, which the minimize button takes. ZIndex 999
    /// puts the panel above the banner and link buttons.
    /// </summary>
    private Panel CreateCaptionButtons(NameScope scope)
    {
        var panel = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Width = 64,
            Height = 32,
            ZIndex = 999,
        };

        // The close button turns white on hover; the minimize button, below, turns red.
        var closeButton = WithName(scope, "btnClose", CreateCaptionButton("X", new Thickness(32, 0, 0, 0), 0xFFFFFFFF));
        closeButton.Click += CloseClicked;
        panel.Children.Add(closeButton);

        var minimizeButton = WithName(scope, "btnMinimize", CreateCaptionButton("_", new Thickness(0), 0xFFFF0000));
        minimizeButton.Click += MinimizeClicked;
        panel.Children.Add(minimizeButton);

        return panel;
    }

    /// <summary>
    /// Each caption button carries its own three styles, so changing these colours affects only
    /// caption buttons. The pressed style is added last so it beats pointerover while both apply.
    /// </summary>
    private static Button CreateCaptionButton(string text, Thickness margin, uint hoverForeground)
    {
        var button = new Button
        {
            Content = text,
            FontSize = 18,
            Height = 32,
            Width = 32,
            ZIndex = 999,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = margin,
        };

        button.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFF000000)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        });
        // Only the hover foreground differs between buttons; it comes from hoverForeground.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFA9A9A9)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(hoverForeground)),
            },
        });
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFD3D3D3)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        });

        return button;
    }

    /// <summary>
    /// Tab order is fixed here: MG, then DG, then DV, then RC. Each tab binds to the view-model
    /// property named by its source string.
    /// </summary>
    private TabControl CreateGameTabs(NameScope scope, IValueConverter? inverseBool)
    {
        // Placing the strip on the left stacks the tab headers down the left edge, leaving the
        // rest of the area for the selected tab's content.
        var tabs = WithName(scope, "TabsMain", new TabControl
        {
            Margin = new Thickness(0),
            TabStripPlacement = Dock.Left,
        });

        // MG is the only tab that wraps its play button in a row and, with RC, the only one that
        // gets a crash logs button.
        var mabonTab = CreateGameTab(scope, "tabMG", "imgMGTab", "Mabon-short-beard.png", 64,
            "pnlMGInstallPlay", "MG", inverseBool, true, MgCrashLogs_Clicked);
        // The TabItem marks its own press handled, so the click handlers also take handled events.
        mabonTab.AddHandler(InputElement.PointerPressedEvent, TabMG_Clicked, handledEventsToo: true);
        tabs.Items.Add(mabonTab);

        // The DG icon is 58 pixels wide instead of 64; the header panel stays 64 wide and centres
        // it.
        var groveTab = CreateGameTab(scope, "tabDG", "imgDGTab", "DespotheGrove.png", 58,
            "pnlDGInstallPlay", "DG", inverseBool, false, null);
        groveTab.AddHandler(InputElement.PointerPressedEvent, TabDG_Clicked, handledEventsToo: true);
        tabs.Items.Add(groveTab);

        var devTab = CreateGameTab(scope, "tabDev", "imgDevTab", "realm_icon.png", 64,
            "pnlDVInstallPlay", "DV", inverseBool, false, null);
        // Enabled and visibility both follow InDevMode, so outside dev mode the tab is hidden and
        // cannot be selected or pressed.
        devTab[!InputElement.IsEnabledProperty] = new Binding("InDevMode");
        devTab[!Visual.IsVisibleProperty] = new Binding("InDevMode");
        devTab.AddHandler(InputElement.PointerPressedEvent, TabDev_Clicked, handledEventsToo: true);
        tabs.Items.Add(devTab);

        var realmTab = CreateGameTab(scope, "tabRc", "imgRcTab", "open-box-TROsmall.png", 64,
            "pnlRCInstallPlay", "RC", inverseBool, false, RcCrashLogs_Clicked);
        // The same flag drives both visibility and enabled state, so a hidden RC tab cannot be
        // interacted with either.
        realmTab[!Visual.IsVisibleProperty] = new Binding("RC.IsTabVisible");
        realmTab[!InputElement.IsEnabledProperty] = new Binding("RC.IsTabVisible");
        realmTab.AddHandler(InputElement.PointerPressedEvent, TabRc_Clicked, handledEventsToo: true);
        tabs.Items.Add(realmTab);

        return tabs;
    }

    /// <summary>
    /// source is the path prefix of the game's view model. Every binding inside is built as source
    /// + ".Member", so that view model must expose HasUpdate, ButtonMessage, UpdateCommand,
    /// IsUpdating, DownloadProgress and StatusMessage, plus HasCrashLogs when crashLogsClicked is
    /// passed in.
    /// </summary>
    private static TabItem CreateGameTab(NameScope scope, string tabName, string iconName, string iconFile, double iconWidth,
        string panelName, string source, IValueConverter? inverseBool, bool wrapPlayButton,
        EventHandler<RoutedEventArgs>? crashLogsClicked)
    {
        // The tab gets the custom-tab class, so the view style swaps in TabItemTemplate and clears
        // its background and border.
        var tab = WithName(scope, tabName, new TabItem { Classes = { "custom-tab" } });

        // The header panel is 64×70; the icon and the update badge share its single cell, and the
        // badge's alignment pins it to the top-right corner over the icon.
        var headerPanel = new Panel
        {
            Width = 64,
            Height = 70,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        headerPanel.Children.Add(WithName(scope, iconName, new Image
        {
            Source = LoadIcon(iconFile),
            Width = iconWidth,
            Height = 64,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        }));
        // The badge is 16×16 with corner radius 8, half its size, so it is drawn as a circle. It
        // shows only while the game's HasUpdate is true.
        headerPanel.Children.Add(new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            Background = new ImmutableSolidColorBrush(0xFFFF0000),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            [!Visual.IsVisibleProperty] = new Binding(source + ".HasUpdate"),
            Child = new TextBlock
            {
                Text = "!",
                FontSize = 10,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        // The tab-header class applies the view's rounded corners, fixed height and hover tint to
        // this Border.
        tab.Header = new Border { Classes = { "tab-header" }, Child = headerPanel };

        // Positioned 250 pixels down and 10 in from the left of the tab's content area; its name
        // is registered so the panel can be found through the scope.
        var installPlay = WithName(scope, panelName, new StackPanel
        {
            Width = 260,
            Height = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(10, 250, 0, 0),
        });

        // Shown only with HasUpdate, like the header badge, so both update signals appear and
        // disappear together.
        installPlay.Children.Add(new TextBlock
        {
            Text = "⬆ Update Available",
            FontSize = 14,
            FontWeight = FontWeight.Bold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFA500),
            Margin = new Thickness(0, 0, 0, 6),
            Width = 256,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!Visual.IsVisibleProperty] = new Binding(source + ".HasUpdate"),
        });

        // The normal-buttons class supplies the rounded template and its hover and press colours.
        // Label and command come from the game's view model, and with the converter present the
        // button is disabled while IsUpdating is true.
        var playButton = new Button
        {
            Classes = { "normal-buttons" },
            Height = 60,
            Width = 256,
            FontSize = 28,
            FontWeight = FontWeight.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            [!ContentControl.ContentProperty] = new Binding(source + ".ButtonMessage"),
            [!Button.CommandProperty] = new Binding(source + ".UpdateCommand"),
            [!InputElement.IsEnabledProperty] = new Binding(source + ".IsUpdating") { Converter = inverseBool },
        };

        // The only difference wrapPlayButton makes is the extra horizontal StackPanel around the
        // play button; sizing and bindings are the same either way.
        if (wrapPlayButton)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(playButton);
            installPlay.Children.Add(row);
        }
        else
        {
            installPlay.Children.Add(playButton);
        }

        // The range is 0 to 100, so DownloadProgress is read as a percentage: a value of 42 fills
        // 42 percent of the bar. The bar shows only while IsUpdating is true.
        installPlay.Children.Add(new ProgressBar
        {
            Margin = new Thickness(1, 15, 1, 15),
            Height = 60,
            Minimum = 0,
            Maximum = 100,
            ShowProgressText = true,
            FontSize = 25,
            Foreground = new ImmutableSolidColorBrush(0xFFC1C1C1),
            Background = new ImmutableSolidColorBrush(0xFFD3D3D3),
            Width = 256,
            HorizontalAlignment = HorizontalAlignment.Center,
            [!RangeBase.ValueProperty] = new Binding(source + ".DownloadProgress"),
            [!Visual.IsVisibleProperty] = new Binding(source + ".IsUpdating"),
        });

        // StatusMessage appears only during an update, alongside the progress bar.
        installPlay.Children.Add(new TextBlock
        {
            Margin = new Thickness(0, 100, 0, 100),
            Width = 800,
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Left,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            [!TextBlock.TextProperty] = new Binding(source + ".StatusMessage"),
            [!Visual.IsVisibleProperty] = new Binding(source + ".IsUpdating"),
        });

        // Tabs built with a null handler get no crash logs button at all. Those that get one still
        // show it only while HasCrashLogs is true.
        if (crashLogsClicked != null)
        {
            installPlay.Children.Add(CreateCrashLogsButton(source, crashLogsClicked));
        }

        // The panel wrapper becomes the tab's Content, which the TabControl presents when this tab
        // is selected.
        var content = new Panel();
        content.Children.Add(installPlay);
        tab.Content = content;

        return tab;
    }

    /// <summary>
    /// source must name a view model exposing HasCrashLogs, since visibility binds to source +
    /// ".HasCrashLogs". The handler is attached directly to Click, not bound as a command.
    /// </summary>
    private static Button CreateCrashLogsButton(string source, EventHandler<RoutedEventArgs> clicked)
    {
        var button = new Button
        {
            Content = "Crash Logs",
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(8, 4, 8, 4),
            FontSize = 12,
            [!Visual.IsVisibleProperty] = new Binding(source + ".HasCrashLogs"),
        };
        button.Click += clicked;

        // The base background is a faint translucent white, so the game background shows through
        // the button.
        button.Styles.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFAAAAAA)),
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0x33FFFFFF)),
            },
        });
        // Hover brightens the presenter's background rather than the Button's.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x55FFFFFF)) },
        });

        return button;
    }

    /// <summary>
    /// A 575×350 box anchored to the bottom centre and pushed 80 pixels up. The 125-pixel left
    /// margin shifts it right of centre, clear of the left tab strip. The background is about 70
    /// percent opaque black.
    /// </summary>
    private static Panel CreateNewsPanel(NameScope scope)
    {
        var panel = new Panel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new ImmutableSolidColorBrush(0xB3000000),
            Width = 575,
            Height = 350,
            ZIndex = 1,
            Margin = new Thickness(125, 0, 0, 80),
        };

        // A second TabControl, separate from the game tabs, with its own Latest News and Log
        // pages.
        var tabs = new TabControl { ZIndex = 1 };

        // The news page starts selected. Its StackPanel is registered as NewsPanel, so entries can
        // be added by name and scroll once they overflow.
        tabs.Items.Add(new TabItem
        {
            Header = "Latest News",
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontSize = 18,
            IsSelected = true,
            ZIndex = 1,
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                ZIndex = 1,
                Content = WithName(scope, "NewsPanel", new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    ZIndex = 1,
                    Margin = new Thickness(8),
                }),
            },
        });

        // Both the ScrollViewer and its StackPanel are registered, as LogScroll and LogPanel, so
        // either can be found by name.
        tabs.Items.Add(new TabItem
        {
            Header = "Log",
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontSize = 18,
            Content = WithName(scope, "LogScroll", new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = WithName(scope, "LogPanel", new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    Margin = new Thickness(8),
                }),
            }),
        });

        panel.Children.Add(tabs);
        return panel;
    }

    /// <summary>
    /// A right-edge column of 35-pixel buttons raised 250 pixels from the bottom. ZIndex 998 keeps
    /// it over the tabs and news panel but under the caption buttons and overlay.
    /// </summary>
    private StackPanel CreateLinkButtons(NameScope scope)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 250),
            ZIndex = 998,
        };

        // Built by hand rather than through CreateIconLinkButton because its content is a symbol
        // icon instead of an image, and it alone gets the extra-bold style.
        var settingsButton = WithName(scope, "btnSettings", new Button { Width = 35, Height = 35 });
        settingsButton.Click += SettingsClicked;
        AddLinkButtonStyles(settingsButton, true);
        // FluentAvalonia's settings symbol is drawn in black on the grey button background.
        settingsButton.Content = new FluentAvalonia.UI.Controls.FASymbolIcon
        {
            Symbol = FluentAvalonia.UI.Controls.FASymbol.Settings,
            FontSize = 32,
            Foreground = new ImmutableSolidColorBrush(0xFF000000),
            Width = 35,
            Height = 35,
        };
        panel.Children.Add(settingsButton);

        // Each icon button is named in the scope and gets its own click handler.
        var websiteButton = CreateIconLinkButton(scope, "btnShowWebsite", "site-internet-icon-20256.png");
        websiteButton.Click += WebsiteClicked;
        panel.Children.Add(websiteButton);

        var facebookButton = CreateIconLinkButton(scope, "btnShowFacebook", "facebook_ico.png");
        facebookButton.Click += FacebookClicked;
        panel.Children.Add(facebookButton);

        var discordButton = CreateIconLinkButton(scope, "btnShowDiscord", "png-transparent-discord-logo-icon.png");
        discordButton.Click += DiscordClicked;
        panel.Children.Add(discordButton);

        return panel;
    }

    /// <summary>
    /// A 35×35 button holding a 32×32 image decoded freshly by LoadIcon; each call needs an icon
    /// file present under IconBase.
    /// </summary>
    private static Button CreateIconLinkButton(NameScope scope, string name, string iconFile)
    {
        var button = WithName(scope, name, new Button { Width = 35, Height = 35 });
        AddLinkButtonStyles(button, false);
        button.Content = new Image
        {
            Source = LoadIcon(iconFile),
            Width = 32,
            Height = 32,
        };
        return button;
    }

    /// <summary>
    /// Attaches per-button styles: grey background and white foreground, plus a darker grey on
    /// hover and light grey while pressed, both set on the template's ContentPresenter. extraBold
    /// only adds an ExtraBold font weight to the base style.
    /// </summary>
    private static void AddLinkButtonStyles(Button button, bool extraBold)
    {
        var normal = new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFA9A9A9)),
                new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        };
        if (extraBold)
        {
            normal.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.ExtraBold));
        }
        button.Styles.Add(normal);

        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFF808080)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        });
        // Added after the hover style, so the pressed colours win while the pointer is held down
        // over the button.
        button.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFD3D3D3)),
                new Setter(ContentPresenter.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
            },
        });
    }

    /// <summary>
    /// The overlay covers the whole view while IsApplyingUpdate is true, and its background
    /// catches pointer input over everything beneath it. The caption buttons share ZIndex 999 but
    /// are added earlier, so the overlay is drawn on top of them.
    /// </summary>
    private static Panel CreateUpdatingOverlay()
    {
        // With no alignment or size set, the panel stretches over the whole 1280×720 main panel.
        // The background is 80 percent opaque black, so the view stays faintly visible underneath.
        var overlay = new Panel
        {
            Background = new ImmutableSolidColorBrush(0xCC000000),
            ZIndex = 999,
            [!Visual.IsVisibleProperty] = new Binding("IsApplyingUpdate"),
        };

        // Centred in the overlay, with 12 pixels between the two lines of text.
        var messages = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 12,
        };
        messages.Children.Add(new TextBlock
        {
            Text = "Updating launcher...",
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The second line is white at reduced alpha, so it reads as secondary to the heading
        // above.
        messages.Children.Add(new TextBlock
        {
            Text = "The launcher will restart automatically.",
            Foreground = new ImmutableSolidColorBrush(0xAAFFFFFF),
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        overlay.Children.Add(messages);
        return overlay;
    }
}
