/*
 * Reads a framed container: two flag bytes, a length-prefixed header masked with a repeating
 * four-byte mask, then the payload. DecryptStream unmasks the header to get the AES IV and key,
 * then copies the payload into memory, decrypting and inflating as the flags say.
 */
using System.IO;
using System.Security.Cryptography;

partial class StreamDecryptor {
	public static MemoryStream DecryptStream (Stream input) {
		BinaryReader reader = new BinaryReader (input);

		Aes aes = Aes.Create ();

		bool encrypted = reader.ReadBoolean ();

		bool compressed = reader.ReadBoolean ();

		int headerLength = reader.ReadUInt16 ();

		byte[] header = new byte[headerLength];

		reader.Read (header, 0, headerLength);

		byte[] mask = new byte[4];

		reader.Read (mask, 0, 4);

		// Each header byte is XORed with mask[i % 4], so header byte 5 uses mask[1].
		for (int i = 0; i < headerLength; i++)
			header[i] = (byte)(header[i] ^ mask[i % 4]);

		BinaryReader headerReader = new BinaryReader (new MemoryStream (header, false));

		// The leading string and flag are read only to reach the IV length.
		headerReader.ReadString ();

		headerReader.ReadBoolean ();

		int ivLength = headerReader.ReadByte ();

		byte[] iv = new byte[ivLength];

		headerReader.Read (iv, 0, ivLength);

		aes.IV = iv;

		int keyLength = headerReader.ReadByte ();

		byte[] key = new byte[keyLength];

		headerReader.Read (key, 0, keyLength);

		aes.Key = key;

		MemoryStream output = new MemoryStream ();

		// The payload begins right after the mask, so input is read from its current position.
		if (encrypted) {
			using (CryptoStream crypto = new CryptoStream (input, aes.CreateDecryptor (), CryptoStreamMode.Read)) {
				if (compressed)
					InflateStreams.CopyTo (crypto, output);
				else
					CopyStream (crypto, output);
			}
		} else if (compressed)
			InflateStreams.CopyTo (input, output);
		else
			CopyStream (input, output);

		// Rewinds so callers read the result from the start.
		output.Position = 0;

		return output;
	}

	static void CopyStream (Stream source, Stream destination) {
		byte[] buffer = new byte[4096];

		int read;

		// Writes only the bytes each Read returned, stopping when Read returns 0.
		while ((read = source.Read (buffer, 0, buffer.Length)) > 0)
			destination.Write (buffer, 0, read);
	}
}
