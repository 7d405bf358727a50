/*
 * Calibration view whose layout comes entirely from its paired XAML.
 */
namespace G808BT3;

public partial class CalibrationTab : ContentView
{
	public CalibrationTab()
	{
		InitializeComponent();
	}
}
