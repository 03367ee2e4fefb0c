/*
 * Contract for actions that can be told their displayed image has changed.
 */
namespace Loupedeck.SPADPlugin.Actions
{
    public interface ISPADImageAction
    {
        void RaiseImageChanged();
    }
}
