/*
 * An attached string property, Name, that any element can carry; it defaults to an empty string
 * and is read and written through GetName and SetName.
 */
using System.Windows;

namespace FreeVideoConverter.Controls;

// ConvertButton's style shows a glyph for the name.
public static class IconAssist
{
    public static readonly DependencyProperty NameProperty = DependencyProperty.RegisterAttached(
        "Name", typeof(string), typeof(IconAssist), new PropertyMetadata(""));

    public static string GetName(DependencyObject target) => (string)target.GetValue(NameProperty);
    public static void SetName(DependencyObject target, string value) => target.SetValue(NameProperty, value);
}
