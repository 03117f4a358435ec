namespace FidoManager.Extensions
{
    /// <summary>
    /// Extension forms of the Utility helpers.
    /// </summary>
    public static class ByteArrayExtensions
    {
        public static string ToBase64UrlString(this byte[] bytes)
        {
            return Utility.ToBase64UrlString(bytes);
        }
    }
}
