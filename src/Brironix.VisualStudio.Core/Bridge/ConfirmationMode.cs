/*
 * Whether file writes always wait for the user's approval or go through when nothing conflicts.
 */
namespace Brironix.VisualStudio.Core.Bridge
{
    public enum ConfirmationMode
    {
        Confirm,
        EditWithoutAsking,
    }
}
