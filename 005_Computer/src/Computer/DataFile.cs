/*
 * Loads experimental x, y and error arrays from a list of data files, with one reader per file. It
 * then removes excluded x ranges, and finally orders and trims the files so their x ranges do not
 * overlap. Callers set the paths and exclude regions first, call ProcessData, and read the result
 * through GetExperimentalData. A shared DataFileChanged flag, set by both setters, works together
 * with each reader's XYEChanged flag to decide whether ProcessData rebuilds the arrays or keeps
 * the previous ones. X, Y and E stay parallel: entry i of each belongs to the same file or file
 * piece.
 */
using BaseLibrary.Math;
using BaseLibrary.Text;
using Pelrenia.FileTools;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Pelrenia.Computer
{
    internal class DataFile : IDataFile
    {
        IPools pools;
        DataTXTProcess processText = new DataTXTProcess();
        /// <summary>
        /// One reader per path, in path order; SetDataFilePaths reuses existing readers by index
        /// instead of recreating them.
        /// </summary>
        List<DataFileReader> dataFileInfo = new List<DataFileReader>();
        int terminalLevel => 1;
        ExcludeRegionBusiness excludeRegionBusiness = new ExcludeRegionBusiness();
        string[] dataFilePaths { get; set; }
        double[][] excludeRegions { get; set; }
        /// <summary>
        /// True when the paths or exclude regions differ from the last call; it starts true so the
        /// first ProcessData does not skip loading.
        /// </summary>
        public bool DataFileChanged { get; private set; }
        /// <summary>
        /// Parallel jagged arrays: X[i], Y[i] and E[i] hold the x, y and error values of the same
        /// file or file piece.
        /// </summary>
        double[][] X { get; set; }
        double[][] Y { get; set; }
        double[][] E { get; set; }

        public DataFile(IPools pools)
        {
            this.pools = pools;
            DataFileChanged = true;
        }

        public void SetDataFilePaths(string[] dataFilePaths)
        {
            // Arrays are compared by reference, so passing the same instance again counts as
            // unchanged even if its contents were edited, while a new array with equal contents
            // counts as changed.
            if (dataFilePaths == this.dataFilePaths)
            {
                DataFileChanged = false;
                return;
            }
            this.dataFilePaths = dataFilePaths;
            DataFileChanged = true;

            for (int i = 0; i < dataFilePaths.Length; i++)
            {
                if (dataFileInfo == null)
                {
                    dataFileInfo = new List<DataFileReader>();
                }

                if (i >= dataFileInfo.Count)
                {
                    // Path.Combine returns the second path unchanged when it is rooted, so
                    // absolute paths do not get the folder prefix.
                    dataFileInfo.Add(new DataFileReader(Path.Combine(pools.Folder, dataFilePaths[i])));
                    // On cancel the method returns before the trim below, so the reader list may
                    // hold fewer entries than there are paths.
                    if (pools.IsCancel)
                    {
                        return;
                    }
                }
                else
                {
                    dataFileInfo[i].SetPathFile(Path.Combine(pools.Folder, dataFilePaths[i]));
                }
            }

            // Drops readers left over from a longer earlier list; for example, 5 readers and 3
            // paths removes entries 3 and 4.
            if (dataFileInfo.Count > dataFilePaths.Length)
            {
                dataFileInfo.RemoveRange(dataFilePaths.Length, dataFileInfo.Count - dataFilePaths.Length);
            }
        }

        public void SetExcludeRegions(double[][] excludeRegions, bool changed)
        {
            // Uses the same reference check as for paths. Here the caller's changed value replaces
            // DataFileChanged rather than being combined with it, so calling this after
            // SetDataFilePaths with the same regions and false clears the flag that call set.
            if (excludeRegions == this.excludeRegions)
            {
                DataFileChanged = changed;
                return;
            }
            this.excludeRegions = excludeRegions;
            DataFileChanged = true;
        }

        /// <summary>
        /// Returns the stored array references themselves, so a later run that refills the arrays
        /// in place is visible to holders of an earlier result.
        /// </summary>
        public (double[][] x, double[][] y, double[][] e) GetExperimentalData() => (X, Y, E);

        public void ProcessData()
        {
            for (int i = 0; i < dataFileInfo.Count; i++)
            {
                // Every reader is processed on each call; a reader's error text is reported but
                // does not stop the remaining files.
                var errors = dataFileInfo[i].Process();
                if (TextExtensions.IsNotNullOrWhiteSpace(errors))
                {
                    pools.ErrorsWrite(0, 110, "", errors);
                }
            }

            // The lambda parameter X is a reader, not the X property. With no change anywhere, the
            // arrays from the previous run are kept.
            if (!DataFileChanged && !dataFileInfo.Any(X => X.XYEChanged))
            {
                return;
            }

            GetExperimentalDataFromFiles();

            // Exclusion runs before correction so that the sort and the overlap trim see the
            // pieces left after removing regions.
            if (excludeRegions != null && excludeRegions.Length > 0 && X != null && Y != null && E != null)
            {
                var processed = excludeRegionBusiness.Process(excludeRegions, X, Y, E);
                X = processed.x;
                Y = processed.y;
                E = processed.e;
            }
            CorrectExperimentalData();
        }

        void GetExperimentalDataFromFiles()
        {
            // With no paths the result is cleared; on cancel or with no readers the previous
            // arrays are left as they were.
            if (dataFilePaths == null || dataFilePaths.Length == 0)
            {
                X = null;
                Y = null;
                E = null;
                return;
            }

            if (pools.IsCancel || dataFileInfo == null || dataFileInfo.Count == 0)
            {
                return;
            }

            if (X != null && Y != null && E != null && !DataFileChanged && !dataFileInfo.Any(d => d.XYEChanged))
            {
                return;
            }

            // The outer arrays are reallocated only when their length differs from the reader
            // count, for example after exclusion removed or split entries; otherwise each slot is
            // overwritten in place.
            if (X == null || X.Length != dataFileInfo.Count ||
                Y == null || Y.Length != dataFileInfo.Count ||
                E == null || E.Length != dataFileInfo.Count)
            {
                X = new double[dataFileInfo.Count][];
                Y = new double[dataFileInfo.Count][];
                E = new double[dataFileInfo.Count][];
            }

            for (int i = 0; i < dataFileInfo.Count; i++)
            {
                // Each file's inner arrays are replaced through the out parameters, and read
                // problems go to the pool's error list.
                processText.ReadXYE(dataFileInfo[i].XYEText, out X[i], out Y[i], out E[i], pools.ErrorsReadList());
            }
        }


        /// <summary>
        /// Sorts the files by starting x, then cuts the tail of any file whose x range runs into
        /// the next one. It relies on element 0 and the last element of each X[i] being that file's
        /// lowest and highest x, and every X[i] must hold at least one point.
        /// </summary>
        protected void CorrectExperimentalData()
        {
            if (pools.IsCancel || X == null || !DataFileChanged && !dataFileInfo.Any(d => d.XYEChanged))
            {
                return;
            }

            //First correct files order by starting x number
            int i = 0;
            bool firstChange = false;
            // Swaps adjacent entries and restarts from 0 after each swap. Example: starts 30, 10,
            // 20 become 10, 30, 20, then 10, 20, 30. Equal starts put the file with the smaller
            // last x first.
            while (i < X.Length - 1)
            {
                if (X[i][0] <= X[i + 1][0])
                {
                    if (X[i][0] == X[i + 1][0]) // in case of same starting x, the first one is the one with the smaller max x
                    {
                        if (X[i + 1][X[i + 1].Length - 1] >= X[i][X[i].Length - 1]) // correct
                        {
                            //already its correct
                        }
                        else // change
                        {
                            // Y and E are swapped along with X so the three arrays stay parallel.
                            double[] XA = X[i];
                            double[] YA = Y[i];
                            double[] EA = E[i];

                            X[i] = X[i + 1];
                            X[i + 1] = XA;

                            Y[i] = Y[i + 1];
                            Y[i + 1] = YA;
                            E[i] = E[i + 1];
                            E[i + 1] = EA;

                            if (!firstChange)
                            {
                                firstChange = true;
                            }

                            i = 0;
                            continue;
                        }
                    }
                    else
                    {
                        //already its correct
                    }
                }
                else//Change
                {
                    double[] XA = X[i];
                    double[] YA = Y[i];
                    double[] EA = E[i];

                    X[i] = X[i + 1];
                    X[i + 1] = XA;

                    Y[i] = Y[i + 1];
                    Y[i + 1] = YA;
                    E[i] = E[i + 1];
                    E[i + 1] = EA;

                    if (!firstChange)
                    {
                        firstChange = true;
                    }

                    i = 0;
                    continue;
                }

                i++;
            }

            //second choose to delete the mees
            int[] indexMax = new int[X.Length - 1];
            bool secondChange = false;
            for (i = 0; i < X.Length - 1; i++)
            {
                indexMax[i] = -1;
                // Overlap means this file ends after the next one starts; indexMax then gets the
                // last point to keep, otherwise it stays -1.
                if (X[i][X[i].Length - 1] > X[i + 1][0])
                {
                    indexMax[i] = NumericMethods.GetIndexX(X, X[i + 1][0], i);
                    // Steps left past any point at or above the next file's start. Example: X[i] =
                    // {1,2,3,4,5} with the next start at 3.5; if the search returns 3 (x = 4), the
                    // loop stops at 2 (x = 3), keeping {1,2,3}.
                    while (indexMax[i] > 0 && X[i][indexMax[i]] >= X[i + 1][0])
                    {
                        indexMax[i]--;
                    }

                    if (!secondChange)
                    {
                        secondChange = true;
                    }
                }
            }

            if (secondChange)
            {
                int indexRemovedTotal = 0;
                // Runs from the last pair down, so removing a whole entry at i only shifts entries
                // already handled, and the remaining indexMax values still point at the right
                // files.
                for (i = indexMax.Length - 1; i >= 0; i--)
                {
                    if (indexMax[i] > -1)
                    {
                        indexRemovedTotal += X[i].Length - indexMax[i] + 1;

                        // A positive index keeps points 0 through indexMax; an index of 0 drops
                        // the whole file, including its first point, from all three arrays.
                        if (indexMax[i] > 0)
                        {
                            double[] XA = new double[indexMax[i] + 1];
                            double[] YA = new double[indexMax[i] + 1];
                            double[] EA = new double[indexMax[i] + 1];
                            NumericMethods.CopyArray(X[i], XA, 0, XA.Length);
                            NumericMethods.CopyArray(Y[i], YA, 0, YA.Length);
                            NumericMethods.CopyArray(E[i], EA, 0, EA.Length);
                            X[i] = XA;
                            Y[i] = YA;
                            E[i] = EA;
                        }
                        else
                        {
                            double[][] XA = new double[X.Length - 1][];
                            double[][] YA = new double[Y.Length - 1][];
                            double[][] EA = new double[E.Length - 1][];
                            int j = 0;
                            for (int i2 = 0; i2 < X.Length; i2++)
                            {
                                if (i2 != i)
                                {
                                    XA[j] = X[i2];
                                    YA[j] = Y[i2];
                                    EA[j] = E[i2];
                                    j++;
                                }
                            }
                            X = XA;
                            Y = YA;
                            E = EA;
                        }
                    }
                }

                int level = terminalLevel;
                string message = string.Format(CultureInfo.InvariantCulture, "Different data files with overlapped x range. {0} points were removed", indexRemovedTotal);
                // Reports the removed count once per call through the terminal; level and message
                // are passed by ref.
                pools.TerminalWrite(ref level, ref message);
            }
        }//CorrectExperimentalData
    }
}
