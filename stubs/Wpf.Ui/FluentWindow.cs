// Stand-in for the WPF-UI package's FluentWindow (not served here): a plain WPF Window, nothing more.
using System.Windows;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
}
