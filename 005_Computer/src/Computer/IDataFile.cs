/*
 * Internal contract for experimental data: set file paths and exclude regions, process the data,
 * and read x, y, e arrays.
 */
namespace Pelrenia.Computer
{
    internal interface IDataFile
    {
        bool DataFileChanged { get; }

        void SetDataFilePaths(string[] dataFilePaths);

        void SetExcludeRegions(double[][] excludeRegions, bool changed);

        (double[][] x, double[][] y, double[][] e) GetExperimentalData();

        void ProcessData();
    }
}
