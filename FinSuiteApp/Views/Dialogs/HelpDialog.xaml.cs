/*
 * Shows a fixed help window whose only button, also triggered by Escape, closes it.
 */
using System.Windows;
using System.Windows.Controls;

namespace FinSuite.App.Views.Dialogs;

public partial class HelpDialog : Window
{
    public HelpDialog()
    {
        InitializeComponent();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
