using System;
using System.Windows;

namespace VCardVcfViewer.Themes;

public enum AppTheme
{
    Light,
    Dark
}

/// <summary>
/// Merges the theme's ResourceDictionary into the application's resources in place of the other
/// one; windows use the brushes as DynamicResource, so a switch repaints them.
/// </summary>
public static class ThemeManager
{
    private static ResourceDictionary? current;

    public static void Initialize(AppTheme theme) => Apply(theme);

    public static void Apply(AppTheme theme)
    {
        var dictionaries = System.Windows.Application.Current.Resources.MergedDictionaries;
        var next = new ResourceDictionary { Source = new Uri("/VCardVcfViewer;component/src/Themes/" + theme + ".xaml", UriKind.Relative) };
        if (current != null) dictionaries.Remove(current);
        dictionaries.Add(next);
        current = next;
    }
}
