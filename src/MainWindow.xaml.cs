using System.Windows;

namespace NitroMethod
{
    /// <summary>The main window's elements; MainController wires them.</summary>
    internal partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
