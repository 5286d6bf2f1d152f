/*
 * Encrypt turns text into UTF-8 bytes, XORs them with the repeating key and Base64-encodes the
 * result. Decrypt runs the same steps in reverse order; because XOR is its own inverse, one Apply
 * serves both directions.
 */
using System;
using System.Text;

namespace Fluency.Enterprise {
    public static class Fluencyx32 {
        private static readonly byte[] _key = Encoding.ASCII.GetBytes("Fluencyx32");

        public static string Encrypt(string text) {
            return Convert.ToBase64String(Apply(Encoding.UTF8.GetBytes(text)));
        }

        public static string Decrypt(string text) {
            return Encoding.UTF8.GetString(Apply(Convert.FromBase64String(text)));
        }

        private static byte[] Apply(byte[] data) {
            // Changes the array in place. The key index wraps with i % _key.Length, so byte 10
            // uses key byte 0 again.
            for (int i = 0; i < data.Length; i++)
                data[i] ^= _key[i % _key.Length];
            return data;
        }
    }
}
