/*
 * An immutable record of one node error: the channel it goes to, its level, line, code, object
 * type and message.
 */
namespace Pelrenia.Math.Nodes;

public readonly struct NodeError(NodeErrorChannel channel , int level , int line , int code ,
                                 string objectType , string message)
{
   public readonly NodeErrorChannel Channel = channel;

   public readonly int Level = level;

   public readonly int Line = line;

   public readonly int Code = code;

   public readonly string ObjectType = objectType;

   public readonly string Message = message;
}
