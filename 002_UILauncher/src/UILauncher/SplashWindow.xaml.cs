/*
 * Borderless startup splash window; its content is defined in XAML.
 */
using System.Windows;

namespace UILauncher;

/// <summary>
/// Interaction logic for SplashWindow.xaml
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
    }
}
