/*
 * Modal exit confirmation whose Exit and Cancel buttons close it with a true or false
 * DialogResult.
 */
using System.Windows;

namespace VCardVcfViewer.Views;

public partial class ExitConfirmDialog : Window
{
    public ExitConfirmDialog()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
