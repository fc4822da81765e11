/*
 * Encrypts and decrypts strings with AES-256 in CBC mode with PKCS7 padding, with Base64 text on
 * the encrypted side. A single shared instance is built when the class is initialized. Its
 * constructor reads 16 bytes through the native GetP1Key export, hashes them with SHA-256 to get a
 * salt, and runs PBKDF2 (SHA-256, 65535 iterations) to derive a 32-byte key and a 16-byte IV.
 * Every EncryptText and DecryptText call then reuses that one key and IV.
 */
using System;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ECG.FileFormat
{
    public sealed class AES256
    {


        /// <summary>
        /// Native export returning a pointer that GetCardioP1Info reads 16 key bytes from.
        /// </summary>
        [DllImport("ZALRINIXDecoder.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetP1Key();

        /// <summary>
        /// The constructor is private, so the slow PBKDF2 derivation runs once per process.
        /// </summary>
        private static readonly AES256 _instance = new AES256();
        public static AES256 Instance => _instance;

        private readonly RijndaelManaged aes;

        private AES256()
        {
            aes = new RijndaelManaged();
            aes.KeySize = 256;
            aes.BlockSize = 128;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            byte[] key;

            GetCardioP1Info(out key);

            // Generar la sal a partir de la clave usando SHA256
            var sha256 = new SHA256Managed();
            // The salt is computed from the key itself, so the same native key always yields the
            // same Key and IV across runs, and stored ciphertext stays readable after a restart.
            byte[] salt = sha256.ComputeHash(key);

            // Derivar la clave y el IV usando PBKDF2
            var deriveBytes = new Rfc2898DeriveBytes(key, salt, 65535, HashAlgorithmName.SHA256);

            // Both calls draw from one PBKDF2 output stream: the first 32 bytes (256/8) become the
            // key and the next 16 (128/8) become the IV, so swapping the two calls changes both
            // values.
            byte[] derivedKey = deriveBytes.GetBytes(aes.KeySize / 8);
            byte[] derivedIV = deriveBytes.GetBytes(aes.BlockSize / 8);

            aes.Key = derivedKey;
            aes.IV = derivedIV;
        }

        private void GetHardwareInfo(out string key)
        {
            key = null;

            var nic = NetworkInterface.GetAllNetworkInterfaces();
            string macAddr = nic[0].GetPhysicalAddress().ToString();
            ManagementObjectSearcher query1 = new ManagementObjectSearcher("select * from Win32_Processor");

            foreach (ManagementObject obj in query1.Get())
            {
                string cpuName = (obj["ProcessorID"] as string);
                key = macAddr.Substring(0, 6) + cpuName.Substring(0, 8) + macAddr.Substring(6, 6);
            }
        }

        /// <summary>
        /// Precondition: the native pointer must reference at least 16 readable bytes. Exactly 16
        /// are copied into a fresh array.
        /// </summary>
        private void GetCardioP1Info(out byte[] key)
        {
            key = new byte[16];
            // P/Invoke의 IntPtr을 받는 메서드 호출
            IntPtr byteArrayPtr = GetP1Key();

            // IntPtr에서 byte[] 배열로 변환
            Marshal.Copy(byteArrayPtr, key, 0, 16);

            Marshal.FreeHGlobal(byteArrayPtr);
        }

        public string DecryptText(string encryptedString)
        {
            // Null or empty input returns an empty string instead of reaching FromBase64String,
            // which would throw on null.
            if (string.IsNullOrEmpty(encryptedString))
            {
                return string.Empty;
            }

            // Non-Base64 input throws FormatException here. Ciphertext made with another key
            // usually fails with CryptographicException during ReadToEnd.
            byte[] cipherBytes = Convert.FromBase64String(encryptedString);
            ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);

            using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
            {
                using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                {
                    using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                    {
                        return srDecrypt.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Empty input still produces one full PKCS7 padding block, which is 16 bytes and therefore
        /// 24 Base64 characters.
        /// </summary>
        public string EncryptText(string plainText)
        {
            ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
            using (MemoryStream msEncrypt = new MemoryStream())
            {
                using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                {
                    // Disposing the writer closes the CryptoStream, which flushes the final padded
                    // block, so ToArray must run after this inner using ends or the last block is
                    // lost.
                    using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                    {
                        swEncrypt.Write(plainText);
                    }
                    return Convert.ToBase64String(msEncrypt.ToArray());
                }
            }
        }
    }
}
