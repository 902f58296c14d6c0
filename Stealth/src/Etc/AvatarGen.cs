using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Stealth.Etc
{
    /// <summary>
    /// Generates profile avatars from a hash string
    /// </summary>
    public static class AvatarGen
    {
        const int Cells = 5;
        const int CellSize = 20;

        /// <summary>
        /// Random hash string for a new avatar
        /// </summary>
        public static string GenerateHash()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        }

        /// <summary>
        /// A mirrored 5x5 pattern in one colour, both taken from the hash, so the same hash always
        /// gives the same picture.
        /// </summary>
        public static Bitmap GenerateAvatar(string hash)
        {
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(hash ?? string.Empty));
            var bitmap = new Bitmap(Cells * CellSize, Cells * CellSize);
            using var graphics = Graphics.FromImage(bitmap);
            using var brush = new SolidBrush(Color.FromArgb(bytes[0], bytes[1], bytes[2]));
            graphics.Clear(Color.WhiteSmoke);
            for (int y = 0; y < Cells; y++)
            {
                for (int x = 0; x < (Cells + 1) / 2; x++)
                {
                    if ((bytes[3 + y * 3 + x] & 1) == 0)
                    {
                        continue;
                    }
                    graphics.FillRectangle(brush, x * CellSize, y * CellSize, CellSize, CellSize);
                    graphics.FillRectangle(brush, (Cells - 1 - x) * CellSize, y * CellSize, CellSize, CellSize);
                }
            }
            return bitmap;
        }
    }
}
