/*
 * Declares an internal interface with one method taking two ints and a float.
 */
namespace SPMExporter
{
    interface IFoo
    {
        void Method2(int a, float b, int c);
    }
}
