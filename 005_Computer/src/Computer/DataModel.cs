/*
 * Holds a data file, a model and a computer model together, each set once by the constructor and
 * read-only afterwards.
 */
using Pelrenia.Basic;

namespace Pelrenia.Computer
{
    internal class DataModel
    {
        public IDataFile DataFile { get; }
        public IModel Model { get; }
        public IComputerModel ComputerModel { get; }

        public DataModel(IDataFile dataFile, IModel model, IComputerModel computerModel)
        {
            DataFile = dataFile;
            Model = model;
            ComputerModel = computerModel;
        }
    }
}
