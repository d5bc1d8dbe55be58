/*
 * Stand-in for CorelDRAW's interop assembly Corel.Interop.VGCore. CorelDRAW is a host program and
 * is not rebuilt here: this assembly only gives the project's code the type it passes around.
 * CorelDRAW hands its Application object to the toolbar's constructor, the toolbar puts it in the
 * running object table, and the toolbox program gets it back from there; none of them calls a
 * member on it, so the type has none.
 */
namespace Corel.Interop.VGCore
{
    public interface Application
    {
    }
}
