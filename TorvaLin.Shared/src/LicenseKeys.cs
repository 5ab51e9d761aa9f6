using System.Linq;

namespace TorvaLin.Shared
{
    /// <summary>
    /// Normalización de claves de licencia.
    /// </summary>
    public static class LicenseKeys
    {
        /// <summary>
        /// Sin blancos y en mayúsculas.
        /// </summary>
        public static string Normalize(string? s)
            => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
    }
}
