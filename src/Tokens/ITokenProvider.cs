namespace Mimerex.AssetWebService.Tokens
{
    /// <summary>
    /// Create issues a token for a person, Validate throws on failure, and Invalidate revokes where
    /// supported.
    /// </summary>
    public interface ITokenProvider
    {
        string Create(int personId);

        /// <summary>
        /// Validates if token is not expired and is signed correctly
        /// </summary>
        /// <param name="token"></param>
        void Validate(string token);

        void Invalidate(string token);
    }
}
