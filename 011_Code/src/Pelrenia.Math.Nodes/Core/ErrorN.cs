/*
 * Channels for node errors: global or tied to a node; Line is an alias for Global.
 */
namespace Pelrenia.Math.Nodes
{
    public enum NodeErrorChannel : byte { Global, NodeAssociated, Line = Global }
}
