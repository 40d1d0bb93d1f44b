/*
 * Creates a secret of 40 random bytes from the cryptographic generator and Base64-encodes it. 40
 * bytes always give a 56-character string, ending in "==" padding.
 */
using System;
using System.Security.Cryptography;

namespace InstallTools.ActionDescriptions
{
    public class SecretSessionKeyGenerator
    {
        public static string generateKey()
        {
            return new SecretSessionKeyGenerator().generate();
        }
        internal String generate()
        {

            byte[] buffer = new byte[40];

            new RNGCryptoServiceProvider().GetBytes(buffer);

            return Convert.ToBase64String(buffer);
        }
    }
}
