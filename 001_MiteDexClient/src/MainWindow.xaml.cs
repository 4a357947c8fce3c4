using System.Windows;

namespace MiteDex.Client;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
