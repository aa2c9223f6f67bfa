/*
 * Focus decisions and a guide-button setting for sofa mode.
 */
namespace LorroVel.Sofa;
enum DesktopFocusDecision { Active, Pause, WaitForSwitcher, NativeSwitcher }
interface IControllerGuideSetting
{
    int? Read();
    void DisableGameBarShortcut();
}
