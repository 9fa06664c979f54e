namespace Pelrenia
{
    using Pelrenia.Math.Nodes;
    using Pelrenia.Objects;

    /// <summary>
    /// Read Pelrenia syntax.
    /// </summary>
    internal class Reader
    {
        /// <summary>
        /// Items used by Pelrenia processing.
        /// </summary>
        private readonly IPools pools;

        /// <summary>
        /// A string with implicit variables.
        /// </summary>
        private string pelreniaTextImplicitVariables;

        /// <summary>
        /// Tokens.
        /// </summary>
        private readonly PoolPelreniaToken pelreniaToken = new();

        private List<int> lines = [];

        /// <summary>
        /// Instantiates a new instance of <see cref="Reader"/> class.
        /// </summary>
        /// <param name="_pools"></param>
        public Reader(IPools _pools) => pools = _pools;

        /// <summary>
        /// Returns the result of variables transformation.
        /// </summary>
        public string GetPelreniaImplicitVariables() => pelreniaTextImplicitVariables;

        /// <summary>
        /// Returns the tokens.
        /// </summary>
        public PoolPelreniaToken GetPelreniaToken() => pelreniaToken;

        /// <summary>
        /// Clears.
        /// </summary>
        public void Clear()
        {
            pelreniaToken.Clear();
            lines.Clear();
            pelreniaTextImplicitVariables = null;
        }

        /// <summary>
        /// Read an Pelrenia syntax text.
        /// </summary>
        /// <param name="sin"></param>
        public void Read(string sin)
        {
            // A cancelled run returns silently, without logging an error and leaving earlier
            // tokens in place.
            if (pools.IsCancel)
                return;

            // Empty or whitespace-only text logs error 310 and leaves the tokens and lines of the
            // previous read untouched.
            if (string.IsNullOrWhiteSpace(sin))
            {
                pools.ErrorsWrite(0, 310, "Interpreter", "");
                return;
            }

            lines.Clear();
            // The transformed text is kept for GetPelreniaImplicitVariables, and every later step
            // works on it rather than on the raw input.
            pelreniaTextImplicitVariables = pools.PelreniaTextServices.TransformVariableImplicit(sin, pools.Lines);

            // transform text to array of string and comments.
            sin = pelreniaTextImplicitVariables[..];
            // The line list is replaced, not refilled, and handed to the pools so errors can be
            // mapped to lines of the transformed text.
            lines = Methods.GetLineList(sin);
            pools.SetLines(lines);

            // get tokens
            List<VariableFields> tokenVariableExplicit = pools.PelreniaTextServices.ReadVariableExplicit(sin, pools);
            List<VariableFields> tokenVariableImplicit = pools.PelreniaTextServices.ReadVariableImplicit(sin, pools);

            pelreniaToken.SetTokenVariables(tokenVariableExplicit, tokenVariableImplicit);

            // get objects
            List<ObjectFields> pelrenia = pools.PelreniaTextServices.GetObjects(ref sin, pools);

            pelreniaToken.SetTokenObjects(pelrenia);
        }
    }
}
