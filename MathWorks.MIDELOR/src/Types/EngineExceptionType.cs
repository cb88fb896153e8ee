/*
 * Engine failure kinds, numbered from CANCELLED = 0, so STOPPED is 5.
 */
namespace MathWorks.MIDELOR.Types
{
    internal enum EngineExceptionType
    {
        CANCELLED = 0,
        INTERRUPTED,
        EXECUTION,
        SYNTAX,
        OTHER,
        STOPPED
    }
}
