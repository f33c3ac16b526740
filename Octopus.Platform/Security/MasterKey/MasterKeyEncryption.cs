/*
 * Encrypts and decrypts byte arrays, strings and streams with AES under the one master key given
 * to the constructor. Each encryption asks CreateAes for a new random initialization vector.
 * Arrays keep that vector beside the ciphertext in EncryptedBytes, as its Salt. Streams carry it
 * as their first bytes, so decryption reads it back before it builds the same cipher. Strings go
 * through UTF-8 in both directions. Stream results are copied fully into a MemoryStream and
 * rewound to position zero before they are returned.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Octopus.Platform.Model;

namespace Octopus.Platform.Security.MasterKey
{
    public interface IMasterKeyEncryption
    {
        EncryptedBytes ToCiphertext(byte[] plaintext);
        byte[] ToPlaintext(EncryptedBytes encrypted);
        EncryptedBytes StringToCiphertext(string plaintext);
        string ToPlaintextString(EncryptedBytes encrypted);
        Stream ReadAsCiphertext(Stream plaintext);
        Stream ReadAsPlaintext(Stream ciphertext);
    }

    /// <summary>
    /// AES with the instance's master key, a fresh initialization vector for each value. A stream
    /// is written as its initialization vector followed by its ciphertext.
    /// </summary>
    public class MasterKeyEncryption : IMasterKeyEncryption
    {
        readonly byte[] masterKey;

        public MasterKeyEncryption(byte[] masterKey)
        {
            // Only null is rejected here; a key of the wrong length fails later, when CreateAes
            // assigns it to Aes.Key.
            if (masterKey == null) throw new ArgumentNullException("masterKey");
            this.masterKey = masterKey;
        }

        public EncryptedBytes ToCiphertext(byte[] plaintext)
        {
            using (var aes = CreateAes(null))
            using (var encryptor = aes.CreateEncryptor())
            {
                // The vector generated for this call goes out with the ciphertext; without it
                // ToPlaintext could not rebuild the cipher.
                return new EncryptedBytes(encryptor.TransformFinalBlock(plaintext, 0, plaintext.Length), aes.IV);
            }
        }

        public byte[] ToPlaintext(EncryptedBytes encrypted)
        {
            // The stored Salt is used as the vector, so it must be the one ToCiphertext returned
            // with this ciphertext.
            using (var aes = CreateAes(encrypted.Salt))
            using (var decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(encrypted.Ciphertext, 0, encrypted.Ciphertext.Length);
            }
        }

        public EncryptedBytes StringToCiphertext(string plaintext)
        {
            return ToCiphertext(Encoding.UTF8.GetBytes(plaintext));
        }

        public string ToPlaintextString(EncryptedBytes encrypted)
        {
            return Encoding.UTF8.GetString(ToPlaintext(encrypted));
        }

        public Stream ReadAsCiphertext(Stream plaintext)
        {
            var result = new MemoryStream();
            using (var aes = CreateAes(null))
            {
                // The vector is written unencrypted ahead of the ciphertext; ReadAsPlaintext reads
                // these first bytes back before decrypting.
                result.Write(aes.IV, 0, aes.IV.Length);
                // Disposing the CryptoStream writes the final padded block and closes its target.
                // The wrapper passes writes through but keeps the memory stream open, so it can be
                // rewound and returned.
                using (var crypto = new CryptoStream(new NonClosingStream(result), aes.CreateEncryptor(), CryptoStreamMode.Write))
                    plaintext.CopyTo(crypto);
            }
            result.Position = 0;
            return result;
        }

        public Stream ReadAsPlaintext(Stream ciphertext)
        {
            // 16 bytes is the AES block size, so it is the length of the vector that
            // ReadAsCiphertext writes first.
            var iv = new byte[16];
            // The loop is needed because a Read may return fewer bytes than asked. A stream that
            // ends before 16 bytes cannot hold a vector.
            for (var read = 0; read < iv.Length;)
            {
                var count = ciphertext.Read(iv, read, iv.Length - read);
                if (count == 0) throw new CryptographicException("The encrypted stream is too short.");
                read += count;
            }
            var result = new MemoryStream();
            using (var aes = CreateAes(iv))
            using (var crypto = new CryptoStream(ciphertext, aes.CreateDecryptor(), CryptoStreamMode.Read))
                crypto.CopyTo(result);
            result.Position = 0;
            return result;
        }

        /// <summary>
        /// Null asks for a fresh random vector, for encryption; given bytes reuse a stored vector,
        /// for decryption. The caller disposes the returned object.
        /// </summary>
        Aes CreateAes(byte[] iv)
        {
            var aes = Aes.Create();
            aes.Key = masterKey;
            if (iv == null) aes.GenerateIV();
            else aes.IV = iv;
            return aes;
        }

        /// <summary>
        /// A write-only pass-through. Its disposal leaves the inner stream open, because Stream's
        /// default dispose does not touch it.
        /// </summary>
        class NonClosingStream : Stream
        {
            readonly Stream inner;
            public NonClosingStream(Stream inner) { this.inner = inner; }
            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return inner.Length; } }
            public override long Position { get { return inner.Position; } set { throw new NotSupportedException(); } }
            public override void Flush() { inner.Flush(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { inner.Write(buffer, offset, count); }
        }
    }
}
