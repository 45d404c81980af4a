/*
 * Callback contract notified with an ActivationCheckpoint as activation reaches it.
 */
namespace IxbeRel.Launcher.Core;

public interface IActivationObserver
{
    void Reached(ActivationCheckpoint checkpoint);
}
