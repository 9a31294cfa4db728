/*
 * Builds the whole window in code rather than markup. The constructor creates the view model,
 * makes it the DataContext and ties its shutdown to the window closing. InitializeComponent stacks
 * a header, a mode bar, a four-tab control and a footer in a four-row grid. Every changing value
 * and every button action is a Binding by property or command name, resolved against the
 * DataContext the window passes down to its children, so no control here holds state of its own.
 * Small static helpers create the controls, attach style classes, set grid positions and create
 * bindings, which keeps each Build method a flat description of its layout.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CydaRo.DJConnector.Windows.ViewModels;

namespace CydaRo.DJConnector.Windows.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Prefix for the avares resource URIs used by the icon and the header logo; with the avares
    /// scheme the host part names the assembly the assets are embedded in, so both loads depend on
    /// that name matching.
    /// </summary>
    private const string AssetBase = "avares://DORNEVAN Bunny DJ Connector/Assets/";

    public MainWindow()
    {
        // The bindings are created here, before DataContext is assigned on the next lines;
        // Avalonia bindings resolve against the DataContext when it becomes available, so they
        // pick up the view model once it is set.
        InitializeComponent();
        var viewModel = new MainWindowViewModel();
        DataContext = viewModel;
        // Closing the window stops the remote server and releases the DJ software connection.
        Closed += (_, _) => viewModel.Shutdown();
    }

    /// <summary>
    /// The title is bound to the view model's Title, not fixed text. Row heights "Auto,Auto,*,Auto"
    /// give the header, mode bar and footer their natural height and hand all remaining height to
    /// the tabs.
    /// </summary>
    private void InitializeComponent()
    {
        this.Bind(TitleProperty, new Binding("Title"));
        Width = 1180;
        Height = 820;
        MinWidth = 960;
        MinHeight = 700;
        Icon = new WindowIcon(AssetLoader.Open(new Uri(AssetBase + "CydaRoLogo.ico")));
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto") };
        layout.Children.Add(Place(BuildHeader(), row: 0));
        layout.Children.Add(Place(BuildModeBar(), row: 1));
        layout.Children.Add(Place(BuildTabs(), row: 2));
        layout.Children.Add(Place(BuildFooter(), row: 3));
        Content = layout;
    }

    private static Control BuildHeader()
    {
        var logo = new Image { Width = 66, Height = 66, Source = LoadBitmap("CydaRoLogo.png") };

        var title = new TextBlock
        {
            Text = "DJ Connector",
            FontSize = 31,
            FontWeight = FontWeight.Bold,
            Foreground = Hex("#FFFDF7")
        };
        // The three title lines sit in a vertical stack with only 2 units between them, and the
        // stack is centred against the 66-unit logo.
        var titles = Stack(2,
            Styled("DORNEVAN BUNNY SOFTWARE", "eyebrow"),
            title,
            Note("Connects DORNEVAN Bunny DJ Remote to the DJ software on this computer.", "#AAB7C7"));
        titles.VerticalAlignment = VerticalAlignment.Center;

        // The right-hand column shows two bound values, ServiceStatus and VersionText, each
        // right-aligned so they line up against the window edge.
        var serviceStatus = BoundText("ServiceStatus", "#25C77A");
        serviceStatus.FontWeight = FontWeight.Bold;
        serviceStatus.HorizontalAlignment = HorizontalAlignment.Right;
        var version = BoundText("VersionText", "#77879B");
        version.FontSize = 11;
        version.HorizontalAlignment = HorizontalAlignment.Right;
        var status = Stack(5, serviceStatus, version);
        status.VerticalAlignment = VerticalAlignment.Center;
        status.HorizontalAlignment = HorizontalAlignment.Right;

        // A bottom-only 1-unit border draws the divider between the header and the mode bar; the
        // footer mirrors this with a top-only border.
        return new Border
        {
            Background = Hex("#071426"),
            BorderBrush = Hex("#244361"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(22, 15),
            Child = Columns("Auto,*,Auto", 16, logo, Place(titles, column: 1), Place(status, column: 2))
        };
    }

    private static Control BuildModeBar()
    {
        var label = Styled("DJ SOFTWARE MODE", "eyebrow");
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new Thickness(0, 0, 10, 0);

        var hint = Note("Only the selected connector mode runs.", "#8D9CAF");
        hint.HorizontalAlignment = HorizontalAlignment.Right;
        hint.VerticalAlignment = VerticalAlignment.Center;

        // Both mode buttons bind the same SelectModeCommand and differ only in the string
        // parameter, "serato" or "virtualdj", which the command receives as its CommandParameter.
        // The trailing "*" column takes the free width, so the hint sits against the right edge.
        var bar = Card(Columns("Auto,Auto,Auto,*", 10,
            label,
            Place(CommandButton("mode", "SERATO DJ PRO", "SelectModeCommand", "serato"), column: 1),
            Place(CommandButton("mode", "VIRTUALDJ", "SelectModeCommand", "virtualdj"), column: 2),
            Place(hint, column: 3)));
        // The margin has no bottom value; the tab control's own 14-unit margin supplies the gap
        // below the bar.
        bar.Margin = new Thickness(18, 14, 18, 0);
        bar.Padding = new Thickness(16, 12);
        return bar;
    }

    /// <summary>
    /// Three tabs are wrapped in a ScrollViewer so content taller than the window can scroll. The
    /// script tab is left unwrapped so its TextBox fills the star-sized row instead of growing with
    /// the text.
    /// </summary>
    private static Control BuildTabs()
    {
        var tabs = new TabControl { Margin = new Thickness(18, 14) };
        tabs.Items.Add(new TabItem { Header = "CONNECT DEVICE", Content = new ScrollViewer { Content = BuildConnectTab() } });
        tabs.Items.Add(new TabItem { Header = "TEST DJ CONTROLS", Content = new ScrollViewer { Content = BuildTestTab() } });
        tabs.Items.Add(new TabItem { Header = "WEDDING SCRIPT", Content = BuildScriptTab() });
        tabs.Items.Add(new TabItem { Header = "APP SETTINGS", Content = new ScrollViewer { Content = BuildSettingsTab() } });
        return tabs;
    }

    private static Control BuildConnectTab()
    {
        // Stretch.Uniform keeps the bound QrCodeImage square inside the 164 by 164 frame; after
        // the 8-unit padding on each side, the code itself gets 148 by 148 on a white backing.
        var qrImage = new Image { Stretch = Stretch.Uniform };
        qrImage.Bind(Image.SourceProperty, new Binding("QrCodeImage"));
        var qrFrame = new Border
        {
            Width = 164,
            Height = 164,
            Background = Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(8),
            Child = qrImage
        };

        var pairingCode = BoundText("PairingCode", "#FFC331");
        pairingCode.FontWeight = FontWeight.Bold;
        pairingCode.FontSize = 38;
        pairingCode.LetterSpacing = 5;
        var scanInfo = Stack(8,
            Styled("SCAN TO CONNECT", "label"),
            pairingCode,
            Note("In DORNEVAN Bunny DJ Remote, tap Scan Connector QR Code. One scan selects the DJ software, finds this PC, and pairs the device.", "#D0D8E2", wrap: true));
        scanInfo.VerticalAlignment = VerticalAlignment.Center;

        // The StringFormat turns a PairedDeviceCount of 3 into "3 paired".
        var pairedCount = BoundText("PairedDeviceCount", "#A7B5C5", "{0} paired");
        pairedCount.VerticalAlignment = VerticalAlignment.Center;

        // A read-only TextBox is used instead of a TextBlock so the address can be selected and
        // copied but not edited.
        var manualAddress = new TextBox
        {
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 15
        };
        manualAddress.Bind(TextBox.TextProperty, new Binding("ManualAddress"));

        var networkHint = Note("The iPhone and PC must use the same private Wi-Fi. Manual address is only a backup if QR scanning and automatic discovery are unavailable.", "#8797AA", wrap: true);
        networkHint.FontSize = 12;

        // The row holding the paired count and the reset button uses "*,Auto" with no spacing, so
        // the count takes the free width and the button stays at the right edge.
        var connectCard = Card(Stack(12,
            Styled("CONNECT IPHONE OR IPAD", "eyebrow"),
            Columns("Auto,*", 14, qrFrame, Place(scanInfo, column: 1)),
            Columns("*,Auto", 0, pairedCount, Place(CommandButton("dangerOutline", "RESET PAIRING", "ResetPairingCommand"), column: 1)),
            new Separator { Background = Hex("#314861") },
            Styled("MANUAL ADDRESS", "label"),
            manualAddress,
            networkHint));

        var eventCard = Card(Stack(7,
            Styled("EVENT CHECK", "eyebrow"),
            Note("1. Use a private travel router or trusted private Wi-Fi.", "#C9D2DE"),
            Note("2. Keep DJ Connector open during the event.", "#C9D2DE"),
            Note("3. Test both decks with the DJ output safely down.", "#C9D2DE"),
            Note("4. Keep the iPhone or iPad awake during introductions.", "#C9D2DE", wrap: true)));

        // ItemsSource and SelectedItem are bound separately; SelectedItem binds two-way by default
        // in Avalonia, so picking an entry writes it back to SelectedMidiOutput.
        var midiOutputs = new ComboBox { PlaceholderText = "Choose MIDI output" };
        midiOutputs.Bind(ComboBox.ItemsSourceProperty, new Binding("MidiOutputs"));
        midiOutputs.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedMidiOutput"));

        var midiButtons = Stack(8,
            CommandButton("secondary", "REFRESH MIDI OUTPUTS", "RefreshMidiOutputsCommand"),
            CommandButton("secondary", "SETUP INSTRUCTIONS", "RunSetupCommand"));
        // Stack always builds a vertical panel, so the orientation is switched afterwards to lay
        // these buttons side by side.
        midiButtons.Orientation = Orientation.Horizontal;

        // SetupStatus is bound again in the other setup card. A control can have only one parent,
        // so each card gets its own TextBlock showing the same text.
        var seratoStatus = BoundText("SetupStatus", "#38C885");
        seratoStatus.TextWrapping = TextWrapping.Wrap;

        var seratoCard = Card(Stack(11,
            Styled("PREPARE SERATO DJ PRO", "eyebrow"),
            Step("1", "Create a Windows virtual MIDI port named DORNEVAN Bunny DJ Connector Serato."),
            Step("2", "Select that port here, then use Serato MIDI mode once to map Play/Pause, Advance, Stop, and left/right deck level."),
            midiOutputs,
            midiButtons,
            seratoStatus));
        // This card shows only while IsSeratoMode is true; the other setup card follows
        // IsVirtualDjMode. Which card appears depends entirely on how the view model sets those
        // two flags.
        seratoCard.Bind(IsVisibleProperty, new Binding("IsSeratoMode"));

        // This button binds the same RunSetupCommand as the instructions button in the other card;
        // what the command does is decided by the view model.
        var installBridge = CommandButton("primary", "INSTALL VIRTUALDJ BRIDGE", "RunSetupCommand");
        installBridge.HorizontalAlignment = HorizontalAlignment.Left;

        var virtualDjStatus = BoundText("SetupStatus", "#38C885");
        virtualDjStatus.TextWrapping = TextWrapping.Wrap;

        var virtualDjCard = Card(Stack(11,
            Styled("PREPARE VIRTUALDJ", "eyebrow"),
            Note("Install the included DORNEVAN Bunny bridge once. It sends deck commands directly to VirtualDJ and does not require a separate MIDI utility.", "#D0D8E2", wrap: true),
            installBridge,
            Note("After installation, quit and reopen VirtualDJ once before testing both decks.", "#8FA0B4", wrap: true),
            virtualDjStatus));
        virtualDjCard.Bind(IsVisibleProperty, new Binding("IsVirtualDjMode"));

        var connectionStatus = BoundText("ConnectionStatus", "#FFFDF7");
        connectionStatus.FontSize = 18;
        connectionStatus.FontWeight = FontWeight.Bold;
        var connectionDetail = BoundText("ConnectionDetail", "#A7B5C5");
        connectionDetail.TextWrapping = TextWrapping.Wrap;

        var statusCard = Card(Stack(7,
            Styled("CONNECTION STATUS", "eyebrow"),
            connectionStatus,
            connectionDetail,
            Note("Remote control stays on the private local network. There is no browser remote, cloud account, or separate purchase for this connector.", "#7FC9EA", wrap: true)));

        // The 0.9* and 1.1* columns split the width left after the 16-unit gap in the ratio 9 to
        // 11. For example, 1016 units of width gives 1000 to split, which becomes 450 and 550.
        var grid = Columns("0.9*,1.1*", 16,
            Stack(14, connectCard, eventCard),
            Place(Stack(14, seratoCard, virtualDjCard, statusCard), column: 1));
        grid.Margin = new Thickness(14);
        return grid;
    }

    private static Control BuildTestTab()
    {
        var deckCard = Card(Columns("*,Auto,Auto", 10,
            Stack(0,
                Styled("SAFE DECK TEST", "eyebrow"),
                Note("Choose a deck and test with the output turned down.", "#C9D2DE")),
            Place(CommandButton("secondary", "LEFT DECK", "SelectDeckCommand", "left"), column: 1),
            Place(CommandButton("secondary", "RIGHT DECK", "SelectDeckCommand", "right"), column: 2)));

        // Four equal star columns give the transport buttons the same width; TransportButton
        // assigns each one its column index.
        var transport = Columns("*,*,*,*", 12,
            TransportButton("play", "PLAY", "Play", 0),
            TransportButton("pause", "PAUSE", "Pause", 1),
            TransportButton("advance", "ADVANCE", "Advance", 2),
            TransportButton("stop", "STOP", "Stop", 3));

        // The level parameters are strings ("100", "75", "50", "25"), not numbers, so
        // SetTalkOverLevelCommand receives text.
        var levelButtons = Stack(8,
            CommandButton("secondary", "100%", "SetTalkOverLevelCommand", "100"),
            CommandButton("secondary", "75%", "SetTalkOverLevelCommand", "75"),
            CommandButton("secondary", "50%", "SetTalkOverLevelCommand", "50"),
            CommandButton("secondary", "25%", "SetTalkOverLevelCommand", "25"));
        levelButtons.Orientation = Orientation.Horizontal;

        // StatusMessage also appears in the footer. Here it wraps in full, while the footer trims
        // it to one line.
        var lastStatus = BoundText("StatusMessage", "#FFC331");
        lastStatus.TextWrapping = TextWrapping.Wrap;

        var levelCard = Card(Stack(11,
            Styled("TALK-OVER LEVEL", "eyebrow"),
            levelButtons,
            lastStatus));

        // With this format, a SelectedDeck value of X renders as "Selected: X deck"; the four
        // lines below add "Left:" and similar prefixes in the same way.
        var selectedDeck = BoundText("SelectedDeck", "#FFFDF7", "Selected: {0} deck");
        selectedDeck.FontWeight = FontWeight.Bold;

        var stateCard = Card(Stack(7,
            Styled("EXPECTED STATE", "eyebrow"),
            selectedDeck,
            BoundText("LeftDeckState", "#C9D2DE", "Left: {0}"),
            BoundText("RightDeckState", "#C9D2DE", "Right: {0}"),
            BoundText("LeftLevel", "#8FA0B4", "Left level: {0}"),
            BoundText("RightLevel", "#8FA0B4", "Right level: {0}")));

        // All three rows are Auto, so the grid grows with its content; the surrounding
        // ScrollViewer handles any overflow.
        var grid = new Grid
        {
            Margin = new Thickness(14),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            RowSpacing = 14
        };
        grid.Children.Add(deckCard);
        grid.Children.Add(Place(transport, row: 1));
        grid.Children.Add(Place(Columns("1.2*,*", 14, levelCard, Place(stateCard, column: 1)), row: 2));
        return grid;
    }

    private static Control BuildScriptTab()
    {
        var introCard = Card(Stack(5,
            Styled("SCRIPT SYNC", "eyebrow"),
            Note("Paste the complete script. Put [CUE] before any line that should show a Play Next button in DORNEVAN Bunny DJ Remote.", "#C9D2DE", wrap: true)));

        // AcceptsReturn lets Enter insert line breaks, which the per-line [CUE] markers rely on.
        // Top content alignment keeps the text at the top of the tall box.
        var script = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            FontSize = 15,
            Padding = new Thickness(14)
        };
        // TextBox.Text binds two-way by default, so edits reach ScriptText; the SAVE & SYNC
        // command then works from that property.
        script.Bind(TextBox.TextProperty, new Binding("ScriptText"));

        var privacy = Note("The script stays on this PC and paired devices on the private local network.", "#8797AA");
        privacy.VerticalAlignment = VerticalAlignment.Center;

        var grid = new Grid
        {
            Margin = new Thickness(14),
            RowDefinitions = new RowDefinitions("Auto,*,Auto"),
            RowSpacing = 12
        };
        grid.Children.Add(introCard);
        grid.Children.Add(Place(script, row: 1));
        grid.Children.Add(Place(Columns("*,Auto", 0, privacy, Place(CommandButton("primary", "SAVE & SYNC", "SaveScriptCommand"), column: 1)), row: 2));
        return grid;
    }

    /// <summary>
    /// Settings are a fixed 760-unit column, centred with a 24-unit margin. That is 808 units in
    /// all, which still fits inside the 960-unit minimum window width minus the tab margins.
    /// </summary>
    private static Control BuildSettingsTab()
    {
        var version = BoundText("VersionText", "#FFFDF7");
        version.FontSize = 18;
        version.FontWeight = FontWeight.Bold;

        var versionCard = Card(Columns("*,Auto", 0,
            Stack(4, Styled("VERSION", "eyebrow"), version),
            Place(CommandButton("secondary", "CHECK FOR UPDATES", "CheckForUpdatesCommand"), column: 1)));

        var updateStatus = BoundText("UpdateStatus", "#C9D2DE");
        updateStatus.TextWrapping = TextWrapping.Wrap;

        // The download button is visible only while IsUpdateAvailable is true; a bool binds to
        // IsVisible directly, with no converter.
        var download = CommandButton("primary", "DOWNLOAD LATEST UPDATE", "DownloadUpdateCommand");
        download.Bind(IsVisibleProperty, new Binding("IsUpdateAvailable"));
        download.HorizontalAlignment = HorizontalAlignment.Left;

        var updateCard = Card(Stack(9,
            Styled("UPDATE STATUS", "eyebrow"),
            updateStatus,
            download));

        var supportCard = Card(Columns("*,Auto", 0,
            Stack(4,
                Styled("SUPPORT", "eyebrow"),
                Note("Send the product, Windows version, and exact problem to DORNEVAN Bunny Support.", "#C9D2DE", wrap: true)),
            Place(CommandButton("primary", "CONTACT SUPPORT", "ContactSupportCommand"), column: 1)));

        var panel = Stack(14, versionCard, updateCard, supportCard);
        panel.Width = 760;
        panel.Margin = new Thickness(24);
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        return panel;
    }

    private static Control BuildFooter()
    {
        var status = BoundText("StatusMessage", "#B8C4D2");
        // CharacterEllipsis cuts long status messages off with "…" so the footer stays one line
        // high.
        status.TextTrimming = TextTrimming.CharacterEllipsis;

        var badge = new TextBlock
        {
            Text = "LOCAL ONLY • PRIVATE NETWORK",
            Foreground = Hex("#35BDEB"),
            FontWeight = FontWeight.Bold
        };

        return new Border
        {
            Background = Hex("#071426"),
            BorderBrush = Hex("#244361"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(18, 10),
            Child = Columns("*,Auto", 0, status, Place(badge, column: 1))
        };
    }

    /// <summary>
    /// All four transport buttons bind SendDeckCommand, and the parameter names the action, e.g.
    /// "Play". The returned button already carries its grid column.
    /// </summary>
    private static Button TransportButton(string styleClass, string content, string command, int column)
    {
        var button = CommandButton(styleClass, content, "SendDeckCommand", command);
        button.MinHeight = 92;
        return Place(button, column: column);
    }

    /// <summary>
    /// Builds a numbered step; CornerRadius 17 is half of the 34-unit badge size, so the badge is
    /// drawn as a circle.
    /// </summary>
    private static Grid Step(string number, string text)
    {
        var badge = new Border
        {
            Width = 34,
            Height = 34,
            Background = Hex("#FFC331"),
            CornerRadius = new CornerRadius(17),
            Child = new TextBlock
            {
                Text = number,
                Foreground = Hex("#071426"),
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var description = Note(text, "#D0D8E2", wrap: true);
        description.VerticalAlignment = VerticalAlignment.Center;

        return Columns("Auto,*", 12, badge, Place(description, column: 1));
    }

    /// <summary>
    /// Only adds the "card" class; the padding, background and border come from whatever style
    /// targets that class.
    /// </summary>
    private static Border Card(Control child)
    {
        var card = new Border { Child = child };
        card.Classes.Add("card");
        return card;
    }

    /// <summary>
    /// Spacing is the gap between children; the panel's orientation stays vertical unless the
    /// caller changes it.
    /// </summary>
    private static StackPanel Stack(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// Children keep the grid position already attached to them. A child passed without Place
    /// defaults to column 0, which is why each first child is passed bare.
    /// </summary>
    private static Grid Columns(string definitions, double spacing, params Control[] children)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(definitions),
            ColumnSpacing = spacing
        };
        grid.Children.AddRange(children);
        return grid;
    }

    /// <summary>
    /// Sets the attached Grid.Row and Grid.Column and returns the same control as its own type, so
    /// calls can be nested inline. Both values default to 0, so Place(x, column: 1) also sets the
    /// row to 0.
    /// </summary>
    private static T Place<T>(T control, int row = 0, int column = 0) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }

    private static TextBlock Styled(string text, string styleClass)
    {
        var block = new TextBlock { Text = text };
        block.Classes.Add(styleClass);
        return block;
    }

    private static TextBlock Note(string text, string color, bool wrap = false)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Hex(color),
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
        };
    }

    /// <summary>
    /// With a null format the bound value is shown as is; otherwise StringFormat applies composite
    /// formatting, where {0} is the value.
    /// </summary>
    private static TextBlock BoundText(string path, string color, string? format = null)
    {
        var block = new TextBlock { Foreground = Hex(color) };
        block.Bind(TextBlock.TextProperty, new Binding(path) { StringFormat = format });
        return block;
    }

    /// <summary>
    /// The command is bound by name against the DataContext. CommandParameter is set only when a
    /// parameter is given, so buttons without one pass null to their command.
    /// </summary>
    private static Button CommandButton(string styleClass, string content, string commandPath, string? parameter = null)
    {
        var button = new Button { Content = content };
        button.Classes.Add(styleClass);
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        if (parameter != null)
        {
            button.CommandParameter = parameter;
        }
        return button;
    }

    private static Bitmap LoadBitmap(string name)
    {
        return new Bitmap(AssetLoader.Open(new Uri(AssetBase + name)));
    }

    /// <summary>
    /// Parses a "#RRGGBB" string into a brush; each call creates a new brush for the control that
    /// asked for it.
    /// </summary>
    private static IBrush Hex(string color)
    {
        return Brush.Parse(color);
    }
}
