namespace Common;

/// <summary>
/// Locks the screen orientation; each platform head registers its own.
/// </summary>
public interface IOrientationService
{
    void LockLandscape();
    void LockPortrait();
}
