/*
 * Gives the rigid-body pose struct nested in Cell value equality over its three array fields, plus
 * a deconstructor that yields its rotation, shift and distortion arrays.
 */
using Pelrenia.Objects;
using Pelrenia.Objects.ObjectsBase;
using System;
using System.Collections.Generic;

namespace Pelrenia.Objects.Crystallography
{
    /// <summary>
    /// Represents a full unit cell, including lattice, atoms, space group,
    /// reflections and cached ADP census information.
    /// </summary>
    public partial class Cell : ObjectBase
    {
        private readonly partial struct RigidBodyPose : IEquatable<RigidBodyPose>
        {
            /// <summary>
            /// Combines the three array hashes by multiply-and-add with a fixed negative
            /// multiplier. The default array comparer hashes by reference, so separate arrays with
            /// equal contents usually hash differently.
            /// </summary>
            public override int GetHashCode() => (((EqualityComparer<double[]>.Default.GetHashCode(ng) * -1521134295) + EqualityComparer<double[]>.Default.GetHashCode(nh)) * -1521134295) + EqualityComparer<double[]>.Default.GetHashCode(ni);

            /// <summary>
            /// Any object that is not a RigidBodyPose, including null, compares unequal.
            /// </summary>
            public override bool Equals(object obj) => obj is RigidBodyPose && Equals((RigidBodyPose)obj);

            /// <summary>
            /// Equality holds only when ng, nh and ni are each the same array instance as in the
            /// other pose, or both are null, because the default comparer does not compare
            /// elements.
            /// </summary>
            public bool Equals(RigidBodyPose other) => EqualityComparer<double[]>.Default.Equals(ng, other.ng) &&
                                                         EqualityComparer<double[]>.Default.Equals(nh, other.nh) &&
                                                         EqualityComparer<double[]>.Default.Equals(ni, other.ni)
                ;

            public void Deconstruct(out double[] Rotation, out double[] Shift, out double[] Distortion)
            {
                Rotation = this.Rotation;
                Shift = this.Shift;
                Distortion = this.Distortion;
            }
        }
    }
}
