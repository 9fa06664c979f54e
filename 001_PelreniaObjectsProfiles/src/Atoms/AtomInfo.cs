/*
 * Stores one element's data: atomic number, symbol, weight, a PointNode and a Point (Fns and
 * FnsOld), two absorption values, and lists of ASFExpInfo and AbsExpInfo records. The
 * parameterless constructor goes through ClearAllData, while the other constructors set the
 * identity and create fresh, empty containers. Weight and the absorption values can be changed
 * afterwards through setters.
 */
using Pelrenia.Math;

namespace Pelrenia.Objects.Atoms
{
    public class AtomInfo
    {
        public int AtomicNumber { get; private set; }
        public string Symbol { get; private set; }
        public double Weight { get; private set; }

        public PointNode Fns { get; private set; }
        public Point FnsOld { get; private set; }

        public double Abs { get; private set; }
        public double AbsOld { get; private set; }


        public List<ASFExpInfo> ASFExpData { get; private set; }
        public List<AbsExpInfo> AbsExpInfos { get; private set; }


        /// <summary>
        /// True only when number, symbol and weight are at their defaults, Fns is null or has null
        /// X and Y and a null or zero xy, and ASFExpData is null or empty. Abs, AbsOld, FnsOld and
        /// AbsExpInfos are not checked.
        /// </summary>
        public bool IsClean
        {
            get
            {
                return AtomicNumber == 0 && Symbol ==null && Weight == 0d && 
                    (Fns == null || (Fns.X == null && Fns.Y == null && ((Fns.xy == null) || (Fns.xy.X == 0d && Fns.xy.Y == 0d)))) && 
                    (ASFExpData == null || ASFExpData.Count==0)
                    ;

            }
        }

        public AtomInfo()
        {
            ClearAllData();
        }

        public AtomInfo(int index, string symbol)
        {
            AtomicNumber = index;
            Symbol = symbol;
            Weight = 0d;
            Fns = new PointNode();
            FnsOld = new Point();
            Abs = 0d;
            AbsOld = 0d;
            ASFExpData = new List<ASFExpInfo>();
            AbsExpInfos = new List<AbsExpInfo>();
        }

        /// <summary>
        /// Abs and AbsOld are not assigned here and keep their default of 0.
        /// </summary>
        public AtomInfo(int index, string symbol, double weight)
        {
            AtomicNumber = index;
            Symbol = symbol;
            Weight = weight;
            Fns = new PointNode();
            FnsOld = new Point();
            ASFExpData = new List<ASFExpInfo>();
            AbsExpInfos = new List<AbsExpInfo>();
        }


        /// <summary>
        /// Assigns only when the value differs. Either way the stored weight ends equal to the
        /// argument.
        /// </summary>
        public void SetWeight(double weight)
        {
            if(Weight != weight)
            {
                Weight = weight;
            }
        }


        public void ClearAllData()
        {
            AtomicNumber = 0;
            Symbol = null;
            Weight = 0d;
            Fns = new PointNode();
            FnsOld = new Point();
            Abs = 0d;
            AbsOld = 0d;
            // Existing lists are cleared in place rather than replaced, so any code holding the
            // same list instances also sees them emptied.
            if(ASFExpData != null)
            {
                ASFExpData.Clear();
            }
            else
            {
                ASFExpData = new List<ASFExpInfo>();
            }
            if (AbsExpInfos != null)
            {
                AbsExpInfos.Clear();
            }
            else
            {
                AbsExpInfos = new List<AbsExpInfo>();
            }
        }

        public void SetAbs(double abs)
        {
            Abs = abs;
        }

        public void SetAbsOld(double abs)
        {
            AbsOld = abs;
        }

    }
}
