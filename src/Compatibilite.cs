using System.Security.Cryptography;

namespace SuiviSATD;

/// <summary>
/// Membres de .NET 8 dont les sources se servent et que net48 n'a pas : ils font ici le même travail.
/// </summary>
internal static class ApplicationConfiguration
{
    /// <summary>Ce qu'émet le générateur Windows Forms de .NET 8.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

internal static class Compatibilite
{
    extension(Rfc2898DeriveBytes)
    {
        /// <summary>PBKDF2 : mêmes octets que Rfc2898DeriveBytes.Pbkdf2 de .NET 8.</summary>
        public static byte[] Pbkdf2(string password, byte[] salt, int iterations,
            HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var derivation = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return derivation.GetBytes(outputLength);
        }
    }

    extension(TextBox box)
    {
        /// <summary>
        /// Texte d'aide en gris dans la zone vide : une étiquette posée dans la zone, masquée dès
        /// qu'elle contient du texte ; le Text de la zone n'est jamais modifié.
        /// </summary>
        public string PlaceholderText
        {
            set
            {
                var indice = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Location = new Point(1, 1), Text = value };
                indice.Click += (_, _) => box.Focus();
                box.TextChanged += (_, _) => indice.Visible = box.TextLength == 0;
                indice.Visible = box.TextLength == 0;
                box.Controls.Add(indice);
            }
        }
    }
}
