/*
 * Removes x ranges, given as [low, high] pairs, from parallel x, y and error arrays that hold one
 * entry per data file, and returns the new arrays. For each file it tests the regions in order
 * against the file's first and last x. A region covering the whole file removes it, one strictly
 * inside splits it in two, and one covering only the start or only the end trims that side. After
 * any change the same file index is checked again from the first region, and the index advances
 * only when no region touches it.
 */
using BaseLibrary.Math;

namespace Pelrenia.Computer
{
    internal class ExcludeRegionBusiness
    {
        /// <summary>
        /// Bounds are inclusive, so points equal to a region's low or high value are removed. Each
        /// x[i] is read as ascending, with its first and last elements serving as its range. When
        /// only trims happen, entries are replaced in the passed outer array, so the caller's array
        /// changes as well as the returned one.
        /// </summary>
        public (double[][] x, double[][] y, double[][] e) Process(double[][] regions, double[][] x, double[][] y, double[][] e)
        {
            int i2 = 0;
            while (i2 < x.Length)
            {
                // Set after any change; it keeps i2 in place so the changed or shifted entry is
                // tested again against all regions.
                bool secondLoop = false;
                for (int i = 0; i < regions.Length; i++)
                {
                    // The region covers the whole file, so the entry is dropped and later entries
                    // move down one slot, which puts the next file at i2.
                    if (regions[i][0] <= x[i2][0] && regions[i][1] >= x[i2][x[i2].Length - 1])
                    {
                        double[][] X1 = new double[x.Length - 1][];
                        double[][] Y1 = new double[x.Length - 1][];
                        double[][] E1 = new double[x.Length - 1][];
                        int k = 0;
                        for (int j = 0; j < x.Length; j++)
                        {
                            if (j != i2)
                            {
                                X1[k] = x[j];
                                Y1[k] = y[j];
                                E1[k] = e[j];
                                k++;
                            }
                        }
                        // The shorter arrays replace only the local references; the caller's outer
                        // arrays keep their length.
                        x = X1;
                        y = Y1;
                        e = E1;

                        if (secondLoop)
                        {
                            break;
                        }
                        else
                        {
                            secondLoop = true;
                            break;
                        }
                    }
                    else if (regions[i][0] > x[i2][0] && regions[i][1] < x[i2][x[i2].Length - 1])
                    {
                        double[][] X1 = new double[x.Length + 1][];
                        double[][] Y1 = new double[x.Length + 1][];
                        double[][] E1 = new double[x.Length + 1][];
                        int k = 0;
                        for (int j = 0; j < x.Length; j++)
                        {
                            if (j == i2)
                            {
                                int indexLeft = NumericMethods.GetIndexX(x, regions[i][0], j);
                                // Steps left past any point at or above the region start; since
                                // this case needs x[0] below the region start, the loop stops on a
                                // point below it.
                                while (indexLeft > 0 && x[j][indexLeft] >= regions[i][0])
                                {
                                    indexLeft--;
                                }
                                int indexRight = NumericMethods.GetIndexX(x, regions[i][1], j);
                                // Steps right past any point at or below the region end. Example:
                                // x = {1,2,3,4,5,6} with region [2.5, 4.5]; if the searches land
                                // inside the region, indexLeft ends at 1 and indexRight at 4,
                                // giving pieces {1,2} and {5,6}.
                                while (indexRight < (x[j].Length - 1) && x[j][indexRight] <= regions[i][1])
                                {
                                    indexRight++;
                                }

                                double[] x1 = new double[indexLeft + 1];
                                double[] y1 = new double[indexLeft + 1];
                                double[] e1 = new double[indexLeft + 1];
                                double[] x2 = new double[x[j].Length - indexRight];
                                double[] y2 = new double[x[j].Length - indexRight];
                                double[] e2 = new double[x[j].Length - indexRight];
                                NumericMethods.CopyArray(x[i2], x1, 0, x1.Length);
                                NumericMethods.CopyArray(y[i2], y1, 0, y1.Length);
                                NumericMethods.CopyArray(e[i2], e1, 0, e1.Length);

                                NumericMethods.CopyArray(x[i2], x2, indexRight, x2.Length);
                                NumericMethods.CopyArray(y[i2], y2, indexRight, y2.Length);
                                NumericMethods.CopyArray(e[i2], e2, indexRight, e2.Length);

                                X1[k] = x1;
                                Y1[k] = y1;
                                E1[k] = e1;
                                k++;

                                X1[k] = x2;
                                Y1[k] = y2;
                                E1[k] = e2;
                                k++;
                            }
                            else
                            {
                                X1[k] = x[j];
                                Y1[k] = y[j];
                                E1[k] = e[j];
                                k++;
                            }
                        }
                        x = X1;
                        y = Y1;
                        e = E1;

                        if (secondLoop)
                        {
                            break;
                        }
                        else
                        {
                            secondLoop = true;
                            break;
                        }
                    }
                    else if (regions[i][0] <= x[i2][0] && regions[i][1] >= x[i2][0])
                    {
                        int indexSearching = NumericMethods.GetIndexX(x, regions[i][1], i2);
                        while (indexSearching < (x[i2].Length - 1) && x[i2][indexSearching] <= regions[i][1])
                        {
                            indexSearching++;
                        }

                        double[] x1 = new double[x[i2].Length - indexSearching];
                        double[] y1 = new double[x[i2].Length - indexSearching];
                        double[] e1 = new double[x[i2].Length - indexSearching];
                        // Keeps points from indexSearching to the end; the entry is replaced in
                        // place, so the number of files is unchanged.
                        NumericMethods.CopyArray(x[i2], x1, indexSearching, x1.Length);
                        NumericMethods.CopyArray(y[i2], y1, indexSearching, y1.Length);
                        NumericMethods.CopyArray(e[i2], e1, indexSearching, e1.Length);

                        x[i2] = x1;
                        y[i2] = y1;
                        e[i2] = e1;

                        if (secondLoop)
                        {
                            break;
                        }
                        else
                        {
                            secondLoop = true;
                            break;
                        }
                    }
                    else if (regions[i][0] <= x[i2][x[i2].Length - 1] && regions[i][1] >= x[i2][x[i2].Length - 1])
                    {
                        int indexSearching = NumericMethods.GetIndexX(x, regions[i][0], i2);
                        while (indexSearching > 0 && x[i2][indexSearching] >= regions[i][0])
                        {
                            indexSearching--;
                        }

                        double[] x1 = new double[indexSearching + 1];
                        double[] y1 = new double[indexSearching + 1];
                        double[] e1 = new double[indexSearching + 1];
                        // Keeps points 0 through indexSearching; for example, x = {1,2,3,4} with
                        // region [2.5, 9] keeps {1,2} if the search lands at or above index 2.
                        NumericMethods.CopyArray(x[i2], x1, 0, x1.Length);
                        NumericMethods.CopyArray(y[i2], y1, 0, y1.Length);
                        NumericMethods.CopyArray(e[i2], e1, 0, e1.Length);
                        x[i2] = x1;
                        y[i2] = y1;
                        e[i2] = e1;

                        if (secondLoop)
                        {
                            break;
                        }
                        else
                        {
                            secondLoop = true;
                            break;
                        }
                    }
                }

                // The index moves on only after a full pass over the regions that made no change
                // to this entry.
                if (!secondLoop)
                {
                    i2++;
                }
            }
            return (x, y, e);
        }
    }
}
