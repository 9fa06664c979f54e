using System.Collections.Generic;
using BaseLibrary.Numbers;

namespace Pelrenia.Results
{
    /// <summary>
    /// Represents the results obtained fro one 'experimental' command in an input file analyzed with a .testcell extension
    /// </summary>
    #nullable disable

    public class ResultsExperimental : ResultsData, IResults
    {
        /// <summary>
        /// A factor comparing the weight of the residual serial correlation in the covariance of the
        /// parameters with its weight in the pure white-noise case.
        /// </summary>
        public double SerialFactor { get; set; } = double.NaN;

        /// <summary>
        /// Durbin-Watson statistic of the weighted differences.
        /// Near 2 if there is no serial correlation, between 0 and 2 if the serial correlation of adjacent
        /// points is positive and between 2 and 4 if it is negative.
        /// </summary>
        public double DurbinWatson { get; set; } = double.NaN;

        /// <summary>
        ///Empirical serial correlation of the weighted differences between adjacent points. 
        /// This is the sample first-order autocorrelation coefficient.
        /// It is the most direct indicator of residual serial correlation in the data. 
        /// Near +1 means the fit is drifting (large residual points tend to be followed by 
        /// large residual points of the same sign), 
        /// near -1 means the residual alternates sign from point to point, and near 0 means the
        /// residual points are independent. It is reported for every fit; for a series of measurements 
        /// at different conditions it is computed over the full list of points in the order they appear
        /// therefore it shows the overall trend as long as consecutive points are close in that order.
        /// 
        /// </summary>
        public double SerialRho { get; set; } = double.NaN;

        /// <summary>
        /// Radiations, Profiles, ASFUser and Phases are null until assigned, so create them before
        /// adding.
        /// </summary>
        public List<ResultsObjectsGeneral> Radiations { get; set; }

        public List<ResultsObjectsGeneral> Profiles { get; set; }

        public List<ResultsObjectsGeneral> ASFUser { get; set; }

        public List<ResultsPhase> Phases { get; set; }

        public NumberESD CrystallineArea { get; set; }

        public NumberESD BackgroundArea { get; set; }

        public NumberESD TheoreticalMassAttenuation { get; set; }

        public NumberESD TheoreticalDensity { get; set; }

        public NumberESD NonCrystallineAmount { get; set; }

        /// <summary>
        /// Set apart from the IsInternalStandard flags of the phases; nothing here keeps the two in
        /// agreement.
        /// </summary>
        public bool HasInternalStandard { get; set; }

        public string InternalStandardNote { get; set; }

        #region SerialPoints

        /// <summary>
        /// Number of points forming a series of measurements at consecutive
        /// conditions; 0 if the experimental does not form part of a series of
        /// measurements.
        /// </summary>
        public int SerialPoints { get; set; } = 0;

        /// <summary>
        /// Temperature at which the data has been measured, in K; null if there is no
        /// information about the measurement temperature. In an analysis of the temperature
        /// of the sample this is the value fitted for this pattern.
        /// </summary>
        public double? MeasurementTemperatureK { get; set; }

        /// <summary>
        /// Where the measurement temperature comes from.
        /// </summary>
        public MeasurementTemperatureSource MeasurementTemperatureSource { get; set; }

        /// <summary>
        /// Esd of the temperature of the sample, in K; NaN if it has not been optimized.
        /// </summary>
        public double MeasurementTemperatureEsd { get; set; } = double.NaN;

        /// <summary>
        /// Robust esd of the temperature of the sample, in K; NaN if the robust covariance
        /// has not been computed or this is not a free parameter.
        /// </summary>
        public double MeasurementTemperatureEsdCorrected { get; set; } = double.NaN;

        /// <summary>
        /// Temperature from the multi-temperature analysis decomposition, in K. 
        /// The value the keyword 'external' imposes, or the value from a previous decomposition; null if neither is given.
        /// </summary>
        public double? USystematic { get; set; }

        /// <summary>
        /// Esd of the temperature from the multi-temperature analysis decomposition, in K; NaN if it has not been refined.
        /// </summary>
        public double USystematicEsd { get; set; } = double.NaN;

        /// <summary>
        /// Robust esd of the temperature from the multi-temperature analysis decomposition, in K; NaN if the robust covariance has not been computed or this is not a free parameter.
        /// </summary>
        public double USystematicEsdCorrected { get; set; } = double.NaN;

        /// <summary>
        /// Public field with one element, while ResultsPhase declares one with two. The array can
        /// be replaced but not resized.
        /// </summary>
        public short[] index = new short[1];


        #endregion

        /// <summary>
        /// The constructor sets nothing here. The lists stay null, the serial statistics and esds
        /// start as NaN, and the temperatures start as null, so check NaN and null separately.
        /// </summary>
        public ResultsExperimental() : base()
        {
        }
    }
}
