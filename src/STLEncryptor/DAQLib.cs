/*
 * Encrypts a file with Rijndael in CBC mode and reverses it, carrying the original file extension
 * inside the ciphertext. Encrypt copies the plaintext to a temp file, appends a CRLF and the
 * extension, encrypts that copy into the output and deletes it. Decrypt decrypts into the given
 * path, reads the trailing extension back, truncates it off and renames the file to use it. Both
 * methods derive the key and IV from the same static fields, so a file decrypts only while those
 * fields match the ones used to encrypt it. Failures are written to the console and returned as
 * false or an empty string.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Security.Cryptography;
using System.IO;
using System.Linq;

namespace STLEncryptor
{
    public class DAQLib
    {
        /// <summary>
        /// Passphrase and salt feed PasswordDeriveBytes in both methods, so changing either stops
        /// earlier files from decrypting.
        /// </summary>
        private static string passPhrase = "<PASS_PHRASE>";        // Can be any string
        private static string saltValue = "<SALT_VALUE>";          // Can be any string
        private static string hashAlgorithm = "SHA1";           // can be "MD5"
        private static int passwordIterations = 2;              // can be any number
        /// <summary>
        /// Its ASCII bytes are used directly as the CBC IV by both methods.
        /// </summary>
        private static string initVector = "IV_PLACEHOLDER16";  // must be 16 bytes
        /// <summary>
        /// Key length in bits; keySize / 8 = 256 / 8 = 32 bytes are requested from
        /// PasswordDeriveBytes.
        /// </summary>
        private static int keySize = 256;                       // can be 192 or 128

        /// <summary>
        /// fileNameDecrypted is the plaintext input and fileNameEncrypted is the output.
        /// </summary>
        public static Boolean Encrypt(string fileNameEncrypted, string fileNameDecrypted)
        {
            FileStream fssource = null, fsEncrypted = null;
            CryptoStream cryptoStream = null;
            string fileTempDecrypted = null;
            string fileExtension;

            try
            {
                byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
                byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

                PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
                // The same passphrase, salt, hash and iteration count always yield the same bytes,
                // which is what lets Decrypt rebuild this key.
                byte[] keyBytes = password.GetBytes(keySize / 8);
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;

                ICryptoTransform encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);

                // copy decrypted-file to temp-local non-decrypted-file
                fileTempDecrypted = System.IO.Path.GetTempFileName();
                // Overwrite is true because GetTempFileName has already created an empty file at
                // that path; working on the copy keeps the caller's file unchanged.
                System.IO.File.Copy(fileNameDecrypted, fileTempDecrypted, true);

                // add file extension at the end of the temporarily decrypted-file
                FileStream origFile = new FileStream(fileTempDecrypted, FileMode.Append, FileAccess.Write);
                StreamWriter sw = new StreamWriter((System.IO.Stream)origFile);
                fileExtension = System.IO.Path.GetExtension(fileNameDecrypted);
                // Decrypt treats the text after the last CRLF as the extension, so this must
                // remain the final line of the plaintext.
                sw.Write("\r\n" + fileExtension);
                sw.Close(); origFile.Close();

                // encrypt temporarily decrypted-file
                fssource = new FileStream(fileTempDecrypted, FileMode.Open, FileAccess.Read);

                fsEncrypted = new FileStream(fileNameEncrypted, FileMode.Create, FileAccess.Write);
                cryptoStream = new CryptoStream(fsEncrypted, encryptor, CryptoStreamMode.Write);

                int bytesRead = 0;
                // Reads the temp file in chunks of 1,024,000 bytes instead of loading it whole.
                int bufferSize = 1024000;
                do
                {
                    byte[] bytearrayinput = new byte[bufferSize];
                    bytesRead = fssource.Read(bytearrayinput, 0, bufferSize);
                    if (bytesRead > 0)
                    {
                        cryptoStream.Write(bytearrayinput, 0, bytesRead);
                    }
                }
                while (bytesRead > 0);

                // Pads and writes the last block into fsEncrypted before that stream is closed
                // below.
                cryptoStream.FlushFinalBlock();

                fssource.Close();
                fsEncrypted.Close();
                cryptoStream.Close();

                // delete temporarily decrypted-file
                System.IO.File.Delete(fileTempDecrypted);

                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (fssource != null) fssource.Close();
                if (fsEncrypted != null) fsEncrypted.Close();
                // The temp copy is removed, but a partly written file at fileNameEncrypted stays
                // in place.
                if (fileTempDecrypted != null) System.IO.File.Delete(fileTempDecrypted);
                return false;
            }
        }

        /// <summary>
        /// Returns the renamed output path, or an empty string after logging any exception.
        /// </summary>
        public static string Decrypt(string fileNameEncrypted, string fileNameDecrypted)
        {
            FileStream fsDecrypted = null, fsread = null;

            try 
            {
                byte[] initVectorBytes = Encoding.ASCII.GetBytes(initVector);
                byte[] saltValueBytes = Encoding.ASCII.GetBytes(saltValue);

                PasswordDeriveBytes password = new PasswordDeriveBytes(passPhrase, saltValueBytes, hashAlgorithm, passwordIterations);
                byte[] keyBytes = password.GetBytes(keySize / 8);
                RijndaelManaged symmetricKey = new RijndaelManaged();
                symmetricKey.Mode = CipherMode.CBC;
                ICryptoTransform decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);

                fsDecrypted = new FileStream(fileNameDecrypted, System.IO.FileMode.Create, System.IO.FileAccess.Write);

                fsread = new FileStream(fileNameEncrypted, FileMode.Open, FileAccess.Read);

                // Holds the whole ciphertext in one buffer, unlike Encrypt's chunked loop.
                byte[] bytearrayinput = new byte[fsread.Length];
                fsread.Read(bytearrayinput, 0, bytearrayinput.Length);

                CryptoStream cryptostream = new CryptoStream(fsDecrypted, decryptor, CryptoStreamMode.Write);
                cryptostream.Write(bytearrayinput, 0, bytearrayinput.Length);
                // Strips the padding; a mismatched key or IV, or a damaged file, usually throws
                // here.
                cryptostream.FlushFinalBlock();

                fsread.Close();
                fsDecrypted.Close();
                cryptostream.Close();

                // get file extension: Encrypt added it after the last line break
                string fileExtension, fileNewName;
                // ASCII decoding yields one char per byte, so an index into text equals a byte
                // offset, which SetLength below relies on.
                string text = Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(fileNameDecrypted));
                int extensionStart = text.LastIndexOf("\r\n", StringComparison.Ordinal);
                // With no CRLF, extensionStart is -1, and Substring(1) returns almost the whole
                // text.
                fileExtension = text.Substring(extensionStart + 2);

                // Only tails longer than 6 characters fall back to ".stl"; for example, a trailing
                // ".obj" (4 characters) is kept.
                if ((fileExtension.Length < 0) || (fileExtension.Length > 6))
                    fileExtension = ".stl";

                // remove the added line break and file-extension at the end of decrypted-file
                if (extensionStart >= 0)
                {
                    fsDecrypted = new FileStream(fileNameDecrypted, System.IO.FileMode.Open, System.IO.FileAccess.Write);
                    // Cuts the file at the CRLF offset, dropping both the CRLF and the extension;
                    // a 106-byte file ending in CRLF plus ".stl" keeps its first 100 bytes.
                    fsDecrypted.SetLength(extensionStart);
                    fsDecrypted.Close();
                }

                // change extension of decrypted-file
                fileNewName = System.IO.Path.ChangeExtension(fileNameDecrypted, fileExtension);
                // File.Move throws if fileNewName already exists, which leaves the decrypted file
                // under its original name and returns an empty string.
                System.IO.File.Move(fileNameDecrypted, fileNewName);

                return fileNewName;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                if (fsread != null) fsread.Close();
                if (fsDecrypted != null) fsDecrypted.Close();
                string abc = "";
                return abc;
            }
        }
    }
}
