/*
 * Checks that a byte array was signed with the private half of the embedded RSA key, using SHA-256
 * and PKCS#1 v1.5 padding; Dogrula builds a fresh RSACng instance from the Base64 modulus and
 * exponent on each call and returns only a true or false result.
 */
using System;
using System.Security.Cryptography;

// Yama deposunun imza doğrulaması: açık anahtar programın içine gömülüdür.
namespace NormeTo
{
    internal static class Imza
    {
        // Anahtar: RSA 3072, imza RSA/SHA-256 PKCS#1 v1.5:
        private const string Modulus = "kfEBDzNrgQTZ/Q9Vk9I5VB0nkwjRgXH5xm3PQVIbEprcbyc/mlclktd4grBkLq5QDF0EBAhfdkf7LfvDenJpePoW5SqiTfLGFn7mXi3K5vTTgLl+w+4oB/tEt8O0lMAXtBUZSGaQx6foAQudS/CRpCc8tFTk+mpr5p9AcbLdCi3jGH/8gHXiS+BT+D6/dxTqcBZCzp/tL3ABFmAtnPlhX8k0FcOdoP3PFW0y24eYaCbW3Q1Z8JvdY+OJcBotMNDrKF5zjz2rKzr5aW3LkgFnUrAH+vExaazpO3LCsbUNk9cErT5bUO06Wst5e1N8mBwZnp/BVN1C7xtBvD+lsTy7+jSF91R3jrGyI2d5U1KIO57oD9JtdEbBJcAULJvTOBRah9lioBMuqS3T32zF2nnQfSBr9rPAEPVg2HwIjDPdRXMSBEwGbarIMJO6/OrKBCMAgaYuCc4onyR+0KuPetBa3qotMyFfVQrOnP/Kbsdyf/dstciwTd1jhd4w8rgrE90V";
        private const string Exponent = "AQAB";
        public static bool Dogrula(byte[] veri, byte[] imza)
        {
            // A 3072-bit key yields 384-byte signatures, so any other length, or a null argument,
            // is rejected before the key is loaded.
            if (veri == null || imza == null || imza.Length != 384) return false; // 3072 bit
            using (RSACng rsa = new RSACng())
            {
                rsa.ImportParameters(new RSAParameters {
                    Modulus = Convert.FromBase64String(Modulus),
                    Exponent = Convert.FromBase64String(Exponent),
                });
                return rsa.VerifyData(veri, imza,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }
}
