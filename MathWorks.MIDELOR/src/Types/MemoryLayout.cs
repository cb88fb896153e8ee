/*
 * Array element ordering with the explicit values 0, 1 and 2.
 */
namespace MathWorks.MIDELOR.Types
{
    internal enum MemoryLayout
    {
        ColumnMajor = 0,
        RowMajor = 1,
        Unknown = 2
    }
}
