using System.Linq;
using System.Text.RegularExpressions;

namespace TorvaLin.Shared
{
    /// <summary>
    /// El @usuario del técnico: se valida por sí solo y en el nombre de archivo de un paquete,
    /// donde una identidad inválida no se acepta.
    /// </summary>
    public static partial class Usernames
    {
        /// <summary>
        /// Keep these in step with the {2,19} repeat in InFileName: 1 leading character plus 2 to
        /// 19 more gives 3 to 20.
        /// </summary>
        public const int MinLength = 3;
        public const int MaxLength = 20;

        /// <summary>Forma de un @usuario: empieza por letra o número; letras a-z, números, _ y punto.</summary>
        [GeneratedRegex(@"^[a-z0-9][a-z0-9_.]*$")]
        private static partial Regex Allowed();

        /// <summary>Identidades que no puede llevar nadie (comparación exacta, en minúsculas).</summary>
        private static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
        {
            "admin", "administrador", "root", "soporte", "support", "panda", "torvalin",
            "dralavik", "sistema", "system", "servidor", "server", "tecnico", "technician",
        };

        /// <summary>Quita blancos y la @ inicial, en minúsculas.</summary>
        public static string Normalize(string? s)
            => (s ?? "").Trim().TrimStart('@').Trim().ToLowerInvariant();

        /// <summary>Null si vale; si no, el porqué para enseñárselo al técnico.</summary>
        public static string? Validate(string normalized)
        {
            // Every check expects already-normalized input; raw text with a leading @ or capitals
            // fails the pattern check.
            if (normalized.Length < MinLength)
                return $"El @usuario debe tener al menos {MinLength} caracteres.";
            if (normalized.Length > MaxLength)
                return $"El @usuario no puede tener más de {MaxLength} caracteres.";
            // Length is checked before the pattern so the message names the length rule first.
            if (!Allowed().IsMatch(normalized))
                return "Usa solo letras (a-z), números, guion bajo o punto, empezando por letra o número.";
            if (Reserved.Contains(normalized))
                return "Ese @usuario está reservado.";
            return null;
        }

        /// <summary>"normalizado" -> "@normalizado", para mostrar.</summary>
        public static string Display(string normalized) => "@" + normalized;

        /// <summary>Va al FINAL del nombre de archivo (antes de la extensión .exe).</summary>
        [GeneratedRegex(@"_@([a-z0-9][a-z0-9_.]{2,19})(?:\s*\(\d+\))?\.exe$",
                        RegexOptions.IgnoreCase)]
        private static partial Regex InFileName();

        /// <summary>El @usuario en el nombre de un paquete, o null si no trae.</summary>
        public static string? FromFileName(string? path)
        {
            var match = InFileName().Match(Path.GetFileName(path ?? ""));
            if (!match.Success) return null;
            var normalized = Normalize(match.Groups[1].Value);
            // The regex accepts uppercase, so the name is lowered and then run through every rule
            // again, including the reserved list; a reserved or otherwise invalid name returns
            // null, the same as having no name.
            return Validate(normalized) is null ? normalized : null;
        }
    }
}
