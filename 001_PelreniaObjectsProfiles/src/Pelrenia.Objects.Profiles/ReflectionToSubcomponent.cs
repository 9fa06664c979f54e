/*
 * Links one reflection, given by its HKL indices, L0 and Sigma0, to a profile and to its list of
 * equivalent reflections. Only the full constructor sets Profile and copies the equivalents; the
 * others leave Profile null until SetProfile is called, and the list empty.
 */
namespace Pelrenia.Objects.Profiles
{
    public class ReflectionToSubcomponent
    {
        public int[] HKL { get; }
        public int L0 { get; }
        public int Sigma0 { get; }

        public int Mult
        {
            // Until SetMult is called, multiplicity is the current count of equivalent
            // reflections; after that the stored value wins even if the list changes.
            get => _mult ?? EquivalentReflections.Count;
        }

        public void SetMult(int value)
        {
            _mult = value;
        }
        private int? _mult;

        public ProfileBase Profile { get; private set; }
        public System.Collections.Generic.IList<int[]> EquivalentReflections { get; } = new System.Collections.Generic.List<int[]>();

        public ReflectionToSubcomponent(int[] hkl, int l0, int sigma0, ProfileBase profileBase, int[][] EquivalentReflections)
        {
            HKL = hkl;
            L0 = l0;
            Sigma0 = sigma0;
            Profile = profileBase;
            if (EquivalentReflections != null)
                foreach (var reflection in EquivalentReflections)
                    this.EquivalentReflections.Add(reflection);
        }

        public ReflectionToSubcomponent(int[] hkl, int l0, int sigma0)
        {
            HKL = hkl;
            L0 = l0;
            Sigma0 = sigma0;
        }

        public ReflectionToSubcomponent(int[] hkl)
        {
            HKL = hkl; 
        }

        internal void SetProfile(ProfileBase profile) => Profile = profile;
    }
}
