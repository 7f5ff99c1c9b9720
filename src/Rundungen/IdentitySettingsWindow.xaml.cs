/*
 * Code-behind for the identity settings window; it only loads its XAML.
 */
using System.Windows;

namespace Telrovik.Rundungen
{
    public partial class IdentitySettingsWindow : Window
    {
        public IdentitySettingsWindow()
        {
            InitializeComponent();
        }
    }
}
