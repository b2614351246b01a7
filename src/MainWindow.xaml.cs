using System.Windows;

namespace Goaheadinator;

public partial class MainWindow : Window
{
    /// <summary>
    /// InitializeComponent builds the window from its markup, which holds only an empty grid.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
    }
}
