namespace Pelrenia
{
    public class CarrierToCalcule
    {
        // Information carries to be calculated the scattering vector
        public Point XMin;
        public Point XMax;
        public Point YMin;
        public Point YMax;
        public double[] Steps { get; set; } // Step between (x,y,z)
        public double StepCN { get; set; } // Step between (x,y,z)
        public double Lambda { get; set; }
        public double dMin { get; set; } // minimum value
        public double dMax { get; set; } // maximum value
        // Graphic values to be transformed into mesh
        public double[][] X;
        public double[][] Y;
        public double[][] E;

        /// <summary>
        /// Every bound starts as NaN, not null, so alias arrays resolve to NaN pairs until the
        /// bounds are filled.
        /// </summary>
        public CarrierToCalcule()
        {
            XMin = new Point();
            XMax = new Point();
            YMin = new Point();
            YMax = new Point();
            XMin.X = double.NaN;
            XMin.Y = double.NaN;
            XMax.X = double.NaN;
            XMax.Y = double.NaN;
            YMin.X = double.NaN;
            YMin.Y = double.NaN;
            YMax.X = double.NaN;
            YMax.Y = double.NaN;
        }
    }
}
