namespace Pelrenia.Crystallography
{
    /// <summary>
    /// Tracks the anisotropic-displacement identifiers a writer has already used.
    /// </summary>
    /// <remarks>
    /// The first claimant of a sanitized identifier keeps its candidate; a later one is
    /// renumbered with a numeric suffix.
    /// </remarks>
    public sealed class UanisIdentifierRegistry
    {
        private readonly HashSet<string> taken = new(StringComparer.Ordinal);

        /// <summary>
        /// Reserves the first free form of an identifier and returns it.
        /// </summary>
        /// <remarks>
        /// If the sanitized identifier is unclaimed, the candidate itself is returned. Otherwise
        /// the sanitized identifier gets a decimal suffix <c>_2</c>, <c>_3</c>, … counting up until
        /// the suffixed form is unclaimed.
        /// </remarks>
        public string Reserve(string candidate)
        {
            // Collisions are judged on the sanitized form, so candidates that sanitize alike
            // collide even if they differ as given. The first claimant keeps its own spelling.
            string baseId = UanisServices.Sanitize(candidate);

            if (this.taken.Add(baseId))
                return candidate;

            int chosen = 2;

            while (true)
            {
                // Suffixes are built on the sanitized form and are reserved themselves. A later
                // candidate that sanitizes to, say, X_2 is therefore renumbered too.
                string n = baseId + "_" + chosen.ToString();

                if (this.taken.Add(n))
                    return n;

                ++chosen;
            }
        }
    }
}
