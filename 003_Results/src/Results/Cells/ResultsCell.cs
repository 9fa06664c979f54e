/*
 * Gathers the refined results of one crystal cell as a single object. It holds the space-group
 * names and number, the Laue class and the lattice. It holds the six cell parameters, volume and
 * density as NumberESD values. It keeps lists of atoms, voids, bond distances and angles, rigid
 * bodies, site valences, element shares and symmetry operations, plus thermal data. Every list
 * starts empty rather than null, so callers can add to it or enumerate it at once, but each setter
 * takes any replacement list.
 */
using System;
using System.Collections.Generic;
using BaseLibrary.Numbers;

namespace Pelrenia.Results
{
    public class ResultsCell : ResultsObjectsGeneral, IResults
    {
        private string _sghm;
        private string _sghall;
        private int _sgnum;
        private string _laue;
        private string _lattice;

        private NumberESD a, b, c;
        private NumberESD alpha, beta, gama;
        private NumberESD volume, density;

        public string SGHM
        {
            // Only the first character is upper-cased and the rest lower-cased on read, e.g.
            // stored "P 21/C" reads "P 21/c". Null or empty reads as an empty string. The stored
            // text itself stays unchanged.
            get { return string.IsNullOrEmpty(_sghm) ? String.Empty : _sghm[0].ToString().ToUpperInvariant() + _sghm.Substring(1).ToLowerInvariant(); }
            set { _sghm = value; }
        }
        public string SGHall { get { return _sghall; } set { _sghall = value; } }
        public int SGNum { get { return _sgnum; } set { _sgnum = value; } }
        public string Laue { get { return _laue; } set { _laue = value; } }
        public string Lattice { get { return _lattice; } set { _lattice = value; } }


        public NumberESD A { get { return a; } set { a = value; } }
        public NumberESD B { get { return b; } set { b = value; } }
        public NumberESD C { get { return c; } set { c = value; } }
        public NumberESD Alpha { get { return alpha; } set { alpha = value; } }
        public NumberESD Beta { get { return beta; } set { beta = value; } }
        public NumberESD Gamma { get { return gama; } set { gama = value; } }
        public NumberESD Volume { get { return volume; } set { volume = value; } }
        public NumberESD Density { get { return density; } set { density = value; } }

        /// <summary>
        /// Atoms, bond distances and angles are backed by fields, and the other lists are
        /// auto-properties. Callers see the same behaviour from both.
        /// </summary>
        private List<ResultsAtom> atoms = new List<ResultsAtom>();
        private List<ResultsBondDistance> bondDistances = new List<ResultsBondDistance>();
        private List<ResultsBondAngle> bondAngles = new List<ResultsBondAngle>();
        public List<ResultsAtom> Atoms { get { return atoms; } set { atoms = value; } }
        /// <summary>
        /// Voids reuse ResultsAtom for each entry.
        /// </summary>
        public List<ResultsAtom> Voids { get; set; } = new List<ResultsAtom>();
        public List<ResultsBondDistance> BondDistances { get { return bondDistances; } set { bondDistances = value; } }
        public List<ResultsBondAngle> BondAngles { get { return bondAngles; } set { bondAngles = value; } }
        public List<ResultsRigidBody> RigidBodies { get; set; } = new List<ResultsRigidBody>();
        public List<ResultsSiteValence> SiteValences { get; set; } = new List<ResultsSiteValence>();
        /// <summary>
        /// NaN until assigned, so a missing index differs from a real zero.
        /// </summary>
        public double GlobalInstabilityIndex { get; set; } = double.NaN;
        public List<string> SymmetryOperations { get; set; } = new List<string>();
        public string SymmetryOperationsWarning { get; set; }
        public List<ResultsElementShare> ElementShares { get; set; } = new List<ResultsElementShare>();
        public ResultsThermalInput ThermalInput { get; set; }
        public ResultsThermalAnalysis Thermal { get; set; }
        public ResultsThermalRestraint ThermalRestraint { get; set; }

    }
}
