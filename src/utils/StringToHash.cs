using System;
using System.Security.Cryptography;
using System.Text;

namespace talratec.rdaa.utils
{
    public class StringToHash
    {
        /// <summary>
        /// Lowercase hex of a 16-byte SHAKE128 of the UTF-8 text.
        /// </summary>
        public string shake128(string text)
        {
            return Convert.ToHexString(Shake128.HashData(Encoding.UTF8.GetBytes(text), 16)).ToLowerInvariant();
        }
    }
}
