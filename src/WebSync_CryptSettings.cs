/*
 * Protects a string with the Windows data protection API (ProtectedData) in CurrentUser scope, and
 * stores the result as text made of decimal byte values, each followed by '|'. For example, bytes
 * {1, 200} become "1|200|". Unprotect parses that form back into bytes and decrypts them. Both
 * methods trace any error and return an empty string.
 */
namespace Evvinor.Plugin.SyncProviderLib
{
    using System.Security.Cryptography;
    using System;
    using System.Diagnostics;
    using System.Text;

    /// <summary>
    /// Encode/Decode for AuthToken and AuthTokenSecret
    /// </summary>
    /// <see cref="http://msdn.microsoft.com/ko-kr/library/system.security.cryptography.protecteddata%28v=vs.110%29.aspx"/>
    /// <see cref="http://msdn.microsoft.com/ko-kr/library/system.security.cryptography.protecteddatascope%28v=vs.110%29.aspx"/>
    public class WebSync_CryptSettings
    {
        /// <summary>
        /// The same entropy array must be passed to Protect and Unprotect, or decryption fails.
        /// </summary>
        private static byte[] s_aditionalEntropy = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        public static string Protect(string originalData)
        {
            try
            {
                byte[] input = Encoding.UTF8.GetBytes(originalData);

                byte[] encryptedData = ProtectedData.Protect(input, s_aditionalEntropy,
                      DataProtectionScope.CurrentUser);

                string strResult = "";
                // Each ciphertext byte is written in decimal with a '|' after it, so the text
                // always ends with '|'.
                foreach (byte b in encryptedData)
                {
                    string transByte = string.Format("{0}|", b);
                    strResult += transByte;
                }

                return strResult;
            }
            catch (CryptographicException e)
            {
                Trace.WriteLine("Data was not encrypted. An error occurred.");
                Trace.WriteLine(e.ToString());
                return string.Empty;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                return string.Empty;
            }
        }

        public static string Unprotect(string encryptData)
        {
            try
            {
                byte[] input = null;
                
                // Text with no '|' is read as one byte per character, keeping the low 8 bits of
                // each char.
                int separatorIndex = encryptData.IndexOf("|");
                if( separatorIndex == -1 )
                {
                    char[] transform = encryptData.ToCharArray();
                    input = new byte[transform.Length];

                    int i = 0;
                    foreach (char ch in transform)
                    {
                        byte b = (byte)ch;
                        input[i++] = b;
                    }
                }
                else
                {
                    // The byte count is the number of separators: "1|200|" has length 6 and 4
                    // characters without '|', giving 2 bytes.
                    int originCount = encryptData.Length;

                    // calculate length of strings
                    int packedCount = encryptData.Replace("|", "").Length;
                    if (originCount - packedCount <= 0)
                    {
                       return string.Empty;
                    }

                    // transform string for unprotect
                    input = new byte[originCount - packedCount];

                    int k = 0;
                    // Each pass strips one "value|" from the front, and text after the last '|' is
                    // ignored. A token that does not parse is skipped and leaves a zero at the end
                    // of the array.
                    while (separatorIndex > -1)
                    {
                        separatorIndex = encryptData.IndexOf("|");
                        if (separatorIndex == -1)
                            break;

                        string value = encryptData.Substring(0, separatorIndex);
                        int byteValue = 0;
                        if (int.TryParse(value, out byteValue) == true)
                        {
                            input[k++] = (byte)(byteValue);
                        }
                        encryptData = encryptData.Remove(0, separatorIndex + 1);
                    }   
                }

                if (input == null) return string.Empty;

                // CurrentUser scope means only the same Windows user can decrypt. A different user
                // or altered bytes throws CryptographicException, which is caught below.
                byte[] decryptedData = ProtectedData.Unprotect(input, s_aditionalEntropy,
                     DataProtectionScope.CurrentUser);

                // Decoded as UTF-8 to match the encoding used in Protect.
                return Encoding.UTF8.GetString(decryptedData);
            }
            catch (CryptographicException e)
            {
                Trace.WriteLine("Data was not decrypted. An error occurred.");
                Trace.WriteLine(e.ToString());
                return string.Empty;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
                return string.Empty;
            }
        }
    }
}
