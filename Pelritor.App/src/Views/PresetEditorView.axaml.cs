/*
 * Gives a preset editor panel its own PresetEditorViewModel as DataContext. It closes the hosting
 * window when the view model asks and refreshes the scan card's summary texts after a language
 * change. It also sets tooltips, shows or hides each action's settings area with its checkbox, and
 * builds the rows of the OCR language list. All wiring happens once in the constructor after
 * InitializeComponent, because the named controls must exist before FindControl can find them. The
 * view model's close request and the language-change handler are detached again on Unloaded.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Pelritor.App.ViewModels;
using Pelritor.App.Services;
using Pelritor.Core.Filters;
using Pelritor.Core.Interfaces;
using Pelritor.Core.Localization;

namespace Pelritor.App.Views;

public partial class PresetEditorView : UserControl
{
    /// <summary>
    /// Row item for the OCR language list; IsSelected raises a change notification only when its
    /// value really changes, and Code and Name are fixed at creation.
    /// </summary>
    private sealed class OcrLanguageItem : ViewModelBase
    {
        private bool _isSelected;

        public required string Code { get; init; }
        public required string Name { get; init; }
        public bool IsSelected { get => _isSelected; set { if (_isSelected != value) { _isSelected = value; OnPropertyChanged(); } } }
    }

    private readonly PresetEditorViewModel _viewModel;
    private readonly Dictionary<Ocr.OcrFieldSource, CheckBox> _ocrFieldToggles = new();
    /// <summary>
    /// Pairs of language code and English display name; some codes carry a region or script part,
    /// such as "zh-HK" or "sr-Latn".
    /// </summary>
    private static readonly (string Code, string Name)[] OcrLanguage =
        [
            ("af","Afrikaans"),("sq","Albanian"),("am","Amharic"),("ar","Arabic"),("hy","Armenian"),("as","Assamese"),
            ("ast","Asturian"),("az","Azerbaijani"),("ba","Bashkir"),("eu","Basque"),("bas","Basaa"),("be","Belarusian"),
            ("bn","Bengali"),("bs","Bosnian"),("br","Breton"),("bg","Bulgarian"),("my","Burmese"),("ca","Catalan"),
            ("ceb","Cebuano"),("ckb","Central Kurdish"),("zh-HK","Chinese (Hong Kong)"),("zh-CN","Chinese (Simplified)"),
            ("zh-TW","Chinese (Traditional)"),("cv","Chuvash"),("hr","Croatian"),("cs","Czech"),("da","Danish"),
            ("nl","Dutch"),("dyu","Dyula"),("dz","Dzongkha"),("ee","Ewe"),("en","English"),("eo","Esperanto"),
            ("et","Estonian"),("fo","Faroese"),("fi","Finnish"),("fr","French"),("ff","Fulah"),("gl","Galician"),
            ("ka","Georgian"),("de","German"),("el","Greek"),("gn","Guarani"),("gu","Gujarati"),("ht","Haitian Creole"),
            ("ha","Hausa"),("haw","Hawaiian"),("he","Hebrew"),("hi","Hindi"),("hu","Hungarian"),("is","Icelandic"),
            ("ig","Igbo"),("id","Indonesian"),("ga","Irish"),("it","Italian"),("ja","Japanese"),("jv","Javanese"),
            ("kea","Kabuverdianu"),("kab","Kabyle"),("kac","Kachin"),("kl","Kalaallisut"),("kan","Kannada"),
            ("kr","Kanuri"),("kaa","Kara-Kalpak"),("kk","Kazakh"),("km","Khmer"),("rw","Kinyarwanda"),("ky","Kirghiz"),
            ("ko","Korean"),("kmr","Kurdish"),("lo","Lao"),("lv","Lavian"),("ln","Lingala"),("lt","Lithuanian"),
            ("luo","Luo"),("lb","Luxembourgish"),("gaz","Oromo"),("lg","Luganda"),("luy","Luyia"),("mk","Macedonian"),
            ("jmc","Machame"),("mai","Maithili"),("mg","Malagasy"),("ms-BN","Malay (Brunei)"),("ml","Malayalam"),
            ("mt","Maltese"),("gv","Manx"),("mi","Maori"),("mr","Marathi"),("mas","Masai"),("mer","Meru"),
            ("mfe","Morisyen"),("mn","Mongolian"),("mgo","Metaʼ"),("ne","Nepali"),("new","Newari"),("nd","North Ndebele"),
            ("nb","Norwegian Bokmål"),("nn","Norwegian Nynorsk"),("ny","Nyanja"),("nyn","Nyankole"),("oc","Occitan"),
            ("or","Odia"),("om","Oromo"),("os","Ossetic"),("ps","Pashto"),("pap","Papiamento"),("fa","Persian"),
            ("pl","Polish"),("pt-BR","Portuguese (Brazil)"),("pt","Portuguese (Port.)"),("pa","Punjabi"),("pcm","Nigerian Pidgin"),
            ("ro","Romanian"),("rm","Romansh"),("ru","Russian"),("rn","Rundi"),("rwk","Rwa"),("gd","Scottish Gaelic"),
            ("sr-Latn","Serbian (Latin)"),("sr-Cyrl","Serbian (Cyrillic)"),("sn","Shona"),("sd","Sindhi"),("sh","Serbo-Croatian"),
            ("si","Sinhala"),("sk","Slovak"),("sl","Slovenian"),("so","Somali"),("es","Spanish"),("su","Sundanese"),
            ("sw","Swahili"),("sv","Swedish"),("gsw","Swiss German"),("shi","Shilha"),("tl","Tagalog"),("tg","Tajik"),
            ("ta","Tamil"),("tt","Tatar"),("te","Telugu"),("teo","Teso"),("th","Thai"),("bo","Tibetan"),("ti","Tigrinya"),
            ("to","Tongan"),("tn","Tswana"),("tr","Turkish"),("tk","Turkmen"),("uk","Ukrainian"),("ur","Urdu"),
            ("ug","Uyghur"),("uz","Uzbek"),("vai","Vai"),("vi","Vietnamese"),("vo","Volapük"),("vun","Vunjo"),
            ("wae","Walser German"),("cy","Welsh"),("fy","Western Frisian"),("wal","Wolaytta"),("wo","Wolof"),
            ("xh","Xhosa"),("yav","Yangben"),("yi","Yiddish"),("dje","Zarma"),("yo","Yoruba"),("dav","Taita"),("zu","Zulu")
        ];

    public PresetEditorView()
    {
        InitializeComponent();
        // The view creates and owns its view model, so nothing outside this control has to supply
        // a DataContext.
        _viewModel = new PresetEditorViewModel();
        DataContext = _viewModel;
        _viewModel.RequestClose += OnRequestClosed;
        Unloaded += OnUnloaded;
        // The handler is kept in a local so the very same delegate instance can be removed on
        // Unloaded; posting to the UI thread makes the label updates run there whatever thread
        // raises LanguageChanged.
        EventHandler regionalLanguageChanged = (_, _) => Dispatcher.UIThread.Post(RefreshScanCardLabels);
        GlobalizationService.LanguageChanged += regionalLanguageChanged;
        Unloaded += (_, _) => GlobalizationService.LanguageChanged -= regionalLanguageChanged;
        // These calls come after InitializeComponent because each of them looks up controls by
        // name.
        WireTooltips();
        WireActionVisibilityToggles();
        WireLoadEvents();
        WireOcrLanguageTemplate();
    }

    private void WireLoadEvents()
    {
        // LogFilterToggle is also listed in ActionToggleMap, so this handler runs alongside the
        // one that shows LogFilterArea; this one shows or hides the pattern header and panel. Both
        // react only to changes, so before the first toggle the controls keep whatever visibility
        // they start with.
        LogFilterToggle.IsCheckedChanged += (_, _) =>
        {
            if (LogFilterPatternsHeader is not null)
            {
                // An unchecked or indeterminate (null) state hides them; only true shows them.
                LogFilterPatternsHeader.IsVisible = LogFilterToggle.IsChecked == true;
            }

            if (LogFilterPatternsPanel is not null)
            {
                LogFilterPatternsPanel.IsVisible = LogFilterToggle.IsChecked == true;
            }
        };
    }

    /// <summary>
    /// Detaches the close request so the view model no longer calls into a view that has left the
    /// tree.
    /// </summary>
    private void OnUnloaded(object? sender, RoutedEventArgs e) => _viewModel.RequestClose -= OnRequestClosed;

    private void OnRequestClosed()
    {
        // Only a Window root is closed; if the view sits under any other root, the request does
        // nothing.
        if (VisualRoot is Window window) window.Close();
    }

    private void WireTooltips()
    {
        // The remove buttons get a fixed text, while the add buttons below take theirs from L with
        // a presets key.
        ToolTip.SetTip(FindControl<Control>("RemoveLogFilterRuleButton"), "Remove");
        ToolTip.SetTip(FindControl<Control>("RemoveSplitSectionButton"), "Remove");
        ToolTip.SetTip(FindControl<Control>("RemoveSplitTakeButton"), "Remove");
        ToolTip.SetTip(FindControl<Control>("RemoveTranscriptionEntryButton"), "Remove");

        ToolTip.SetTip(FindControl<Control>("AddLogFilterRuleButton"), L("presets.log_filter_add"));
        ToolTip.SetTip(FindControl<Control>("AddOcrLanguageButton"), L("presets.ocr_add_language"));
        ToolTip.SetTip(FindControl<Control>("AddSplitSectionButton"), L("presets.split_add_section"));
        ToolTip.SetTip(FindControl<Control>("AddSplitTakeButton"), L("presets.split_add_take"));
        ToolTip.SetTip(FindControl<Control>("AddTranscriptionEntryButton"), L("presets.transcription_add"));
    }

    private void WireOcrLanguageTemplate()
    {
        // If the list is not found, its item template is left unchanged.
        var list = FindControl<ItemsControl>("OcrLanguagesList");
        if (list is not null)
        {
            // Each OcrLanguageItem gets a freshly built row, and the row's bindings read the item
            // through the row's DataContext.
            list.ItemTemplate = new FuncDataTemplate<OcrLanguageItem>((_, _) => BuildOcrLanguageRow());
        }
    }

    private Control BuildOcrLanguageRow()
    {
        var icon = new PathIcon
        {
            Width = 12,
            Height = 12,
        };
        // Without an Icon.Close geometry the remove button shows an empty icon but keeps its
        // command.
        if (this.TryFindResource("Icon.Close", out var closeIcon) && closeIcon is Geometry geometry)
        {
            icon.Data = geometry;
        }

        // The command is taken from the DataContext of the enclosing ItemsControl rather than from
        // the row item, and the empty Binding passes the row's own item as parameter, so the
        // command learns which language to remove.
        var removeButton = new Button
        {
            Classes = { "icon", "danger" },
            [!Button.CommandProperty] = new Binding("DataContext.RemoveOcrLanguageCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            Content = icon,
        };
        // DockPanel order matters: the button docks right first, the code docks right beside it,
        // and the name, added last, fills what is left (LastChildFill is on by default) and trims
        // with an ellipsis when too long.
        DockPanel.SetDock(removeButton, Dock.Right);
        // Binding to the resource observable keeps the tooltip and the screen-reader name in step
        // if the resource changes later.
        removeButton.Bind(ToolTip.TipProperty, removeButton.GetResourceObservable("presets.ocr_remove_language"));
        removeButton.Bind(AutomationProperties.NameProperty, removeButton.GetResourceObservable("presets.ocr_remove_language"));

        var code = new TextBlock
        {
            Classes = { "caption" },
            [!TextBlock.TextProperty] = new Binding(nameof(OcrLanguageItem.Code)),
            Margin = new Thickness(12, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(code, Dock.Right);

        var name = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding(nameof(OcrLanguageItem.Name)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var row = new DockPanel();
        row.Children.Add(removeButton);
        row.Children.Add(code);
        row.Children.Add(name);
        return row;
    }

    private static string FormatScanRunMeta(FileOrganizationPreset preset)
    {
        // OCR counts as on only when renaming is enabled and at least one field source is chosen;
        // enabled with zero sources still shows the off text.
        var ocr = preset.OcrRenameEnabled && preset.OcrFieldSources.Count > 0
            ? L("presets.scan.ocr_on")
            : L("presets.scan.ocr_off");
        var split = preset.SplitByMarkersEnabled
            ? L("presets.scan.split_on")
            : L("presets.scan.split_off");
        var tx = preset.TranscriptionParsingEnabled
            ? L("presets.scan.transcriptions_short")
            : L("presets.scan.transcriptions_off");
        return $"{ocr} · {split} · {tx}";
    }

    private void RefreshScanCardLabels()
    {
        // LocalPreset is read afresh on each call, so the labels show the preset's state at the
        // time of the refresh.
        var preset = _viewModel.LocalPreset;
        var run = FindControl<TextBlock>("ScanCardRunMeta");
        // Each label is updated only if it is found, so one missing label does not stop the others
        // from updating.
        if (run is not null)
        {
            run.Text = FormatScanRunMeta(preset);
        }

        var emb = FindControl<TextBlock>("ScanCardEmbeddedStats");
        if (emb is not null)
        {
            emb.Text = FormatEmbeddedScanStats(preset.EmbeddedMetadataRequestProfile);
        }

        var smp = FindControl<TextBlock>("ScanCardSeedingPriority");
        if (smp is not null)
        {
            // With a saved priority, the score shows up to three decimals with trailing zeros
            // dropped, in the current culture's format: 0.12345 gives "0.123" and 2 gives "2".
            // Without one, the unset text is used.
            smp.Text = preset.SeedingHasSavedPriority
                ? L("presets.scan.seed_priority_format", preset.SeedingPriorityScore.ToString("0.###"))
                : L("presets.scan.seed_priority_unset");
        }
    }

    private static string FormatEmbeddedScanStats(ExifProfile profile)
    {
        // The suffix follows FullRoundTripEmbeddedScanExtraEnabled; the format string's first
        // placeholder gets the count of checked camera fields and the second gets this suffix.
        var extra = profile.FullRoundTripEmbeddedScanExtraEnabled
            ? GridL("presets.scan.emb_extra_enabled_suffix")
            : GridL("presets.scan.emb_extra_disabled_suffix");
        return string.Format(GridL("presets.scan.emb_stat_format"), CountCheckedCameraFields(profile), extra);
    }

    /// <summary>
    /// Turns the profile into a mask with ExifProfile.MaskFromObject and counts the checked fields
    /// from that mask.
    /// </summary>
    private static int CountCheckedCameraFields(ExifProfile p) =>
        CountCheckedCameraFieldsFromMask(ExifProfile.MaskFromObject(p));

    // -------------------------------------------------------------------------
    // Action column ▸ model: visibility-only toggles
    // -------------------------------------------------------------------------

    private static readonly (string CheckBoxName, string AreaName)[] ActionToggleMap =
    [
        ("LogFilterToggle",          "LogFilterArea"),
        ("OcrToggle",                "OcrArea"),
        ("SplitToggle",              "SplitArea"),
        ("TranscriptionToggle",      "TranscriptionArea"),
        ("RenameFormatToggle",       "RenameFormatArea"),
        ("ConvertToggle",            "ConvertArea"),
        ("ExifWriteToggle",          "ExifWriteArea"),
        ("TimestampFixToggle",       "TimestampFixArea"),
        ("ScheduledRunsToggle",      "ScheduledRunsArea"),
        ("EmbeddedMetadataScanToggle","EmbeddedScanArea"),
        ("SeedingRankingToggle",     "SeedingRankingArea"),
    ];

    /// <summary>
    /// Wire each action's master CheckBox so that toggling it simply shows or hides the configuration area.
    /// </summary>
    private void WireActionVisibilityToggles()
    {
        // Each pair links a checkbox name to the name of the area it shows; both must match
        // control names in the view, and a pair with either control missing is skipped.
        foreach (var (cbName, areaName) in ActionToggleMap)
        {
            var cb = FindControl<CheckBox>(cbName);
            var area = FindControl<Control>(areaName);
            if (cb is null || area is null) continue;

            // The lambda captures this iteration's cb and area, so each checkbox drives only its
            // own area; only true shows it, and it reacts to changes only.
            cb.IsCheckedChanged += (_, _) =>
            {
                area.IsVisible = cb.IsChecked == true;
            };
        }
    }
}
