/*
 * Implements IComputerModel with a Process method whose body is empty.
 */
namespace Pelrenia.Computer
{
    internal class ComputerModelXRD : IComputerModel
    {
        public void Process()
        {

        }
    }
}
