using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RALRAREX {
    public class PasswordHelper {
        /// <summary>
        /// Generate a hash value out of plain text.
        /// </summary>
        /// <param name="plainText">
        /// Plain text to be hashed. The function does not check whether string
        /// parameter is null, which will cause an exception to be thrown; if
        /// cleartext value can be null, callers should check it and supply
        /// empty string instead.
        /// </param>
        /// <param name="hashValue">
        /// Hash values.
        /// </param>
        /// <returns>
        /// Error message, empty if no error.
        /// </returns>
        public static string ComputeHash(string plainText, out string hashValue) {
            return ComputeHash(plainText, hashAlgorithm: null, saltBytes: null, hashValue: out hashValue);
        }

        /// <summary>
        /// Generate a hash value out of plain text using specified hash value,
        /// and salt bytes.
        /// </summary>
        /// <param name="plainText">
        /// Plain text to be hashed. The function does not check whether string
        /// parameter is null, which will cause an exception to be thrown; if
        /// cleartext value can be null, callers should check it and supply
        /// empty string instead.
        /// </param>
        /// <param name="hashAlgorithm">
        /// If SHA384 value is specified, return SHA384 value.
        /// If SHA512 value is specified, return SHA512 value.
        /// For other values, return MD5 value.
        /// </param>
        /// <param name="saltBytes">
        /// Salt bytes. This parameter can be null, in which case a random salt
        /// value will be generated.
        /// </param>
        /// <param name="hashValue">
        /// Hash value indicated by the first param, with the salt appended.
        ///  </param>
        /// <returns>
        /// Error message, empty if no error.
        /// </returns>
        public static string ComputeHash(string plainText, string hashAlgorithm, byte[] saltBytes, out string hashValue) {
            string ms = "";
            hashValue = null;
            try {
                // If salt is not specified, generate it on the fly.
                const int minSaltSize = 16;
                const int maxSaltSize = 32;
                if (saltBytes == null) {
                    // Randomly generate salt.
                    var saltSize = minSaltSize;
                    saltBytes = new byte[new Random().Next(saltSize, maxSaltSize)];

                    new RNGCryptoServiceProvider().GetNonZeroBytes(saltBytes);
                }

                // Convert plain text into a byte array.
                var plainTextBytes = Encoding.UTF8.GetBytes(plainText);

                // Allocate array, which will hold plain text and salt.
                var plainTextWithSaltBytes = new byte[plainTextBytes.Length + saltBytes.Length];

                // Copy plain text bytes into resulting array.
                for (var i = 0; i < plainTextBytes.Length; i++) {
                    plainTextWithSaltBytes[i] = plainTextBytes[i];
                }

                // Append salt bytes to the resulting array.
                for (var i = 0; i < saltBytes.Length; i++) {
                    plainTextWithSaltBytes[plainTextBytes.Length + i] = saltBytes[i];
                }

                // Because we support multiple hashing algorithms, we must define
                // hash object as a common (abstract) base class. We will specify the
                // actual hashing algorithm class later during object creation.
                if (hashAlgorithm == null) {
                    hashAlgorithm = "";
                }

                HashAlgorithm hash;

                // Make sure hashing algorithm name is specified.
                switch (hashAlgorithm.ToUpper()) {
                    case "SHA384":
                        hash = new SHA384Managed();
                        break;

                    case "SHA512":
                        hash = new SHA512Managed();
                        break;

                    default:
                        hash = new MD5CryptoServiceProvider();
                        break;
                }

                // Compute hash value of our plain text with appended salt.
                var hashBytes = hash.ComputeHash(plainTextWithSaltBytes);

                // Create array which will hold hash and original salt bytes.
                var hashWithSaltBytes = new byte[hashBytes.Length + saltBytes.Length];

                // Copy hash bytes into resulting array.
                for (var i = 0; i < hashBytes.Length; i++) {
                    hashWithSaltBytes[i] = hashBytes[i];
                }

                // Append salt bytes to the result.
                for (var i = 0; i < saltBytes.Length; i++) {
                    hashWithSaltBytes[hashBytes.Length + i] = saltBytes[i];
                }

                // Convert result into a base64-encoded string.
                hashValue = Convert.ToBase64String(hashWithSaltBytes);
            }
            catch (Exception ex) {
                ms = ex.Message;
            }

            // Return the result.
            return ms;
        }

        /// <summary>
        /// Compare plain text with its hash value.
        /// </summary>
        /// <param name="plainText">
        /// Plain text to be verified against the specified hash value.
        /// </param>
        /// <param name="hashValue">
        /// Hash value
        /// </param>
        /// <param name="result">
        /// If computed hash matches the specified hash, the return value
        /// will be true. If hash values do not match, the function will return
        /// false.
        /// </param>
        /// <returns>
        /// Error message, empty if no error.
        /// </returns>
        public static string VerifyHash(string plainText, string hashValue, out bool result) {
            return VerifyHash(plainText, hashAlgorithm: null, hashValue: hashValue, result: out result);
        }

        /// <summary>
        /// Compare plain text with its hash value.
        /// </summary>
        /// <param name="plainText">
        /// Plain text to be verified against the specified hash value.
        /// </param>
        /// <param name="hashAlgorithm">
        /// Computed hash value will be compared with the hashValue param
        /// </param>
        /// <param name="hashValue">
        /// Hash value
        /// </param>
        /// <param name="result">
        /// If computed hash matches the specified hash, the return value
        /// will be true. If hash values do not match, the function will return
        /// false.
        /// </param>
        /// <returns>
        /// Error message, empty if no error.
        /// </returns>
        public static string VerifyHash(string plainText, string hashAlgorithm, string hashValue, out bool result) {
            result = false;
            string ms = "";
            // Convert base64-encoded hash value into a byte array.
            try {
                var hashWithSaltBytes = Convert.FromBase64String(hashValue);

                // We must know size of hash (without salt).
                int hashSizeInBits;

                // Make sure that hashing algorithm name is specified.

                if (hashAlgorithm == null) {
                    hashAlgorithm = "";
                }

                switch (hashAlgorithm.ToUpper()) {
                    case "SHA384":
                        hashSizeInBits = 384;
                        break;

                    case "SHA512":
                        hashSizeInBits = 512;
                        break;

                    default:
                        hashSizeInBits = 128; // 128 bits = 16 bytes
                        break;
                }
                var hashSizeInBytes = hashSizeInBits / 8;

                // Make sure that the specified hash value is long enough.
                if (hashWithSaltBytes.Length < hashSizeInBytes) {
                    return "Invalid hash size in bytes";
                }

                // Allocate array to hold original salt bytes retrieved from hash.
                var saltBytes = new byte[hashWithSaltBytes.Length - hashSizeInBytes];

                // Copy salt from the end of the hash to the new array.
                for (var i = 0; i < saltBytes.Length; i++) {
                    saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i];
                }

                // Compute a new hash string.
                ms = ComputeHash(plainText, hashAlgorithm, saltBytes, out var expectedHashString);
                if (ms.Length > 0) {
                    return ms;
                }

                // If the computed hash matches the specified hash,
                // the plain text value must be correct.
                result = hashValue == expectedHashString;
            }
            catch (Exception ex) {
                ms = ex.Message;
            }

            // Return the result.
            return ms;
        }
    }
}
