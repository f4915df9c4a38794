/*
 * Signature for a callback that takes no arguments and returns nothing.
 */
namespace Obrinex.SGS.SerialInterface
{
    public delegate void IdleTaskHandler();
}
