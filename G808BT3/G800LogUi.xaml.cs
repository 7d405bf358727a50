/*
 * Content view that shows an available-event count and shows its title only on wide layouts.
 */
namespace G808BT3;

public partial class G800LogUi: ContentView {
    public int AvailableLogs {
        set {
            availableLogs = value;
            // Each assignment rewrites the label at once; for example, 5 gives "from 5 events
            // available."
            availableLabel.Text = $"from {availableLogs} events available.";
        }
    }
    private int availableLogs;
    public G800LogUi() {
        InitializeComponent();
        titleLabel.IsVisible = CurrentDevice.WideUI;
    }
}
