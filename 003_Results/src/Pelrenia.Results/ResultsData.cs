using System.Collections.Generic;
using BaseLibrary.Math;
using BaseLibrary.Numbers;
using BaseLibrary.Text;
using Pelrenia.Basic;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Results
{
    /// <summary>
    /// Represents the results obtained for one 'data' command in an input file analyzed with a .testcell extension
    /// A 'data3D' command in principle should not be any analysis; it only specifies how the 3D data is shown. 
    /// </summary>
    #nullable disable

    public class ResultsData : ResultsObjectsGeneral, IResults
    {
        public string Label { get; set; }

        public List<string> Files { get; set; }

        /// <summary>
        /// ResultsMain.TotalPoints adds this count over all experimentals, so it should hold the
        /// number of points of this data alone.
        /// </summary>
        public int Points { get; set; }

        // Variables data

        public List<ResultsObjectsGeneral> Functions { get; set; }

        public ResultsData() : base()
        {
        }

        /// <summary>
        /// Returns Label, which no constructor sets, so it can be null.
        /// </summary>
        public override string ToString() => Label;

    }
}
