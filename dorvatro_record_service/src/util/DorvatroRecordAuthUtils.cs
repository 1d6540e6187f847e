using System;
using System.Security.Cryptography;
using System.Text;

namespace com.milefen.dorvatro.util
{
    /// <summary>
    /// The licence check of the recording service (RecordController.authentication): the
    /// request carries a timestamp and a signature, the licence server's answer must be validated.
    /// </summary>
    public class DorvatroRecordAuthUtils
    {
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long GetNowTimestamp()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// A digest (SHA-256, lower-case hex) of the timestamp alone: no key takes part.
        /// </summary>
        public static string GetSignature(string timestamp)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(timestamp));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Validating the licence server's answer needs the vendor's key, and that key is not in
        /// this code: no answer can be validated, so none is accepted and the licence check stays
        /// in force (authentication answers 100016 for an answer the server marked OK).
        /// </summary>
        public static bool ResponseContentValidation(string timestamp, string signature, string content)
        {
            return false;
        }
    }
}
