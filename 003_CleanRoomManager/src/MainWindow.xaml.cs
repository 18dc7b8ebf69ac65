using System.Windows;

namespace CleanRoom.Manager;

public partial class MainWindow : Window
{
	public MainWindow()
	{
		InitializeComponent();
	}
}
