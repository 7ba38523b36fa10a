// Stand-in for the WPF-UI control library, which no registry here serves: plain WPF controls
// under its XAML namespace, with only what GenLicenseW's XAML uses.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "WpfUi")]

namespace WpfUi;

/// <summary>The library's window: a plain WPF window here.</summary>
public class UiWindow : Window
{
}

public enum ButtonType
{
    Default,
    Primary
}

/// <summary>A WPF button with the library's ButtonType, which keeps WPF's own look here.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty ButtonTypeProperty = DependencyProperty.Register(
        nameof(ButtonType), typeof(ButtonType), typeof(Button),
        new PropertyMetadata(ButtonType.Default));

    public ButtonType ButtonType
    {
        get => (ButtonType)GetValue(ButtonTypeProperty);
        set => SetValue(ButtonTypeProperty, value);
    }
}

/// <summary>The library's dictionary of control styles: empty here, so the controls keep WPF's own look.</summary>
public class ControlsDictionary : ResourceDictionary
{
}
