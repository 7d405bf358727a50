/*
 * Configuration view whose layout comes entirely from its paired XAML.
 */
namespace G808BT3;

public partial class ConfigurationTab : ContentView
{
	public ConfigurationTab()
	{
		InitializeComponent();
	}
}
