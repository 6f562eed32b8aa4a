/*
 * Builds the triggers page's visual tree in code. The page is one vertical stack holding a header,
 * a hook-status area, a gesture list, a flip-key card and an excluded-apps card. Nearly every
 * value goes through two helpers. BindPath ties a property to a path on the inherited DataContext,
 * and BindResource ties it to a resource key that keeps being observed. The two cards rebind their
 * inner panel's DataContext to the Flip and Excluded sub-objects, so paths inside each card
 * resolve against those. Three controls are registered by name in a scope that is attached to the
 * page and completed only at the very end.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Pelritor.App.Controls;
using Pelritor.App.ViewModels.Pages;

namespace Pelritor.App.Views.Pages;

public partial class TriggersPage : UserControl
{
	private static void BuildLayout(TriggersPage target)
	{
		// Collects the names registered below; it has no effect until it is attached to the page
		// at the end of this method.
		NameScope nameScope = new NameScope();

		StackPanel root = new StackPanel { Spacing = 18.0 };
		target.Content = root;

		// Header
		DockPanel header = new DockPanel();
		root.Children.Add(header);

		Button addButton = new Button();
		header.Children.Add(addButton);
		// A DockPanel lays children out in insertion order, and its last child fills what is left.
		// The add button is therefore added first and docked right, so titlePanel (added last)
		// takes the remaining width.
		DockPanel.SetDock(addButton, Dock.Right);
		addButton.Classes.Add("accent");
		BindPath(addButton, Button.CommandProperty, "AddTriggerCommand");
		StackPanel addContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6.0 };
		addButton.Content = addContent;
		// FindIcon returns null when the key is missing or is not a Geometry; the icon then draws
		// nothing instead of failing.
		addContent.Children.Add(new PathIcon { Width = 13.0, Height = 13.0, Data = FindIcon("Icon.Plus") });
		TextBlock addText = new TextBlock();
		addContent.Children.Add(addText);
		BindResource(addText, TextBlock.TextProperty, "triggers.add");

		StackPanel titlePanel = new StackPanel();
		header.Children.Add(titlePanel);
		TextBlock title = new TextBlock();
		titlePanel.Children.Add(title);
		title.Classes.Add("h1");
		BindResource(title, TextBlock.TextProperty, "triggers.title");
		TextBlock description = new TextBlock { TextWrapping = TextWrapping.Wrap };
		titlePanel.Children.Add(description);
		description.Classes.Add("muted");
		BindResource(description, TextBlock.TextProperty, "triggers.description");

		// Hook status
		StackPanel statusPanel = new StackPanel { Spacing = 8.0 };
		root.Children.Add(statusPanel);

		TextBlock statusText = new TextBlock { TextWrapping = TextWrapping.Wrap };
		statusPanel.Children.Add(statusText);
		statusText.Classes.Add("muted");
		BindPath(statusText, TextBlock.TextProperty, "StatusText");
		// Visibility is bound to the same path through IsNotNullOrEmpty, so the line takes no
		// space when StatusText is null or "". The warning and flip error below follow the same
		// pattern.
		BindPath(statusText, Visual.IsVisibleProperty, "StatusText", StringConverters.IsNotNullOrEmpty);

		TextBlock platformNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
		statusPanel.Children.Add(platformNote);
		platformNote.Classes.Add("caption");
		BindPath(platformNote, TextBlock.TextProperty, "PlatformNote");

		TextBlock warning = new TextBlock();
		statusPanel.Children.Add(warning);
		warning.Classes.Add("caption");
		BindResource(warning, TextBlock.ForegroundProperty, "WarningBrush");
		warning.TextWrapping = TextWrapping.Wrap;
		BindPath(warning, TextBlock.TextProperty, "HookWarning");
		BindPath(warning, Visual.IsVisibleProperty, "HookWarning", StringConverters.IsNotNullOrEmpty);

		WrapPanel statusActions = new WrapPanel();
		statusPanel.Children.Add(statusActions);

		Button accessibilityButton = new Button();
		statusActions.Children.Add(accessibilityButton);
		BindResource(accessibilityButton, ContentControl.ContentProperty, "triggers.open_accessibility");
		BindPath(accessibilityButton, Button.CommandProperty, "OpenAccessibilitySettingsCommand");
		// There is no converter here, so NeedsAccessibilityPermission must yield a bool for
		// IsVisible to take it; CanRetryHook below works the same way.
		BindPath(accessibilityButton, Visual.IsVisibleProperty, "NeedsAccessibilityPermission");
		accessibilityButton.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);

		Button retryButton = new Button();
		statusActions.Children.Add(retryButton);
		BindResource(retryButton, ContentControl.ContentProperty, "triggers.retry_hook");
		BindPath(retryButton, Button.CommandProperty, "RetryHookCommand");
		BindPath(retryButton, Visual.IsVisibleProperty, "CanRetryHook");

		// Gestures
		ItemsControl gestures = new ItemsControl();
		root.Children.Add(gestures);
		BindPath(gestures, ItemsControl.ItemsSourceProperty, "Gestures");
		gestures.ItemsPanel = TriggerListPanel;
		// The template is typed, so it applies only to TriggerGestureViewModel items; both lambda
		// arguments are ignored. Each item gets a fresh tree from BuildTriggerItem, whose path
		// bindings then resolve against that item.
		gestures.ItemTemplate = new FuncDataTemplate<TriggerGestureViewModel>((_, _) => BuildTriggerItem());

		// Flip card
		Border flipCard = new Border { Name = "FlipCard" };
		root.Children.Add(flipCard);
		// Setting Name alone is not enough in a tree built in code; the control must also be
		// registered in the scope for lookups by name to find it.
		nameScope.Register("FlipCard", flipCard);
		flipCard.Classes.Add("card");
		StackPanel flipPanel = new StackPanel { Spacing = 10.0 };
		flipCard.Child = flipPanel;
		// From here down, every BindPath inside flipPanel resolves against the Flip object rather
		// than the page's view model.
		BindPath(flipPanel, StyledElement.DataContextProperty, "Flip");

		TextBlock flipTitle = new TextBlock();
		flipPanel.Children.Add(flipTitle);
		flipTitle.Classes.Add("label");
		BindResource(flipTitle, TextBlock.TextProperty, "triggers.flip_title");

		TextBlock flipDescription = new TextBlock { TextWrapping = TextWrapping.Wrap };
		flipPanel.Children.Add(flipDescription);
		flipDescription.Classes.Add("caption");
		BindResource(flipDescription, TextBlock.TextProperty, "triggers.flip_description");

		StackPanel keyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6.0 };
		flipPanel.Children.Add(keyRow);

		TextBlock keyLabel = new TextBlock();
		keyRow.Children.Add(keyLabel);
		BindResource(keyLabel, TextBlock.TextProperty, "triggers.key");
		keyLabel.VerticalAlignment = VerticalAlignment.Center;
		keyLabel.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);

		Border keyBadge = new Border();
		keyRow.Children.Add(keyBadge);
		keyBadge.Classes.Add("badge");
		keyBadge.MinWidth = 120.0;
		keyBadge.Padding = new Thickness(12.0, 6.0, 12.0, 6.0);
		TextBlock keyText = new TextBlock();
		keyBadge.Child = keyText;
		BindPath(keyText, TextBlock.TextProperty, "KeyText");
		keyText.FontWeight = FontWeight.SemiBold;

		ToggleButton flipRecorder = new ToggleButton { Name = "FlipRecorder" };
		keyRow.Children.Add(flipRecorder);
		nameScope.Register("FlipRecorder", flipRecorder);
		// ToggleButton.IsChecked binds two-way by default, so pressing the toggle writes
		// IsRecording back, and a change in IsRecording updates the toggle.
		BindPath(flipRecorder, ToggleButton.IsCheckedProperty, "IsRecording");
		StackPanel recordContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6.0 };
		flipRecorder.Content = recordContent;
		PathIcon recordIcon = new PathIcon { Width = 12.0, Height = 12.0, Data = FindIcon("Icon.Record") };
		recordContent.Children.Add(recordIcon);
		BindResource(recordIcon, TemplatedControl.ForegroundProperty, "DangerBrush");
		TextBlock recordText = new TextBlock();
		recordContent.Children.Add(recordText);
		BindResource(recordText, TextBlock.TextProperty, "triggers.record");

		Button resetButton = new Button();
		keyRow.Children.Add(resetButton);
		resetButton.Classes.Add("ghost");
		BindResource(resetButton, ContentControl.ContentProperty, "triggers.flip_reset");
		BindPath(resetButton, Button.CommandProperty, "ResetKeyCommand");

		Button clearButton = new Button();
		keyRow.Children.Add(clearButton);
		clearButton.Classes.Add("ghost");
		clearButton.Classes.Add("danger");
		BindResource(clearButton, ContentControl.ContentProperty, "triggers.clear");
		BindPath(clearButton, Button.CommandProperty, "ClearKeyCommand");

		TextBlock flipError = new TextBlock { TextWrapping = TextWrapping.Wrap };
		flipPanel.Children.Add(flipError);
		flipError.Classes.Add("caption");
		flipError.Classes.Add("danger");
		BindPath(flipError, TextBlock.TextProperty, "Error");
		BindPath(flipError, Visual.IsVisibleProperty, "Error", StringConverters.IsNotNullOrEmpty);

		DockPanel wheelRow = new DockPanel();
		flipPanel.Children.Add(wheelRow);

		ToggleSwitch flipWheel = new ToggleSwitch { Name = "FlipWheel" };
		wheelRow.Children.Add(flipWheel);
		nameScope.Register("FlipWheel", flipWheel);
		DockPanel.SetDock(flipWheel, Dock.Right);
		// Clearing OnContent, OffContent and MinWidth reduces the switch to its knob; the
		// TextBlock beside it serves as the visible label.
		flipWheel.OnContent = null;
		flipWheel.OffContent = null;
		flipWheel.MinWidth = 0.0;
		flipWheel.Margin = new Thickness(12.0, 0.0, 0.0, 0.0);
		flipWheel.VerticalAlignment = VerticalAlignment.Center;
		BindPath(flipWheel, ToggleButton.IsCheckedProperty, "FlipWithWheel");
		// The visible label is a separate TextBlock, so the same resource text is also given as
		// the automation name for screen readers.
		BindResource(flipWheel, AutomationProperties.NameProperty, "triggers.flip_wheel");

		TextBlock wheelText = new TextBlock();
		// As the last child of wheelRow, the text fills the space left of the docked switch and
		// wraps within it.
		wheelRow.Children.Add(wheelText);
		BindResource(wheelText, TextBlock.TextProperty, "triggers.flip_wheel");
		wheelText.TextWrapping = TextWrapping.Wrap;
		wheelText.VerticalAlignment = VerticalAlignment.Center;

		// Excluded apps card
		Border excludedCard = new Border();
		root.Children.Add(excludedCard);
		excludedCard.Classes.Add("card");
		StackPanel excludedPanel = new StackPanel { Spacing = 8.0 };
		excludedCard.Child = excludedPanel;
		// The excluded-apps controls, including the flyout content built below, sit under this
		// panel, whose DataContext is the Excluded object.
		BindPath(excludedPanel, StyledElement.DataContextProperty, "Excluded");

		TextBlock excludedTitle = new TextBlock();
		excludedPanel.Children.Add(excludedTitle);
		excludedTitle.Classes.Add("label");
		BindResource(excludedTitle, TextBlock.TextProperty, "triggers.excluded");

		TagEditor tagEditor = new TagEditor();
		excludedPanel.Children.Add(tagEditor);
		BindPath(tagEditor, TagEditor.TagsProperty, "Tags");
		BindPath(tagEditor, TagEditor.SuggestionsProperty, "Suggestions");
		BindPath(tagEditor, TagEditor.TextProperty, "Text");
		BindPath(tagEditor, TagEditor.AddCommandProperty, "AddCommand");
		BindPath(tagEditor, TagEditor.RemoveCommandProperty, "RemoveCommand");
		BindResource(tagEditor, TagEditor.PlaceholderTextProperty, "triggers.excluded_hint");

		Button pickButton = new Button { HorizontalAlignment = HorizontalAlignment.Left };
		excludedPanel.Children.Add(pickButton);
		BindPath(pickButton, Button.CommandProperty, "LoadRunningAppsCommand");

		// This panel is never added to the page's tree directly; it only appears as the flyout's
		// content when the pick button opens it.
		StackPanel flyoutPanel = new StackPanel { Spacing = 8.0, Width = 280.0 };

		TextBox searchBox = new TextBox();
		flyoutPanel.Children.Add(searchBox);
		BindPath(searchBox, TextBox.TextProperty, "SearchText");
		BindResource(searchBox, TextBox.WatermarkProperty, "common.search");
		PathIcon searchIcon = new PathIcon
		{
			Width = 14.0,
			Height = 14.0,
			Margin = new Thickness(10.0, 0.0, 0.0, 0.0),
			Data = FindIcon("Icon.Search")
		};
		searchBox.InnerLeftContent = searchIcon;
		BindResource(searchIcon, TemplatedControl.ForegroundProperty, "TextSecondaryBrush");

		TextBlock noneRunning = new TextBlock { TextWrapping = TextWrapping.Wrap };
		flyoutPanel.Children.Add(noneRunning);
		noneRunning.Classes.Add("caption");
		BindResource(noneRunning, TextBlock.TextProperty, "triggers.excluded_none_running");
		BindPath(noneRunning, Visual.IsVisibleProperty, "HasNoRunningApps");

		// Caps the running-apps list at 280 units tall; longer lists scroll inside the flyout
		// instead of growing it.
		ScrollViewer runningScroll = new ScrollViewer { MaxHeight = 280.0 };
		flyoutPanel.Children.Add(runningScroll);
		ItemsControl runningApps = new ItemsControl();
		runningScroll.Content = runningApps;
		BindPath(runningApps, ItemsControl.ItemsSourceProperty, "RunningApps");
		// Items are plain strings, and each one gets its own button from CreateRunningAppItem.
		runningApps.ItemTemplate = new FuncDataTemplate<string>((_, _) => CreateRunningAppItem());

		pickButton.Flyout = new Flyout
		{
			Placement = PlacementMode.BottomEdgeAlignedLeft,
			Content = flyoutPanel
		};

		StackPanel pickContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6.0 };
		pickButton.Content = pickContent;
		pickContent.Children.Add(new PathIcon { Width = 12.0, Height = 12.0, Data = FindIcon("Icon.Plus") });
		TextBlock pickText = new TextBlock();
		pickContent.Children.Add(pickText);
		BindResource(pickText, TextBlock.TextProperty, "triggers.excluded_pick");

		TextBlock excludedNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
		excludedPanel.Children.Add(excludedNote);
		excludedNote.Classes.Add("caption");
		BindResource(excludedNote, TextBlock.TextProperty, "triggers.excluded_note");

		// The scope is attached to the page before Complete is called. After Complete, no more
		// names can be registered in it, so every Register call must come first.
		NameScope.SetNameScope(target, nameScope);
		nameScope.Complete();
	}

	/// <summary>
	/// Builds the whole tree on this instance; the page has no content until this runs.
	/// </summary>
	private void InitializeComponent() => BuildLayout(this);

	/// <summary>
	/// Each running-app entry is a left-aligned ghost button that shows the app name and passes
	/// that same name to the list's add command. For an item "demo", Content is "demo" and clicking
	/// runs AddCommand with "demo" as its parameter.
	/// </summary>
	private static Control CreateRunningAppItem()
	{
		Button item = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
		item.Classes.Add("ghost");
		// "." binds to the whole DataContext, which for a list item is the string itself.
		BindPath(item, ContentControl.ContentProperty, ".");
		// The item's own DataContext is only the string, so the command is found by walking up to
		// the nearest ItemsControl (the running-apps list) and reading AddCommand from that list's
		// DataContext.
		item.Bind(Button.CommandProperty, new Binding("DataContext.AddCommand")
		{
			RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
		});
		BindPath(item, Button.CommandParameterProperty, ".");
		return item;
	}

	private static void BindResource(Control control, AvaloniaProperty property, string key)
	{
		// Unlike FindIcon, this keeps observing the resource and pushes new values when the
		// resource under that key changes or the control's position in the tree changes.
		control.Bind(property, control.GetResourceObservable(key));
	}

	private static void BindPath(Control control, AvaloniaProperty property, string path, IValueConverter? converter = null)
	{
		// With a null converter the value passes through unchanged. The binding mode is not set,
		// so each property's default mode applies: TextBox.Text and IsChecked bind two-way, and
		// most other properties bind one-way.
		control.Bind(property, new Binding(path) { Converter = converter });
	}

	private static Geometry? FindIcon(string key)
	{
		// The icon is looked up once, at build time, on the application's resources; it does not
		// follow later resource changes. It yields null if there is no current application, the
		// key is missing, or the value is not a Geometry.
		return Application.Current?.FindResource(key) as Geometry;
	}
}
