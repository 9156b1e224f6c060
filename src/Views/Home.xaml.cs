using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalraNo.AuditMessageRecovery.ViewModels;

namespace GalraNo.AuditMessageRecovery.Views;

public partial class Home : UserControl
{
    public Home()
    {
        InitializeComponent();
        Loaded += Home_Loaded;
    }

    private void Home_Loaded(object sender, RoutedEventArgs e)
    {
        // Handlers are attached on Loaded, and only when both named elements exist.
        if (ExportLimitedRadio != null && MessageCountTextBox != null)
        {
            ExportLimitedRadio.Checked += ExportLimitedRadio_Checked;
            MessageCountTextBox.PreviewTextInput += MessageCountTextBox_PreviewTextInput;
        }
    }

    private void ExportLimitedRadio_Checked(object sender, RoutedEventArgs e)
    {
        if (MessageCountTextBox != null && MessageCountTextBox.IsEnabled)
        {
            // Set focus to the text box and select all text
            MessageCountTextBox.Focus();
            MessageCountTextBox.SelectAll();
        }
    }

    /// <summary>
    /// Setting Handled to true drops the typed text before it reaches the box.
    /// </summary>
    private void MessageCountTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only allow numeric input
        e.Handled = !IsNumericInput(e.Text);
    }

    /// <summary>
    /// An empty string counts as numeric. char.IsDigit also accepts Unicode decimal digits outside
    /// 0-9.
    /// </summary>
    private bool IsNumericInput(string text)
    {
        // Check if input is numeric
        foreach (char c in text)
        {
            if (!char.IsDigit(c))
                return false;
        }
        return true;
    }

    private void TreeView_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // DataContext must be a HomeViewModel or null. Any other type makes this cast throw.
        var viewModel = (HomeViewModel)DataContext;
        if (viewModel != null)
        {
            viewModel.SelectedItem = e.NewValue;
        }
    }

    /// <summary>
    /// Selects the right-clicked node before its context menu opens, so that the menu's command acts on it.
    /// </summary>
    private void TreeViewItem_OnMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        ((TreeViewItem)sender).IsSelected = true;
        e.Handled = true;
    }
}
