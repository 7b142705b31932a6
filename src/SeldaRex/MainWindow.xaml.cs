/*
 * Code-behind for the main WPF window; the constructor only loads the layout defined in its XAML.
 */
using System.Windows;

namespace SeldaRex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
