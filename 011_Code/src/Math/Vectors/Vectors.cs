/*
 * A point whose X and Y are expression Nodes. Assigning either coordinate runs that node's
 * ProcessDependence at once, so assigning null throws NullReferenceException. The xy field is a
 * separate Point that the setters do not update.
 */
using System;
using Pelrenia.Math.Nodes;

namespace Pelrenia.Math
{
    public class PointNode
    {
        private Node _x, _y;

        public Node X
        {
            get => _x;
            set
            {
                _x = value;
                _x.ProcessDependence();
            }
        }

        public Node Y
        {
            get => _y;
            set
            {
                _y = value;
                _y.ProcessDependence();
            }
        }
        public Point xy;
    }
}
