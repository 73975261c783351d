/*
 * Adds input behavior to the main window on top of its markup. Horizontal tilt-wheel messages
 * arrive through a window hook installed once the window has loaded, and Shift+wheel arrives
 * through the preview wheel event. Both find the nearest ScrollViewer under the pointer that can
 * scroll sideways and move it by half the wheel delta. Vertical wheel input that an inner
 * ScrollViewer cannot use is passed to the next ScrollViewer up. Keyboard shortcuts, file
 * drag-and-drop and overlay clicks act on the MainViewModel held in DataContext and do nothing
 * when it is absent.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using VCardVcfViewer.ViewModels;
using VCardVcfViewer.Views;

namespace VCardVcfViewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Windows message for horizontal wheel or tilt input, read from the raw message stream in
    /// WndProc.
    /// </summary>
    private const int WM_MOUSEHWHEEL = 0x020E;
    /// <summary>
    /// Set once the user confirms exit, so any later Closing event for this window skips the
    /// prompt.
    /// </summary>
    private bool _exitConfirmed;

    public MainWindow()
    {
        InitializeComponent();
        PreviewKeyDown += Window_PreviewKeyDown;
        PreviewMouseWheel += Window_PreviewMouseWheel;
        Loaded += MainWindow_Loaded;
    }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The hook needs the native window handle, so it is registered in Loaded, when that handle
        // exists.
        HwndSource? source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        source?.AddHook(WndProc);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_MOUSEHWHEEL)
        {
            // The high word of wParam is the signed tilt amount, with positive meaning scroll
            // right; for example 120 moves the offset 60 pixels to the right.
            short delta = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
            if (delta != 0)
            {
                // lParam holds the pointer position in screen coordinates, x in the low word and y
                // in the high word, each read as signed so negative coordinates on multi-monitor
                // layouts keep their sign.
                short x = unchecked((short)(lParam.ToInt64() & 0xFFFF));
                short y = unchecked((short)((lParam.ToInt64() >> 16) & 0xFFFF));
                // Any exception from converting the point or hit-testing is dropped, leaving
                // handled false so the message continues to default processing.
                try
                {
                    Point pt = PointFromScreen(new Point(x, y));
                    DependencyObject? hit = InputHitTest(pt) as DependencyObject;
                    // Starts at the element under the pointer and climbs past ScrollViewers with
                    // nothing to scroll sideways, so nested viewers that only scroll vertically do
                    // not absorb the tilt.
                    ScrollViewer? sv = FindVisualParentOrSelf<ScrollViewer>(hit);
                    while (sv != null && sv.ScrollableWidth <= 0) sv = FindVisualParent<ScrollViewer>(sv);

                    if (sv != null && sv.ScrollableWidth > 0)
                    {
                        double offset = sv.HorizontalOffset + delta * 0.5;
                        // The new offset is clamped to the range 0 to ScrollableWidth.
                        if (offset < 0) offset = 0;
                        if (offset > sv.ScrollableWidth) offset = sv.ScrollableWidth;
                        sv.ScrollToHorizontalOffset(offset);
                        handled = true;
                    }
                }
                catch { }
            }
        }
        return IntPtr.Zero;
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ScrollViewer? sv = FindVisualParentOrSelf<ScrollViewer>(e.OriginalSource as DependencyObject);

        // Handle horizontal scroll with Shift + Mouse Wheel
        if ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
        {
            ScrollViewer? hsv = sv;
            while (hsv != null && hsv.ScrollableWidth <= 0) hsv = FindVisualParent<ScrollViewer>(hsv);
            if (hsv != null && hsv.ScrollableWidth > 0)
            {
                // The sign is the reverse of the tilt path: wheel up (Delta +120) moves the offset
                // 60 pixels left.
                double offset = hsv.HorizontalOffset - e.Delta * 0.5;
                if (offset < 0) offset = 0;
                if (offset > hsv.ScrollableWidth) offset = hsv.ScrollableWidth;
                hsv.ScrollToHorizontalOffset(offset);
                e.Handled = true;
                // Returning here skips the vertical chaining below; when no horizontal scroller is
                // found, Shift+wheel falls through to it.
                return;
            }
        }

        // Chain vertical overscroll to parent scroll viewer
        if (sv != null)
        {
            // The 0.5 tolerance treats an offset within half a pixel of either end as being at
            // that end, so fractional layout offsets do not block chaining.
            bool canScrollDown = e.Delta < 0 && sv.VerticalOffset < (sv.ScrollableHeight - 0.5);
            bool canScrollUp = e.Delta > 0 && sv.VerticalOffset > 0.5;

            if (!canScrollDown && !canScrollUp)
            {
                // Only the next ScrollViewer up is tried; if it cannot scroll, the event stays
                // unhandled and the inner viewer keeps its default behavior.
                ScrollViewer? parentSv = FindVisualParent<ScrollViewer>(sv);
                if (parentSv != null && parentSv.ScrollableHeight > 0)
                {
                    double offset = parentSv.VerticalOffset - e.Delta * 0.5;
                    if (offset < 0) offset = 0;
                    if (offset > parentSv.ScrollableHeight) offset = parentSv.ScrollableHeight;
                    parentSv.ScrollToVerticalOffset(offset);
                    e.Handled = true;
                }
            }
        }
    }

    private static T? FindVisualParentOrSelf<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element != null)
        {
            if (element is T match) return match;
            // Visual and Visual3D nodes are walked through the visual tree; other nodes, such as
            // content elements inside text, are walked through the logical tree instead.
            if (element is System.Windows.Media.Visual || element is System.Windows.Media.Media3D.Visual3D)
                element = System.Windows.Media.VisualTreeHelper.GetParent(element);
            else
                element = System.Windows.LogicalTreeHelper.GetParent(element);
        }
        // Null when the walk reaches the root without a match, and also when the starting element
        // is null.
        return null;
    }

    private static T? FindVisualParent<T>(DependencyObject? element) where T : DependencyObject
    {
        if (element == null) return null;
        DependencyObject? parent = null;
        if (element is System.Windows.Media.Visual || element is System.Windows.Media.Media3D.Visual3D)
            parent = System.Windows.Media.VisualTreeHelper.GetParent(element);
        else
            parent = System.Windows.LogicalTreeHelper.GetParent(element);

        // Skips the element itself, which lets callers step from one ScrollViewer to the one that
        // encloses it.
        return FindVisualParentOrSelf<T>(parent);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel) return;

        // Ctrl+F focuses the search box and selects its text so typing replaces it.
        if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            SearchTextBox?.Focus();
            SearchTextBox?.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape first closes any open flyout. Only when no flyout is open, and only while the
            // search box has focus, does it clear the search text and move focus to the contact
            // list.
            if (viewModel.IsAnyFlyoutOpen)
            {
                viewModel.ActiveFlyout = null;
                e.Handled = true;
            }
            else if (SearchTextBox != null && SearchTextBox.IsFocused)
            {
                if (!string.IsNullOrEmpty(viewModel.SearchText)) viewModel.SearchText = string.Empty;
                ContactsListBox?.Focus();
                e.Handled = true;
            }
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DragDropEffects.None;
        // Copy is offered only when every dropped path ends in .vcf or .vcard, in any casing; a
        // single other file in the set rejects the whole drop.
        if (e.Data.GetDataPresent(DataFormats.FileDrop) &&
            e.Data.GetData(DataFormats.FileDrop) is string[] files &&
            files.Length > 0 &&
            files.All(IsSupportedVCardFile))
        {
            e.Effects = DragDropEffects.Copy;
        }
        e.Handled = true;
    }

    private static bool IsSupportedVCardFile(string filePath)
    {
        string extension = System.IO.Path.GetExtension(filePath);
        return string.Equals(extension, ".vcf", StringComparison.OrdinalIgnoreCase)
            || string.Equals(extension, ".vcard", StringComparison.OrdinalIgnoreCase);
    }

    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // Loading errors are shown in a dialog here, because this handler is async void and an
        // escaping exception would not reach its caller.
        try
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0 && DataContext is MainViewModel viewModel)
            {
                // Dropped files replace the current session rather than being appended to it.
                await viewModel.LoadFilesAsync(files, appendToCurrentSession: false);
            }
        }
        catch (Exception ex)
        {
            ThemedMessageDialog.ShowError(ex.Message, "vCard/VCF Viewer");
        }
    }

    private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is MainViewModel viewModel)
        {
            // Clicking the overlay closes whichever flyout is open.
            viewModel.ActiveFlyout = null;
        }
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_exitConfirmed)
        {
            return;
        }

        // Closing the confirmation any way other than Exit yields false, so the window close is
        // cancelled.
        bool? result = new ExitConfirmDialog { Owner = this }.ShowDialog();
        if (result == true)
        {
            _exitConfirmed = true;
            (DataContext as IDisposable)?.Dispose();
            return;
        }

        e.Cancel = true;
    }
}
