using Pelrenia.Enumerators;
using Pelrenia.FileTools;
using BaseLibrary.Math;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Pelrenia.Objects.Functions
{
    /// <summary>
    /// Add backgrounds.
    /// </summary>
    public class BackgroundFile : FunctionBase
    {
        /// <summary>
        /// First type of background is xye experimental data file.
        /// Second type of background is constant value.
        /// A signal type of background must be reflection type.
        /// A background can have mixed type.
        /// </summary>
        static readonly PropertyType[][] _parametersType = new PropertyType[][]
        {
            new PropertyType[] { PropertyType.String },
            new PropertyType[] { PropertyType.String, PropertyType.Decimal },
            new PropertyType[] { PropertyType.String, PropertyType.String },
        };
        protected override PropertyType[][] ParametersType { get { return _parametersType; } }
        /// <summary>
        /// Verify if X or Y was changed.
        /// </summary>
        public bool XYEChanged
        {
            get
            {
                for (int c = 0; c < XYEFileInfo.Count; c++)
                {
                    if (XYEFileInfo[c].XYEChanged)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// 2D array to store de X values.
        /// </summary>
        double[][] X;
        /// <summary>
        /// 2D array to store de Y values.
        /// </summary>
        double[][] Y;
        /// <summary>
        /// Information about experimental data.
        /// </summary>
        protected List<DataFileReader> XYEFileInfo = new List<DataFileReader>();
        protected DataTXTProcess PPT = new DataTXTProcess();
        /// <summary>
        /// Structure to verify if object must be changed.
        /// </summary>
        bool changeObject = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        public BackgroundFile(ObjectFields fields) : base(fields) { }

        /// <summary>
        /// Mark object to process parameters again.
        /// </summary>
        protected override void AfterProcess()
        {
            if (pools.IsCancel) return;
            changeObject = true;
        }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierReflec)
        {
            base.PreCalcule(carrierCalc, carrierReflec);
            ProcessDataFilesBeforeCalcule();
        }
        /// <summary>
        /// Process data files before calcule object.
        /// </summary>
        private void ProcessDataFilesBeforeCalcule()
        {
            if (changeObject)
            {
                ProcessParameters();
                changeObject = false;
            }
            GetExperimentalData();
            CorrectExperimentalData();
        }
        /// <summary>
        /// Add the background of the files, linearly interpolated at each x (the end values outside their range), and the constant values.
        /// </summary>
        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || X == null || X.Length == 0) return;
            double constant = dNodes?.Sum() ?? 0;
            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                for (int j = 0; j < carrierCalc.X[i].Length; j++)
                {
                    double x = carrierCalc.X[i][j];
                    int[] index = NumericMethods.GetIndexX(ref X, ref x, null);
                    double[] xs = X[index[0]], ys = Y[index[0]];
                    int k = index[1];
                    Yc[i][j] += constant + (k >= xs.Length - 1 || x <= xs[0] ? ys[k] : NumericMethods.Interpolation(xs[k], ys[k], xs[k + 1], ys[k + 1], x));
                }
            }
        }
        /// <summary>
        /// Get experimental data from file.
        /// </summary>
        protected void GetExperimentalData()
        {
            if (pools.IsCancel || XYEFileInfo == null || XYEFileInfo.Count == 0) return;
            //Read files and check for errors
            for (int c = 0; c < XYEFileInfo.Count; c++)
            {
                var error = XYEFileInfo[c].Process();
                if (!string.IsNullOrEmpty(error))
                {
                    pools.ErrorsWrite(0, 110, "", error);
                }
            }

            if (X != null && Y != null && !XYEChanged) return;

            if (X == null || X.Length != XYEFileInfo.Count || Y == null || Y.Length != XYEFileInfo.Count)
            {
                X = new double[XYEFileInfo.Count][];
                Y = new double[XYEFileInfo.Count][];
            }

            //Procces X,Y values, fix and sort them
            for (int c = 0; c < XYEFileInfo.Count; c++)
            {
                var readErrors = new List<Error>();
                PPT.ReadXYE(XYEFileInfo[c].XYEText, out X[c], out Y[c], out _, readErrors);
                readErrors.ForEach(pools.ErrorsWrite);
            }
        }
        /// <summary>
        /// Eliminate doubles points, that are overlaping the ranges, and keeep only one.
        /// </summary>
        protected void CorrectExperimentalData()
        {
            if (pools.IsCancel || !XYEChanged) return;
            //Verify if there is different data files with overlapped x range
            int overlap = 0;
            bool good = false;
            while (overlap < X.Length - 1)
            {
                if (X[overlap][0] > X[overlap + 1][0] || (X[overlap][0] == X[overlap + 1][0] && X[overlap + 1].Last() < X[overlap].Last()))
                {//Switch if xMin is bigger or xMin is equal and xMax is smaller
                    var x = X[overlap];
                    var y = Y[overlap];
                    X[overlap] = X[overlap + 1];
                    X[overlap + 1] = x;
                    Y[overlap] = Y[overlap + 1];
                    Y[overlap + 1] = y;
                    if (!good) good = true;
                    overlap = 0;
                }
                else overlap++;
            }
            int[] reduce = new int[X.Length - 1];
            bool foundReduce = false;
            for (int c = 0; c < X.Length - 1; c++) //Reduce 1 index
            {
                reduce[c] = -1;
                if (X[c].Last() > X[c + 1][0])
                {
                    reduce[c] = NumericMethods.GetIndexX(X, X[c + 1][0], c);
                    while (reduce[c] > 0 && X[c][reduce[c]] >= X[c + 1][0])
                    {
                        reduce[c]--;
                    }
                    if (!foundReduce) foundReduce = true;
                }
            }
            if (foundReduce)
            {//Remove points from last file and first of next one
                int pointsRemoved = 0;
                for (int c = reduce.Length - 1; c >= 0; c--)
                {
                    if (reduce[c] > -1)
                    {//Number of point removed is
                        pointsRemoved = pointsRemoved + X[c].Length - reduce[c] - 1;
                        //If there are some data left, else remove array
                        if (reduce[c] > 0)
                        {//Move arrays
                            var newX = new double[reduce[c] + 1];
                            var newY = new double[reduce[c] + 1];
                            NumericMethods.CopyArray(X[c], newX, 0, newX.Length);
                            NumericMethods.CopyArray(Y[c], newY, 0, newY.Length);
                            X[c] = newX;
                            Y[c] = newY;
                        }
                        else
                        {
                            var newX = new double[X.Length - 1][];
                            var newY = new double[X.Length - 1][];
                            int newIndex = 0;
                            for (int j = 0; j < X.Length; j++)
                            {
                                if (j != c)
                                {
                                    newX[newIndex] = X[j];
                                    newY[newIndex] = Y[j];
                                    newIndex++;
                                }
                            }
                            X = newX;
                            Y = newY;
                        }
                    }
                }
                pools.TerminalWrite(TerminalLevel, string.Format(CultureInfo.InvariantCulture, 
                    "Different data files with overlapped x range. {0} points were removed",
                    pointsRemoved));
            }
        }
        /// <summary>
        /// Process xye files by file name, add XYEFileInfo if has more files.
        /// </summary>
        protected void ProcessParameters()
        {//Count files
            var dataFileName = 0;
            for (int c = 0; c < Parameters?.Count; c++)//For each parameter
            {//Verify if is a file
                if (Parameters[c] is PropertyString && !string.IsNullOrWhiteSpace(Path.GetExtension(Parameters[c].ValueString)))
                {//Has extension
                    dataFileName++;
                }
            }
            if (dataFileName == 0)
            {
                pools.ErrorsWrite(Line, 1143, ObjectClass, "No xye file name was passed as a parameter");
            }

            if (pools.IsCancel) return;

            dataFileName = 0;
            for (int c = 0; c < Parameters?.Count; c++)
            {
                if (Parameters[c] is PropertyString && !string.IsNullOrWhiteSpace(Path.GetExtension(Parameters[c].ValueString)))
                {//Has extension
                    dataFileName++;
                    try
                    {
                        if (XYEFileInfo == null) XYEFileInfo = new List<DataFileReader>();
                        if (XYEFileInfo.Count < dataFileName)
                        {
                            XYEFileInfo.Add(new DataFileReader(Path.Combine(pools.Folder, Parameters[c].ValueString)));
                            if (pools.IsCancel) return;
                        }
                        else
                        {//Verify if file name changed
                            XYEFileInfo[dataFileName - 1].SetPathFile(Path.Combine(pools.Folder, Parameters[c].ValueString));
                        }
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        pools.ErrorsWrite(Line, 120, ObjectClass, $"Directory not found: {ex.Message}");
                        return;
                    }
                    catch (FileNotFoundException ex)
                    {
                        pools.ErrorsWrite(Line, 110, ObjectClass, $"File not found: {ex.Message}");
                        return;
                    }
                    catch (NotSupportedException ex)
                    {
                        pools.ErrorsWrite(Line, 130, ObjectClass, $"File format not supported or corrupted: {ex.Message}");
                        return;
                    }
                }
                else if (Parameters[c] is not PropertyDecimal)
                {
                    pools.ErrorsWrite(Line, 2410, ObjectClass, $"Parameter (index {c}) don't have file name format, must have a extension (exemple \".xye\")");
                }
            }
            //Verify if it is necessary to remove any data file
            if (XYEFileInfo.Count > dataFileName)
            {
                XYEFileInfo.RemoveRange(dataFileName, XYEFileInfo.Count - dataFileName);
            }
        }
    }
}
