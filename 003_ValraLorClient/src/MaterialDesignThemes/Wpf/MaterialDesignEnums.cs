/*
 * Option enums for color-zone mode and text-field decoration visibility.
 */
namespace MaterialDesignThemes.Wpf;

public enum ColorZoneMode
{
    Standard,
    Custom,
    Inverted,
}

public enum TextFieldDecorationVisibility
{
    Visible,
    Hidden,
    Collapsed,
}
