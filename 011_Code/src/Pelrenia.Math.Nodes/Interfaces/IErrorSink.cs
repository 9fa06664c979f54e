namespace Pelrenia.Math.Nodes
{
    /// <summary>
    /// Receives errors raised by nodes in a run without exposing the application error repository.
    /// </summary>
    public interface IErrorSink
    {
        void ErrorsWrite(int line, int code, string objectType, string MessageObject);
        /// <summary>
        /// isFromOtherList is optional, and omitting it passes false.
        /// </summary>
        bool AddErrorNode(int levelTerminal, int line, int code, string objectType, string objectMessage, IReadOnlyList<Node> nodes, bool isFromOtherList = false);
        /// <summary>
        /// Single-node form, which has no isFromOtherList flag.
        /// </summary>
        bool AddErrorNode(int levelTerminal, int line, int code, string objectType, string objectMessage, Node node);
    }
}
