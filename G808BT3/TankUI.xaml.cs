/*
 * Tank tile showing its number and a caption; tapping the grid raises Tapped with the tile as
 * sender, while IsSelected swaps in a thicker red border.
 */
using Microsoft.Maui.Controls.Shapes;

namespace G808BT3;

public partial class TankUI : ContentView
{
	public int ID { get; protected set; }

	public string Caption
	{
		get { return stateString.Text; }
		set { stateString.Text = value; }
	}

	public bool IsSelected
	{
		set
		{
			if (value)
			{
				tapBorder.Stroke = Brush.Red;
				tapBorder.StrokeThickness = 2;
			}
			else
			{
				tapBorder.Stroke = backupBrush;
				tapBorder.StrokeThickness = 1;
			}
		}
	}

	public event EventHandler Tapped;

	Brush backupBrush;
	public TankUI(int id)
    {
		InitializeComponent();
		// Saves the stroke set in markup so deselecting restores it rather than leaving red.
		backupBrush = tapBorder.Stroke;
        ID = id;
		tankNumber.Text = ID.ToString();
	}

    private void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
		// Taps from any sender other than a Grid are ignored.
		if (sender is Grid)
		{
			Tapped?.Invoke(this, EventArgs.Empty);
		}
	}
}
