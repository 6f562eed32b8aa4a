/*
 * Builds the whole connect window in code: window size and icon, window-level styles, a header
 * bar, a two-tab body and a pairing overlay drawn over everything. BuildLayout ties these together
 * by setting the title, icon and sizes, adding the styles and then assigning Content. Nearly all
 * text and brushes come from Resource, which yields dynamic resource bindings that follow changes
 * to the resources, while data values bind by property name to the window's data context. Docked,
 * InRow and InColumn set an attached layout property and return the same control, so each tree
 * stays one nested initializer.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views
{
    public partial class PelritorConnectWindow : Window
    {
        /// <summary>
        /// Brand image asset. CreateBrandTitle loads it as a new Bitmap on every call, so the
        /// header and the overlay each hold their own decoded copy.
        /// </summary>
        private const string BrandIconUri = "avares://Pelritor/Assets/Icons/pelritor.png";

        private void BuildLayout()
        {
            // The ! indexer turns the extension into a binding on TitleProperty, so the title
            // follows the connect.title resource instead of being copied once. The same pattern
            // sets most localized text and brushes below.
            this[!TitleProperty] = Resource("connect.title");
            // The window icon is opened from the app's embedded assets through AssetLoader with an
            // avares URI.
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Pelritor/Assets/Icons/pelritor.ico")));
            // Opens at 760 by 620, centred on the screen; the user can shrink it to 600 by 500 but
            // no further.
            Width = 760;
            Height = 620;
            MinWidth = 600;
            MinHeight = 500;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // The styles go into the window's own Styles collection, so they reach every control
            // in this window, including item views that the templates build later.
            AddStyles();

            // A Panel places all its children in the same area, with later children on top. The
            // pairing overlay is added after the DockPanel, so it covers the header and tabs
            // whenever it is visible. The panel's background binds to WindowBackgroundBrush.
            Content = new Panel
            {
                [!Panel.BackgroundProperty] = Resource("WindowBackgroundBrush"),
                Children =
                {
                    new DockPanel
                    {
                        // The header carries Dock.Top, set in CreateHeader. The tab control is
                        // added last and fills the rest, because LastChildFill is true by default
                        // on this DockPanel.
                        Children =
                        {
                            CreateHeader(),
                            CreateTabs()
                        }
                    },
                    CreatePinOverlay()
                }
            };
        }

        /// <summary>
        /// Window-level styles for tab items and for the Border classes that BuildMessageBubble and
        /// CreateFileItemView assign. Setter values from Resource stay dynamic, so a theme change
        /// recolours bubbles and rows without rebuilding them.
        /// </summary>
        private void AddStyles()
        {
            // Every TabItem in the window gets a 14-point semibold header and wider padding.
            Styles.Add(new Style(x => x.OfType<TabItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(16, 10, 16, 10))
                }
            });

            // Base look for each message bubble: card background, thin subtle border, rounded
            // corners, inner padding and an 8-pixel gap below each bubble.
            Styles.Add(new Style(x => x.OfType<Border>().Class("message-bubble"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("CardBackgroundBrush")),
                    new Setter(Border.BorderBrushProperty, Resource("SubtleBorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                    new Setter(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8))
                }
            });

            // Bubbles whose IsFromPc is true carry both classes. This style is added after the
            // base bubble style, and where two styles in one collection set the same property, the
            // later one wins. Those bubbles therefore get an accent border that is 2 pixels wide
            // on the left and 1 pixel on the other sides.
            Styles.Add(new Style(x => x.OfType<Border>().Class("message-bubble-mine"))
            {
                Setters =
                {
                    new Setter(Border.BorderBrushProperty, Resource("AccentBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(2, 1, 1, 1))
                }
            });

            // Resting look of a shared-folder row. The bottom margin spaces rows 6 pixels apart in
            // the list.
            Styles.Add(new Style(x => x.OfType<Border>().Class("file-item-row"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("SurfaceBrush")),
                    new Setter(Border.BorderBrushProperty, Resource("SubtleBorderBrush")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                    new Setter(Decorator.PaddingProperty, new Thickness(10, 8, 10, 8)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6))
                }
            });

            // While the pointer is over a row, the :pointerover selector swaps its background to
            // the card brush; the other setters from the resting style stay in force.
            Styles.Add(new Style(x => x.OfType<Border>().Class("file-item-row").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Resource("CardBackgroundBrush"))
                }
            });
        }

        /// <summary>
        /// Builds the top bar: the brand title on the left and, on the right, the device status
        /// pill, the two connection buttons and the end-session button.
        /// </summary>
        private Control CreateHeader()
        {
            var endSessionButton = new Button
            {
                Classes = { "danger" },
                [!ContentControl.ContentProperty] = Resource("connect.end_session"),
                Padding = new Thickness(12, 6, 12, 6),
                FontWeight = FontWeight.SemiBold
            };
            // C# object initializers cannot subscribe to events, so the button is created first
            // and its Click handler is attached here before the button is placed in the tree.
            endSessionButton.Click += OnEndSessionClick;

            // With only a bottom border, the bar reads as a divider above the tabs. LastChildFill
            // is off, so the left and right groups both keep their natural width and the space
            // between them stays empty. In the right group, the disconnect button shows only while
            // IsMobileConnected is true and the connect-again button only while it is false, so
            // exactly one of them is visible. Disconnect passes the Id of the first entry in
            // PairedDevices, and connect again runs ToggleQrOverlayCommand.
            var header = new Border
            {
                [!Border.BackgroundProperty] = Resource("SurfaceBrush"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                [!Border.BorderBrushProperty] = Resource("SubtleBorderBrush"),
                Padding = new Thickness(20, 12, 20, 12),
                Child = new DockPanel
                {
                    LastChildFill = false,
                    Children =
                    {
                        Docked(CreateBrandTitle(26, 17), Dock.Left),
                        Docked(new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Border
                                {
                                    // Status pill: both the dot and the device title come from the
                                    // data context, so the pill changes as the connection state
                                    // does.
                                    [!Border.BackgroundProperty] = Resource("CardBackgroundBrush"),
                                    BorderThickness = new Thickness(1),
                                    [!Border.BorderBrushProperty] = Resource("SubtleBorderBrush"),
                                    CornerRadius = new CornerRadius(999),
                                    Padding = new Thickness(10, 5, 10, 5),
                                    Child = new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new Ellipse
                                            {
                                                // A 9-pixel dot filled from StatusColorBrush, a
                                                // brush the data context supplies instead of a
                                                // resource key.
                                                Width = 9,
                                                Height = 9,
                                                [!Shape.FillProperty] = new Binding("StatusColorBrush"),
                                                VerticalAlignment = VerticalAlignment.Center
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("ConnectedDeviceTitle"),
                                                FontSize = 12.5,
                                                FontWeight = FontWeight.SemiBold,
                                                [!TextBlock.ForegroundProperty] = Resource("TextPrimaryBrush"),
                                                VerticalAlignment = VerticalAlignment.Center
                                            }
                                        }
                                    }
                                },
                                new Button
                                {
                                    Classes = { "danger", "icon" },
                                    [!ContentControl.ContentProperty] = Resource("connect.disconnect_device"),
                                    [!Button.CommandProperty] = new Binding("DisconnectDeviceCommand"),
                                    [!Button.CommandParameterProperty] = new Binding("PairedDevices[0].Id"),
                                    [!Visual.IsVisibleProperty] = new Binding("IsMobileConnected"),
                                    Padding = new Thickness(10, 5, 10, 5),
                                    FontSize = 12,
                                    FontWeight = FontWeight.SemiBold
                                },
                                new Button
                                {
                                    Classes = { "accent" },
                                    [!ContentControl.ContentProperty] = Resource("connect.connect_again"),
                                    [!Button.CommandProperty] = new Binding("ToggleQrOverlayCommand"),
                                    [!Visual.IsVisibleProperty] = new Binding("!IsMobileConnected"),
                                    Padding = new Thickness(10, 5, 10, 5),
                                    FontSize = 12,
                                    FontWeight = FontWeight.SemiBold
                                },
                                endSessionButton
                            }
                        }, Dock.Right)
                    }
                }
            };
            // The outer DockPanel reads this attached property. Without it, the header would take
            // DockPanel's default, Dock.Left.
            DockPanel.SetDock(header, Dock.Top);
            return header;
        }

        /// <summary>
        /// Tab index 0 is the text tab and index 1 the shared folder, in the order they are added;
        /// SelectedTabIndex on the data context uses that numbering. The margin keeps the tabs away
        /// from the window edges.
        /// </summary>
        private Control CreateTabs()
        {
            return new TabControl
            {
                [!SelectingItemsControl.SelectedIndexProperty] = new Binding("SelectedTabIndex"),
                Margin = new Thickness(16, 12, 16, 16),
                Items =
                {
                    CreateTextTab(),
                    CreateSharedFolderTab()
                }
            };
        }

        /// <summary>
        /// Text tab: a compose card at the top and a scrolling list of messages that fills the
        /// rest.
        /// </summary>
        private TabItem CreateTextTab()
        {
            // A multi-line input that wraps text and grows from 90 to 180 pixels tall before it
            // scrolls. The explicit TwoWay mode writes every edit back to InputText.
            var inputBox = new TextBox
            {
                [!TextBox.TextProperty] = new Binding("InputText") { Mode = BindingMode.TwoWay },
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 90,
                MaxHeight = 180,
                [!TextBox.PlaceholderTextProperty] = Resource("connect.input_placeholder")
            };
            // Key presses in the input box are passed to OnInputKeyDown.
            inputBox.KeyDown += OnInputKeyDown;

            // Row 0 is sized to the compose card, and row 1 takes the remaining height, which the
            // message card fills. In the compose card, paste docks left and send docks right, with
            // empty space between them because LastChildFill is off. The empty hint binds to
            // !Messages.Count, so a count of 0 shows it and a count of 3 hides it.
            // BuildMessageBubble draws each message.
            return new TabItem
            {
                [!HeaderedContentControl.HeaderProperty] = Resource("connect.tab_text"),
                Content = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*"),
                    Margin = new Thickness(0, 12, 0, 0),
                    Children =
                    {
                        InRow(new Border
                        {
                            Classes = { "card" },
                            Padding = new Thickness(14),
                            Margin = new Thickness(0, 0, 0, 14),
                            Child = new StackPanel
                            {
                                Spacing = 10,
                                Children =
                                {
                                    inputBox,
                                    new DockPanel
                                    {
                                        LastChildFill = false,
                                        Children =
                                        {
                                            Docked(new Button
                                            {
                                                [!Button.CommandProperty] = new Binding("PasteClipboardCommand"),
                                                [!ContentControl.ContentProperty] = Resource("connect.paste_clipboard"),
                                                Padding = new Thickness(12, 7, 12, 7)
                                            }, Dock.Left),
                                            Docked(new Button
                                            {
                                                Classes = { "accent" },
                                                [!Button.CommandProperty] = new Binding("SendCommand"),
                                                [!ContentControl.ContentProperty] = Resource("connect.send"),
                                                Padding = new Thickness(20, 7, 20, 7),
                                                FontWeight = FontWeight.SemiBold
                                            }, Dock.Right)
                                        }
                                    }
                                }
                            }
                        }, 0),
                        InRow(new Border
                        {
                            Classes = { "card" },
                            Padding = new Thickness(14),
                            Child = new DockPanel
                            {
                                Children =
                                {
                                    Docked(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Resource("connect.messages_header"),
                                        FontWeight = FontWeight.Bold,
                                        FontSize = 14,
                                        Margin = new Thickness(0, 0, 0, 10)
                                    }, Dock.Top),
                                    Docked(CreateEmptyHint("connect.no_messages", "!Messages.Count", 40), Dock.Top),
                                    new ScrollViewer
                                    {
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        Content = new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Messages"),
                                            ItemTemplate = new FuncDataTemplate<ConnectMessageItemViewModel>((_, _) => BuildMessageBubble())
                                        }
                                    }
                                }
                            }
                        }, 1)
                    }
                }
            };
        }

        /// <summary>
        /// Shared-folder tab: a toolbar with a breadcrumb and actions, the file list, and a footer
        /// with storage text.
        /// </summary>
        private TabItem CreateSharedFolderTab()
        {
            // The upload buttons use Click handlers, which an object initializer cannot attach, so
            // they are built and wired first and then placed in the toolbar below.
            var uploadFilesButton = new Button
            {
                [!ContentControl.ContentProperty] = Resource("connect.upload_files"),
                Padding = new Thickness(10, 5, 10, 5),
                Classes = { "accent" }
            };
            uploadFilesButton.Click += OnUploadFilesClick;

            var uploadFolderButton = new Button
            {
                [!ContentControl.ContentProperty] = Resource("connect.upload_folder"),
                Padding = new Thickness(10, 5, 10, 5)
            };
            uploadFolderButton.Click += OnUploadFolderClick;

            // Three rows: the toolbar sized to its content, the file list taking the remaining
            // height, and the footer sized to its content.
            return new TabItem
            {
                [!HeaderedContentControl.HeaderProperty] = Resource("connect.tab_shared_folder"),
                Content = new Grid
                {
                    RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                    Margin = new Thickness(0, 12, 0, 0),
                    Children =
                    {
                        InRow(new Border
                        {
                            Classes = { "card" },
                            Padding = new Thickness(12, 10, 12, 10),
                            Margin = new Thickness(0, 0, 0, 10),
                            Child = new DockPanel
                            {
                                LastChildFill = false,
                                Children =
                                {
                                    Docked(new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 6,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new Button
                                            {
                                                // The root crumb reuses the tab title and runs
                                                // NavigateRootCommand. The slash, the current path
                                                // and the up button all bind to IsInSubfolder, so at
                                                // the root only the crumb shows, and inside a
                                                // subfolder the bar reads: crumb / CurrentPath,
                                                // followed by the up button.
                                                [!ContentControl.ContentProperty] = Resource("connect.tab_shared_folder"),
                                                [!Button.CommandProperty] = new Binding("NavigateRootCommand"),
                                                Padding = new Thickness(6, 3, 6, 3),
                                                FontWeight = FontWeight.SemiBold,
                                                Classes = { "link" }
                                            },
                                            new TextBlock
                                            {
                                                Text = "/",
                                                Classes = { "caption" },
                                                VerticalAlignment = VerticalAlignment.Center,
                                                [!Visual.IsVisibleProperty] = new Binding("IsInSubfolder")
                                            },
                                            new TextBlock
                                            {
                                                [!TextBlock.TextProperty] = new Binding("CurrentPath"),
                                                FontWeight = FontWeight.SemiBold,
                                                VerticalAlignment = VerticalAlignment.Center,
                                                [!Visual.IsVisibleProperty] = new Binding("IsInSubfolder")
                                            },
                                            new Button
                                            {
                                                [!ContentControl.ContentProperty] = Resource("connect.navigate_up"),
                                                [!Button.CommandProperty] = new Binding("NavigateUpCommand"),
                                                Padding = new Thickness(6, 3, 6, 3),
                                                [!Visual.IsVisibleProperty] = new Binding("IsInSubfolder"),
                                                Margin = new Thickness(6, 0, 0, 0)
                                            }
                                        }
                                    }, Dock.Left),
                                    Docked(new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        VerticalAlignment = VerticalAlignment.Center,
                                        Children =
                                        {
                                            new Border
                                            {
                                                // The right group holds a pill with ItemCountText,
                                                // then upload files, upload folder, refresh and open
                                                // folder. In the list card below, the hint bound to
                                                // !Files.Count appears only while Files is empty,
                                                // and CreateFileItemView renders each entry. The
                                                // footer puts StorageUsageText on the left and the
                                                // stored-locally caption on the right.
                                                [!Border.BackgroundProperty] = Resource("CardBackgroundBrush"),
                                                BorderThickness = new Thickness(1),
                                                [!Border.BorderBrushProperty] = Resource("SubtleBorderBrush"),
                                                CornerRadius = new CornerRadius(999),
                                                Padding = new Thickness(8, 3, 8, 3),
                                                Child = new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("ItemCountText"),
                                                    FontSize = 12,
                                                    [!TextBlock.ForegroundProperty] = Resource("TextSecondaryBrush")
                                                }
                                            },
                                            uploadFilesButton,
                                            uploadFolderButton,
                                            new Button
                                            {
                                                [!ContentControl.ContentProperty] = Resource("connect.refresh"),
                                                [!Button.CommandProperty] = new Binding("RefreshFilesCommand"),
                                                Padding = new Thickness(8, 5, 8, 5)
                                            },
                                            new Button
                                            {
                                                [!ContentControl.ContentProperty] = Resource("connect.open_folder"),
                                                [!Button.CommandProperty] = new Binding("OpenFolderCommand"),
                                                Padding = new Thickness(8, 5, 8, 5)
                                            }
                                        }
                                    }, Dock.Right)
                                }
                            }
                        }, 0),
                        InRow(new Border
                        {
                            Classes = { "card" },
                            Padding = new Thickness(12),
                            Child = new DockPanel
                            {
                                Children =
                                {
                                    Docked(CreateEmptyHint("connect.no_files", "!Files.Count", 50), Dock.Top),
                                    new ScrollViewer
                                    {
                                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                        Content = new ItemsControl
                                        {
                                            [!ItemsControl.ItemsSourceProperty] = new Binding("Files"),
                                            ItemTemplate = new FuncDataTemplate<ConnectFileItemViewModel>((_, _) => CreateFileItemView())
                                        }
                                    }
                                }
                            }
                        }, 1),
                        InRow(new Border
                        {
                            Padding = new Thickness(4, 8, 4, 0),
                            Child = new DockPanel
                            {
                                LastChildFill = false,
                                Children =
                                {
                                    Docked(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("StorageUsageText"),
                                        Classes = { "caption" }
                                    }, Dock.Left),
                                    Docked(new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Resource("connect.stored_locally"),
                                        Classes = { "caption" }
                                    }, Dock.Right)
                                }
                            }
                        }, 2)
                    }
                }
            };
        }

        /// <summary>
        /// Pairing overlay: a dimming layer over the whole window with a centred card that holds
        /// the brand title, the QR code, the PIN, the manual address and two numbered instructions.
        /// </summary>
        private Control CreatePinOverlay()
        {
            // Visibility follows IsQrOverlayVisible. When shown, the stretched translucent layer
            // has a background, so it is hit-tested and takes pointer input over the whole window
            // instead of the controls beneath. The card is fixed at 440 pixels wide, centred, with
            // a parsed drop shadow. The QR image from QrBitmap is drawn at 190 by 190 on an opaque
            // white backing with 10 pixels of padding.
            return new Border
            {
                [!Visual.IsVisibleProperty] = new Binding("IsQrOverlayVisible"),
                Background = new ImmutableSolidColorBrush(0x99000000),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Child = new Border
                {
                    [!Border.BackgroundProperty] = Resource("WindowBackgroundBrush"),
                    [!Border.BorderBrushProperty] = Resource("SubtleBorderBrush"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(24, 20, 24, 20),
                    Width = 440,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    BoxShadow = BoxShadows.Parse("0 10 30 #40000000"),
                    Child = new StackPanel
                    {
                        Spacing = 14,
                        Children =
                        {
                            new DockPanel
                            {
                                // Title row: the smaller brand title on the left and, on the
                                // right, a close button that runs CloseQrOverlayCommand and shows
                                // the common.close tooltip.
                                LastChildFill = false,
                                Children =
                                {
                                    Docked(CreateBrandTitle(22, 16), Dock.Left),
                                    Docked(new Button
                                    {
                                        Classes = { "quiet" },
                                        [!Button.CommandProperty] = new Binding("CloseQrOverlayCommand"),
                                        Padding = new Thickness(8, 4, 8, 4),
                                        FontSize = 16,
                                        Content = "✕",
                                        [!ToolTip.TipProperty] = Resource("common.close")
                                    }, Dock.Right)
                                }
                            },
                            new Border
                            {
                                Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
                                CornerRadius = new CornerRadius(12),
                                Padding = new Thickness(10),
                                [!Border.BorderBrushProperty] = Resource("SubtleBorderBrush"),
                                BorderThickness = new Thickness(1),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Child = new Image
                                {
                                    [!Image.SourceProperty] = new Binding("QrBitmap"),
                                    Width = 190,
                                    Height = 190
                                }
                            },
                            new Border
                            {
                                [!Border.BackgroundProperty] = Resource("SurfaceBrush"),
                                BorderThickness = new Thickness(1),
                                [!Border.BorderBrushProperty] = Resource("SubtleBorderBrush"),
                                CornerRadius = new CornerRadius(10),
                                Padding = new Thickness(12, 8, 12, 8),
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Child = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 12,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            // PIN group: a secondary-coloured label beside
                                            // PinCodeText, which is drawn large, bold and
                                            // letter-spaced in the accent brush. A thin divider
                                            // separates the group from PinRefreshHintText.
                                            Orientation = Orientation.Horizontal,
                                            Spacing = 6,
                                            VerticalAlignment = VerticalAlignment.Center,
                                            Children =
                                            {
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = Resource("connect.pin_label"),
                                                    FontSize = 12.5,
                                                    FontWeight = FontWeight.SemiBold,
                                                    [!TextBlock.ForegroundProperty] = Resource("TextSecondaryBrush"),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                },
                                                new TextBlock
                                                {
                                                    [!TextBlock.TextProperty] = new Binding("PinCodeText"),
                                                    FontSize = 20,
                                                    FontWeight = FontWeight.Bold,
                                                    LetterSpacing = 2,
                                                    [!TextBlock.ForegroundProperty] = Resource("AccentBrush"),
                                                    VerticalAlignment = VerticalAlignment.Center
                                                }
                                            }
                                        },
                                        new Border
                                        {
                                            Width = 1,
                                            Height = 18,
                                            [!Border.BackgroundProperty] = Resource("SubtleBorderBrush"),
                                            VerticalAlignment = VerticalAlignment.Center
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("PinRefreshHintText"),
                                            Classes = { "caption" },
                                            FontSize = 11,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            },
                            new Border
                            {
                                [!Border.BackgroundProperty] = Resource("SurfaceBrush"),
                                BorderThickness = new Thickness(1),
                                [!Border.BorderBrushProperty] = Resource("SubtleBorderBrush"),
                                CornerRadius = new CornerRadius(8),
                                Padding = new Thickness(10, 6, 10, 6),
                                Child = new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 8,
                                    HorizontalAlignment = HorizontalAlignment.Center,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The manual URL uses a monospaced face. The family
                                            // string is a fallback list, so the first of those
                                            // fonts found on the system is used. Below it,
                                            // CreateInstructionRow builds two numbered lines, the
                                            // first in primary and the second in secondary text
                                            // colour.
                                            [!TextBlock.TextProperty] = Resource("connect.manual_url_label"),
                                            FontSize = 12,
                                            FontWeight = FontWeight.SemiBold,
                                            [!TextBlock.ForegroundProperty] = Resource("TextPrimaryBrush"),
                                            VerticalAlignment = VerticalAlignment.Center
                                        },
                                        new TextBlock
                                        {
                                            [!TextBlock.TextProperty] = new Binding("ManualUrl"),
                                            FontFamily = new FontFamily("Consolas,Menlo,Monospace"),
                                            FontSize = 12.5,
                                            [!TextBlock.ForegroundProperty] = Resource("AccentBrush"),
                                            FontWeight = FontWeight.Bold,
                                            VerticalAlignment = VerticalAlignment.Center
                                        }
                                    }
                                }
                            },
                            new Border
                            {
                                Classes = { "card" },
                                [!Border.BackgroundProperty] = Resource("SurfaceBrush"),
                                [!Border.BorderBrushProperty] = Resource("SubtleBorderBrush"),
                                BorderThickness = new Thickness(1),
                                CornerRadius = new CornerRadius(8),
                                Padding = new Thickness(10),
                                Child = new StackPanel
                                {
                                    Spacing = 6,
                                    Children =
                                    {
                                        CreateInstructionRow("1.", "connect.qr_instruction_scan", "TextPrimaryBrush"),
                                        CreateInstructionRow("2.", "connect.manual_instruction_pin", "TextSecondaryBrush")
                                    }
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Brand mark, built twice: with a 26-pixel icon and 17-point text in the header, and with
        /// 22 and 16 in the overlay. The text is two Runs separated by a space, with the second Run
        /// semibold and in the accent brush.
        /// </summary>
        private static StackPanel CreateBrandTitle(double iconSize, double fontSize)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new Image
                    {
                        // Each call opens the asset stream and decodes a new Bitmap, so the two
                        // brand titles never share an image instance.
                        Source = new Bitmap(AssetLoader.Open(new Uri(BrandIconUri))),
                        Width = iconSize,
                        Height = iconSize
                    },
                    new TextBlock
                    {
                        FontSize = fontSize,
                        FontWeight = FontWeight.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Inlines =
                        {
                            new Run("Pelritor")
                            {
                                // Runs take resource bindings the same way controls do, so each
                                // half of the name recolours with the theme.
                                [!TextElement.ForegroundProperty] = Resource("TextPrimaryBrush")
                            },
                            " ",
                            new Run("Connect")
                            {
                                [!TextElement.ForegroundProperty] = Resource("AccentBrush"),
                                FontWeight = FontWeight.SemiBold
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Italic, centred placeholder text whose visibility binds to the given path. A path such
        /// as !Files.Count negates the count, so 0 shows the hint and any other count hides it.
        /// topMargin pushes the hint down from the top of its card.
        /// </summary>
        private static TextBlock CreateEmptyHint(string textKey, string visibilityPath, double topMargin)
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = Resource(textKey),
                [!Visual.IsVisibleProperty] = new Binding(visibilityPath),
                [!TextBlock.ForegroundProperty] = Resource("TextSecondaryBrush"),
                FontStyle = FontStyle.Italic,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, topMargin, 0, 0)
            };
        }

        /// <summary>
        /// Two-column row: the number sized to its text, and the instruction taking the rest of the
        /// width and wrapping, with 6 pixels between the columns.
        /// </summary>
        private static Grid CreateInstructionRow(string number, string textKey, string foregroundKey)
        {
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 6,
                Children =
                {
                    InColumn(new TextBlock
                    {
                        Text = number,
                        [!TextBlock.ForegroundProperty] = Resource("AccentBrush"),
                        FontWeight = FontWeight.Bold,
                        FontSize = 11.5
                    }, 0),
                    InColumn(new TextBlock
                    {
                        [!TextBlock.TextProperty] = Resource(textKey),
                        FontSize = 11.5,
                        [!TextBlock.ForegroundProperty] = Resource(foregroundKey),
                        TextWrapping = TextWrapping.Wrap
                    }, 1)
                }
            };
        }

        /// <summary>
        /// Returns a new DynamicResourceExtension for the key. Assigned through the ! indexer or
        /// used as a Setter value, it binds to the resource, so the target changes whenever the
        /// resource under that key changes.
        /// </summary>
        private static DynamicResourceExtension Resource(string key) => new DynamicResourceExtension(key);

        /// <summary>
        /// Sets DockPanel.Dock on the control and returns that same control, so docking can be
        /// declared inside a collection initializer. InRow and InColumn do the same for Grid.Row
        /// and Grid.Column.
        /// </summary>
        private static T Docked<T>(T control, Dock dock) where T : Control
        {
            DockPanel.SetDock(control, dock);
            return control;
        }

        private static T InRow<T>(T control, int row) where T : Control
        {
            Grid.SetRow(control, row);
            return control;
        }

        private static T InColumn<T>(T control, int column) where T : Control
        {
            Grid.SetColumn(control, column);
            return control;
        }
    }
}
