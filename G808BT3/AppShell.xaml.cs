/*
 * Application shell whose content is defined by its paired XAML.
 */
namespace G808BT3;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
	}
}
