using System.Security.Cryptography;
using System.Text;

namespace WelneDex
{
    public static class RandomGenerator
    {
        private const string Chars = "abcdefghijklmnopqrstuvwxyz0123456789";
        private static readonly RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();

        public static string GetRandomAlphaNumber(int length)
        {
            byte[] bytes = new byte[length];
            lock (Rng)
            {
                Rng.GetBytes(bytes);
            }

            StringBuilder sb = new StringBuilder(length);
            foreach (byte b in bytes)
                sb.Append(Chars[b % Chars.Length]);

            return sb.ToString();
        }
    }
}
