/*
 * Hosts the Ollama model manager: the view-model constructor gives the model a back-reference to
 * this window, then binds it.
 */
using Avalonia.Controls;
using Pelritor.App.ViewModels;

namespace Pelritor.App.Views;

public partial class OllamaModelManagerWindow : Window
{
    public OllamaModelManagerWindow()
    {
        InitializeComponent();
    }

    public OllamaModelManagerWindow(OllamaModelManagerViewModel viewModel) : this()
    {
        viewModel.OwnerWindow = this;
        DataContext = viewModel;
    }
}
