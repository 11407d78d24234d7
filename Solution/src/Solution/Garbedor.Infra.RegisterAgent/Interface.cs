/*
 * Declares a parameterless callback type for click handling.
 */
namespace Garbedor.Infra.RegisterAgent
{
    internal delegate void ClickDelegate();
}
