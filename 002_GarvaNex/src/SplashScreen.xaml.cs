using System.Windows;
using System.Windows.Controls;

namespace GarvaNex
{
    /// <summary>
    /// Logica di interazione per SplashScreen.xaml
    /// </summary>
    public partial class SplashScreen : Window
{
    /// <summary>
    /// Only loads the XAML, which holds an empty grid.
    /// </summary>
    public SplashScreen()
    {
        InitializeComponent();

    }
    }
}
