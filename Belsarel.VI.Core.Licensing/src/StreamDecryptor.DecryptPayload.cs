/*
 * Reads a small header, recovers AES parameters from an XOR-masked block, then decrypts and/or
 * inflates the rest of the input into a MemoryStream that is returned rewound to 0. The header
 * holds two flags (encrypted, compressed), a 16-bit block length, the block itself and four mask
 * bytes. Inside the unmasked block are a length-prefixed string, a flag, and the IV and key, each
 * preceded by a length byte.
 */
using System.IO;
using System.Security.Cryptography;

/// <summary>Decrypts and optionally decompresses a protected payload stream.</summary>
internal partial class StreamDecryptor
{
    public static MemoryStream DecryptPayload(Stream input)
    {
        var binaryReader = new BinaryReader(input);

        var aes = Aes.Create();
        var encrypted = binaryReader.ReadBoolean(); // Encrypted payload
        var compress = binaryReader.ReadBoolean(); // Compressed payload
        var xorLength = binaryReader.ReadUInt16(); // Length of below xor'd block
        var xorContent = new byte[xorLength];
        binaryReader.Read(xorContent, 0, xorLength);
        var xorKeys = new byte[4];
        binaryReader.Read(xorKeys, 0, 4);

        // XOR'ing the block with the four key bytes to get the original block out
        for (var i = 0; i < xorLength; i++)
        {
            xorContent[i] = (byte)(xorContent[i] ^ xorKeys[i % 4]);
        }

        var xorBinaryReader = new BinaryReader(new MemoryStream(xorContent, false));

        var ver = xorBinaryReader.ReadString();
        var useHashing = xorBinaryReader.ReadBoolean();
        var ivLength = xorBinaryReader.ReadByte();
        var iv = new byte[ivLength];
        xorBinaryReader.Read(iv, 0, ivLength);
        // IV and Key are set even for payloads that are not encrypted, so their lengths must still
        // suit AES (a 16-byte IV and a 16, 24 or 32-byte key), or CryptographicException is
        // thrown.
        aes.IV = iv;

        var keyLength = xorBinaryReader.ReadByte();
        var key = new byte[keyLength];
        xorBinaryReader.Read(key, 0, keyLength);
        aes.Key = key;

        var output = new MemoryStream();

        if (encrypted)
        {
            // Disposing the CryptoStream also disposes input. Aes.Create defaults to CBC mode with
            // PKCS7 padding.
            using (var cryptoStream = new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read))
            {
                Copy(cryptoStream, output);
            }

            // The encrypted data is first decrypted in full, then rewound and inflated into a new
            // stream.
            if (compress)
            {
                output.Position = 0;
                var streamOut = new MemoryStream();
                InflateStreams.CopyTo(output, streamOut);
                output = streamOut;
            }
        }
        else
        {
            if (compress)
                InflateStreams.CopyTo(input, output);
            else Copy(input, output);
        }

        output.Position = 0;

        return output;
    }

    /// <summary>Copies the file content to the output stream.</summary>
    private static void Copy(Stream input, Stream output)
    {
        var bytes = new byte[4096];
        while (true)
        {
            var read = input.Read(bytes, 0, bytes.Length);
            if (read > 0) output.Write(bytes, 0, read);
            else break;
        }
    }
}
