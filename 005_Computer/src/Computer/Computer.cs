/*
 * Declares a Computer class whose only member is an empty private GetExperimentalData method.
 */
using Pelrenia.Math.Nodes;

namespace Pelrenia.Computer
{
    public class Computer
    {
        void GetExperimentalData()
        {

        }
    }
}
