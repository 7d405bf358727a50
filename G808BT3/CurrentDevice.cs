namespace G808BT3;

public static class CurrentDevice
{
    public static Action? OnAppDestroying;
    /// <summary>
    /// Set elsewhere; read when sizing the popup and when choosing product keys.
    /// </summary>
    public static bool WideUI {get; set;} // We'll use this to alter the appearance of the ConnectionPopup of wider screens.
}
