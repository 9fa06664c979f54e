namespace Pelrenia
{
    /// <summary>
    /// NaN marks an unset position.
    /// </summary>
    public class CarrierAlias
    {
        private CarrierAliasProfile? _profile;

        /// <summary>
        /// XRD data (positions) of carrier
        /// </summary>
        public double X { get; private set; }
        /// <summary>
        /// XRD data (positions) of carrier
        /// </summary>
        public double XL { get; private set; }
        /// <summary>
        /// Peak width (FWHM)
        /// </summary>
        public double Fwhm => _profile != null ? _profile.Fwhm : double.NaN;
        /// <summary>
        /// Peak height (I0)
        /// </summary>
        public double I0 => _profile != null ? _profile.I0 : double.NaN;

        public CarrierAlias()
        {
            X = double.NaN;
            XL = double.NaN;
        }

        public CarrierAlias(CarrierAliasProfile aliasProfile, double x)
        {
            X = x;
            XL = double.NaN;
            _profile = aliasProfile;
        }

        /// <summary>
        /// No profile is set here, so Fwhm and I0 stay NaN.
        /// </summary>
        public CarrierAlias(double x, double xl)
        {
            X = x;
            XL = xl;
        }

        public CarrierAlias(double x)
        {
            X = x;
            XL = double.NaN;
        }

        /// <summary>
        /// Peak width (FWHM)
        /// </summary>
        public void SetFwhm(double value)
        {
            // A new profile is created instead of changing the current one, so a profile shared
            // through SetCarrierAliasProfile is never altered. With no profile, I0 becomes 0, not
            // NaN.
            _profile = new CarrierAliasProfile(value, _profile != null ? _profile.I0 : 0);
        }
        /// <summary>
        /// Peak height (I0)
        /// </summary>
        public void SetI0(double value)
        {
            // Same rule as SetFwhm. A missing Fwhm becomes 0.
            _profile = new CarrierAliasProfile(_profile != null ? _profile.Fwhm : 0, value);
        }

        public void SetCarrierAliasProfile(CarrierAliasProfile value)
        {
            _profile = value;
        }

        /// <summary>
        /// XRD data (positions) of carrier
        /// </summary>
        public void SetX(double value)
        {
            X = value;
        }

        /// <summary>
        /// XRD data (positions) of carrier
        /// </summary>
        public void SetXL(double value)
        {
            XL = value;
        }
    }

    public class CarrierAliasProfile
    {
        /// <summary>
        /// Peak width (FWHM)
        /// </summary>
        public double Fwhm { get; private set; }
        /// <summary>
        /// Peak height (I0)
        /// </summary>
        public double I0 { get; private set; }

        public CarrierAliasProfile()
        {

        }

        public CarrierAliasProfile(double fwhm, double i0)
        {
            Fwhm = fwhm;
            I0 = i0;
        }

        /// <summary>
        /// Peak width (FWHM)
        /// </summary>
        public void SetFwhm(double fwhm)
        {
            Fwhm = fwhm;
        }
        /// <summary>
        /// Peak height (I0)
        /// </summary>
        public void SetI0(double i0)
        {
            I0 = i0;
        }
    }
}
