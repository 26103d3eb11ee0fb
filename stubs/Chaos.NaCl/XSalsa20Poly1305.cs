// Stand-in for Chaos.NaCl's XSalsa20Poly1305 (not served by any registry here): the two calls the
// program makes, handed on to the served package NaCl.Net. Combined mode: tag first, then cipher.
namespace Chaos.NaCl
{
    public static class XSalsa20Poly1305
    {
        public static byte[] Encrypt(byte[] message, byte[] key, byte[] nonce)
        {
            using (var box = new global::NaCl.XSalsa20Poly1305(key))
            {
                var cipher = new byte[message.Length + global::NaCl.XSalsa20Poly1305.TagLength];
                box.Encrypt(cipher, 0, message, 0, message.Length, nonce, 0);
                return cipher;
            }
        }

        // Null when the cipher is too short or its tag does not verify under the key and nonce.
        public static byte[] TryDecrypt(byte[] cipher, byte[] key, byte[] nonce)
        {
            if (cipher == null || cipher.Length < global::NaCl.XSalsa20Poly1305.TagLength) return null;
            using (var box = new global::NaCl.XSalsa20Poly1305(key))
            {
                var message = new byte[cipher.Length - global::NaCl.XSalsa20Poly1305.TagLength];
                return box.TryDecrypt(message, 0, cipher, 0, cipher.Length, nonce, 0) ? message : null;
            }
        }
    }
}
