using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

using System;
using System.Linq;
using System.Windows.Input;

using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class MetadataWindow : Window {
	/// <summary>
	/// True when focus arrived via the keyboard (Tab or arrow keys),
	/// as opposed to a pointer or code.
	/// </summary>
	private bool _focusByKeyboard;

	public MetadataWindow() {
		InitializeComponent();

		// Track how focus arrived.
		AddHandler(
			InputElement.GotFocusEvent,
			(_, e) => _focusByKeyboard = e.NavigationMethod is NavigationMethod.Tab or NavigationMethod.Directional,
			RoutingStrategies.Bubble, handledEventsToo: true
		);

		// Two-phase keys.
		AddHandler(InputElement.KeyDownEvent, OnKeyDownFirst, RoutingStrategies.Tunnel);

		// Eat the key-up of Enter/Space unless a focused control, an open
		// editor or a text box owns it.
		AddHandler(
			InputElement.KeyUpEvent,
			(_, e) => {
				if (e.Key is Key.Enter or Key.Space && !ControlTakes(e) && Editing() is null && FocusManager?.GetFocusedElement() is not TextBox)
					e.Handled = true;
			},
			RoutingStrategies.Tunnel
		);

		DataContextChanged += (_, _) => {
			if (DataContext is not MetadataViewModel vm) return;
			vm.CloseRequested += Close;
			Closed += (_, _) => vm.Dispose();
		};

		// Recheck the engine each time the window is activated; also picks up
		// engines installed while the window was still open.
		Activated += async (_, _) => {
			if (DataContext is MetadataViewModel vm) await vm.RecheckEngineAsync();
		};
	}

	private MetadataViewModel ViewModel => DataContext as MetadataViewModel;

	/// <summary>
	/// The row whose editor currently owns focus, or null.
	/// </summary>
	private MetadataRowViewModel Editing() =>
		FocusManager?.GetFocusedElement() is TextBox { DataContext: MetadataRowViewModel { IsEditing: true } row } ? row : null;

	/// <summary>
	/// True when this key's natural behavior lives on the control that has
	/// focus (CheckBox toggles on Space, Button clicks on Space/Enter), so the
	/// two-phase layer must leave it alone. Keys with modifiers are never
	/// claimed here.
	/// </summary>
	private bool ControlTakes(KeyEventArgs e) =>
		_focusByKeyboard
		&& e.KeyModifiers == KeyModifiers.None
		&& FocusManager?.GetFocusedElement() switch {
			CheckBox => e.Key == Key.Space,
			Button => e.Key is Key.Enter or Key.Space,
			_ => false,
		};

	private void OnKeyDownFirst(object sender, KeyEventArgs e) {
		MetadataViewModel vm = ViewModel;
		if (vm is null) return;

		// A value box has focus; it edits text rather than controlling rows.
		MetadataRowViewModel editing = Editing();
		if (editing is not null && FocusManager?.GetFocusedElement() is TextBox box) {
			if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None) {
				editing.CommitCommand.Execute(null);
				FocusValueOf(box);
				e.Handled = true;
			} else if (e.Key == Key.Escape) {
				editing.CancelEditCommand.Execute(null);
				FocusValueOf(box);
				e.Handled = true;
			}
			return;
		}

		// Ctrl+F (Cmd+F) focuses the Search field.
		if (e.Key == Key.F && e.KeyModifiers is KeyModifiers.Control or KeyModifiers.Meta && vm.IsEditing) {
			Search.Focus(NavigationMethod.Tab);
			Search.SelectAll();
			e.Handled = true;
			return;
		}

		// A focused check box or button has first claim on its own keys.
		if (ControlTakes(e)) return;

		bool searching = FocusManager?.GetFocusedElement() == Search;

		switch (e.Key) {
			case Key.Escape:
				// In the search field, Esc clears the text before it closes.
				if (searching && vm.SearchText.Length > 0) {
					vm.SearchText = "";
					e.Handled = true;
				} else {
					vm.CloseCommand.Execute(null);
					e.Handled = true;
				}
				break;

			case Key.Enter:
				if (vm.IsFinished) {
					vm.CloseCommand.Execute(null);
					e.Handled = true;
				} else if (searching) {
					e.Handled = true;
				} else if (e.KeyModifiers == KeyModifiers.None) {
					if (vm.SaveCommand.CanExecute(null)) vm.SaveCommand.Execute(null);
					e.Handled = true;
				}
				break;
		}
	}

	/// <summary>
	/// Puts focus back on a row's value box; used after a commit or cancel,
	/// when the editor it was living in has just collapsed.
	/// </summary>
	private void FocusValueOf(Control editor) {
		Grid row = editor.FindAncestorOfType<Grid>();
		Dispatcher.UIThread.Post(() => {
			if (row.IsVisible) row.GetVisualsAt(row.Bounds.Center).OfType<TextBox>().FirstOrDefault(t => t.IsReadOnly)?.Focus(NavigationMethod.Unspecified);
		}, DispatcherPriority.Input);
	}

	/// <summary>
	/// The value box is loaded while its editor is collapsed, so a Loaded
	/// handler's Focus() is discarded. Focus it when the editor's own
	/// visibility changes.
	/// </summary>
	private void OnEditorPropertyChanged(object sender, AvaloniaPropertyChangedEventArgs e) {
		if (sender is Panel editor && e.Property == Visual.IsVisibleProperty) FocusBoxOf(editor);
	}

	/// <summary>
	/// Covers an editor that is already visible when it is attached.
	/// </summary>
	private void OnEditorAttached(object sender, VisualTreeAttachmentEventArgs e) {
		if (sender is Panel editor) FocusBoxOf(editor);
	}

	private static void FocusBoxOf(Panel editor) {
		if (editor.IsVisible && editor.Children.OfType<TextBox>().FirstOrDefault() is { } box) {
			Dispatcher.UIThread.Post(() => {
				box.Focus(NavigationMethod.Tab);
				box.SelectAll();
			});
		}
	}

	private void OnEditorLostFocus(object sender, RoutedEventArgs e) {
		if (sender is Control { DataContext: MetadataRowViewModel row } && row.IsEditing) row.CommitCommand.Execute(null);
	}

	private void OnRemoveClick(object sender, RoutedEventArgs e) => FocusSibling(sender as Control, undo: true);

	private void OnUndoClick(object sender, RoutedEventArgs e) => FocusSibling(sender as Control, undo: false);

	/// <summary>
	/// After Remove or Undo changes the button, focus what the other flag
	/// shows there instead. Revert can leave nothing removed or changed, in
	/// which case focus drops with the buttons.
	/// </summary>
	private void FocusSibling(Control button, bool undo) {
		Grid row = button?.FindAncestorOfType<Grid>();
		if (row == null) return;
		NavigationMethod how = _focusByKeyboard ? NavigationMethod.Tab : NavigationMethod.Pointer;
		Dispatcher.UIThread.Post(() => {
			TextBox sibling = row.GetVisualsAt(row.Bounds.Center)
				.OfType<TextBox>().FirstOrDefault(t => t.IsReadOnly);
			sibling?.Focus(how);
		}, DispatcherPriority.Input);
	}
}
