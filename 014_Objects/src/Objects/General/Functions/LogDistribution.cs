/*
 * Adds BaseLibrary's LogDistribution, evaluated at each grid point, to the calculated values.
 * PreCalcule turns the two decimal parameters into mu and sigma. It uses them directly, or through
 * LogDistributionMuSigma when the mean_standarddeviation property is set. CalculeYc reads mu and
 * sigma, so PreCalcule must run first.
 */
using Pelrenia.Enumerators;
using Pelrenia.Math;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Objects.Functions
{
    public class LogDistribution : FunctionBase
    {
        private static readonly PropertyType[][] _parametersType =
            [
                [PropertyType.Decimal, PropertyType.Decimal]
            ];
        protected override PropertyType[][] ParametersType => _parametersType;

        private static string[][] _parameterIdentifier =
            [
                ["meanlog", "sdlog"],
            ];
        protected override string[][] ParametersIdentifier => _parameterIdentifier;

        /// <summary>
        /// sdlog, the second parameter, has a lower bound of 0.
        /// </summary>
        private static (int, object, bool)[][] _parameterMin =
            [
                [(1, 0d, false)],
            ];
        protected override (int, object, bool)[][] ParameterMin => _parameterMin;

        private double mu, sigma;

        private static readonly PropertyType[] propertiesTypes = [PropertyType.Boolean];
        protected override PropertyType[] PropertiesType => propertiesTypes;

        private static readonly string[] propertiesNames = ["mean_standarddeviation"];
        protected override string[] PropertyNames => propertiesNames;

        private static (int, object)[] _propertyDefault = [(0, false)];
        protected override (int, object)[] PropertyDefault => _propertyDefault;

        /// <summary>
        /// Backed by the first property, which defaults to false.
        /// </summary>
        private bool MeanStandardDeviation { get => Properties[0].ValueBoolean; set => Properties[0].SetDefault(value); }

        public LogDistribution(ObjectFields fields) : base(fields) { }

        public override void PreCalcule(CarrierToCalcule carrierCalc, CarrierReflection carrierReflec)
        {
            base.PreCalcule(carrierCalc, carrierReflec);

            // When set, the two parameters are read as a mean and a standard deviation and
            // converted to mu and sigma. Otherwise they are taken as mu and sigma as they stand.
            if (MeanStandardDeviation)
            {
                (mu, sigma) = BaseLibrary.Math.Functions.LogDistributionMuSigma(dNodes[0], dNodes[1]);
                return;
            }

            mu = dNodes[0];
            sigma = dNodes[1];
        }

        public override void CalculeYc(double[][] Yc, CarrierToCalcule carrierCalc, CarrierReflection carrierRef)
        {
            if (pools.IsCancel || dNodes == null || dNodes.Length == 0) return;

            for (int i = 0; i < carrierCalc.X.Length; i++)
            {
                for (int j = 0; j < carrierCalc.X[i].Length; j++)
                {
                    // A point at x = 0 is skipped and gets nothing added.
                    if (carrierCalc.X[i][j] == 0) continue;

                    Yc[i][j] += BaseLibrary.Math.Functions.LogDistribution(mu, sigma, carrierCalc.X[i][j]);
                }
            }
        }
    }
}
