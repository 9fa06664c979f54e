/*
 * Internal contract with one operation, Process, taking nothing and returning nothing.
 */
namespace Pelrenia.Computer
{
    internal interface IComputerModel
    {
        void Process();
    }
}
