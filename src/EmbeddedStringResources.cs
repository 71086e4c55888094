/*
 * Recovers strings stored in encoded form in an embedded manifest resource, looked up by integer
 * id and memoized in a concurrent dictionary. GetString serves cached values and otherwise calls
 * DecryptString. DecryptString opens the resource lazily on the first miss, derives a shared seed
 * and key material, seeks to a record whose position comes from the id, and either follows a
 * redirect to another id or reads the payload. It then unmasks the payload, optionally
 * decompresses it, builds the text, and caches it. Once the cache holds enough entries, the reader
 * and key fields are released, so a later miss takes the lazy-open path again.
 */
using System;

using System.Reflection;

using System.Runtime.CompilerServices;

using System.Text;

using System.IO;

using System.Collections.Concurrent;



internal static partial class EmbeddedStringResources
{
	/// <summary>
	/// Little-endian reader over the resource stream that owns the stream until ReleaseStream
	/// closes it; the four-byte buffer serves the fixed-size reads.
	/// </summary>
	private sealed class ResourceReader
	{
		private Stream stream;

		private byte[] buffer;

		public ResourceReader(Stream source)
		{
			stream = source;
			buffer = new byte[4];
		}

		public Stream GetBaseStream()
		{
			return stream;
		}

		public short ReadInt16()
		{
			FillBuffer(2);
			// Byte 0 is the low byte, so the bytes 0x34 0x12 yield 0x1234.
			return (short)((int)buffer[0] | ((int)buffer[1] << 8));
		}

		public int ReadInt32()
        {
			FillBuffer(4);
			return (int)buffer[0] | ((int)buffer[1] << 8) | ((int)buffer[2] << 16) | ((int)buffer[3] << 24);
		}

		private static void ThrowEndOfStream()
		{
			throw new EndOfStreamException();
		}

		/// <summary>
		/// Repeats Read until exactly count bytes are in the buffer, because a single Read may
		/// return fewer; a zero-byte read before that point throws EndOfStreamException.
		/// </summary>
		private void FillBuffer(int count)
		{
			int num = 0;
			if (count == 1)
			{
				int num2 = stream.ReadByte();
				if (num2 == -1)
				{
					ThrowEndOfStream();
				}
				buffer[0] = (byte)num2;
				return;
			}
			do
			{
				int num2 = stream.Read(buffer, num, count - num);
				if (num2 == 0)
				{
					ThrowEndOfStream();
				}
				num += num2;
			}
			while (num < count);
		}

		/// <summary>
		/// Clears the stream field before closing it, so the reader cannot touch a closed stream;
		/// after this call every read fails on a null stream.
		/// </summary>
		public void ReleaseStream()
		{
			Stream current = stream;
			stream = null;
			if (current != null)
			{
				current.Close();
			}
			buffer = null;
		}

		/// <summary>
		/// Unlike FillBuffer, this stops quietly at end of stream and returns a shorter, trimmed
		/// array instead of throwing; count shrinks by each read, so each Read asks only for the
		/// bytes still missing.
		/// </summary>
		public byte[] ReadBytes(int count)
		{
			if (count < 0)
			{
				throw new ArgumentOutOfRangeException();
			}
			byte[] array = new byte[count];
			int num = 0;
			do
			{
				int num2 = stream.Read(array, num, count);
				if (num2 == 0)
				{
					break;
				}
				num += num2;
				count -= num2;
			}
			while (count > 0);
			if (num != array.Length)
			{
				byte[] array2 = new byte[num];
				Buffer.BlockCopy(array, 0, array2, 0, num);
				array = array2;
			}
			return array;
		}
	}

	/// <summary>
	/// Shared key bytes used for every record when the resource header supplies them; otherwise
	/// each record is read with its own key, or all records share the key length in keyLength.
	/// </summary>
	private static byte[] keyData;
	private static short keyLength;
	private static ResourceReader reader;
	private static DecoderFlags flags;
	private static byte[] publicKeyToken;
	/// <summary>
	/// Combined into mixedSeed during the first resource open, then zeroed.
	/// </summary>
	private static int seed;
	private static int mixedSeed;
	/// <summary>
	/// Compared against computed constants to choose between the normal path and the short fixed
	/// string returned early in DecryptString.
	/// </summary>
	private static int state;
	/// <summary>
	/// Memo of decoded strings by id; it also serves as the lock object that guards the reader and
	/// the key fields.
	/// </summary>
	private static ConcurrentDictionary<int, string> cache;

	[MethodImpl(MethodImplOptions.NoInlining)]
	static EmbeddedStringResources()
	{
		var a = 505598825;
		var b = -1090072631 - a;
		cache = new ConcurrentDictionary<int, string>();
		seed += -~-~~-(-~~(a + -701952368 - b));
		flags |= DecoderFlags.Enabled;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	internal static string GetString(int id)
	{
		if (!cache.TryGetValue(id, out var value))
		{
			// A miss can run concurrently with other misses; DecryptString serializes the stream
			// access itself.
			return DecryptString(id, cacheResult: true);
		}
		return value;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static string DecryptString(int id, bool cacheResult)
    {
		var namecheck = 1107411941;
		var checksum = namecheck ^ 1617118117;
		string value;
		int mixed;
		int offset;
		byte[] key;
		int header;
		int length;
		int currentState;
		int expectedState;
		int check;
		byte[] data;
		byte[] token;
		// All stream seeks and reads happen inside this lock, because the shared reader keeps one
		// position; decoding of the copied bytes happens after the lock is released.
		lock (cache)
		{
			if (reader == null)
			{
				Assembly executingAssembly = Assembly.GetExecutingAssembly();
				state = state | namecheck + -528986403 ^ checksum;
				StringBuilder stringBuilder = new StringBuilder();
				var codeEnd = 1393725401 - namecheck + checksum;
				stringBuilder.Append((char)(byte)(codeEnd >> 16)).Append((char)(byte)(codeEnd >> 8)).Append((char)(byte)(codeEnd >> 24))
					.Append((char)(byte)codeEnd);
				codeEnd = 51185219 + namecheck ^ checksum;
				stringBuilder.Append((char)(byte)(codeEnd >> 8)).Append((char)(byte)codeEnd).Append((char)(byte)(codeEnd >> 24))
					.Append((char)(byte)(codeEnd >> 16));
				codeEnd = 530553853 - namecheck + checksum;
				stringBuilder.Append((char)(byte)(codeEnd >> 8)).Append((char)(byte)codeEnd);
				// The resource name is assembled from the bytes of computed integers rather than
				// taken from a literal.
				Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(stringBuilder.ToString());
				reader = new ResourceReader(manifestResourceStream);
				// A nonzero masked first field is the length of a shared key that follows; zero
				// means the next field gives keyLength, where -1 makes every record carry its own
				// length.
				var innerXorInt = (short)(reader.ReadInt16() ^
				                          (short)~-(-~~-~-(-~~(namecheck + -1684302550 | checksum))));
				if (innerXorInt == 0)
				{
					keyLength = (short)(reader.ReadInt16() ^
					                    (short)(-~~-~-(-~~-~(530527928 - namecheck + checksum))));
				}
				else
				{
					keyData = reader.ReadBytes(innerXorInt);
				}
				AssemblyName assemblyName = GetAssemblyName(executingAssembly);
				publicKeyToken = GetPublicKeyToken(assemblyName);
				mixed = seed;
				seed = 0;
				mixed ^= (int)(uint)TickSource.GetTicks();
				mixed ^= 443537891 + namecheck - checksum;
				mixed ^= -1931465119 - namecheck ^ checksum;
				var mix = mixed ^ (-1133127508 ^ namecheck) - checksum;
				var hash = (-1684287352 + namecheck + checksum) * mix % (1712034322 - namecheck - checksum);
				var step = namecheck + -530531248 ^ checksum;
				// Each item from the sequence feeds hash and step, so mixedSeed depends on the
				// whole run as well as on the tick value read above.
				ITypedCursor<int> cursor = ((ITypedSequence<int>)new SequenceSource.RangeEnumerable(-1617118117 ^ namecheck | checksum) { Seed = hash }).GetEnumerator();
				try
				{
					while (cursor.Advance())
					{
						var item = cursor.GetCurrent();
						hash ^= item - step;
						step -= hash + 3 >> 8;
					}
				}
				finally
				{
					if (cursor != null)
					{
						cursor.Release();
					}
				}
				mixed ^= 1685007703 - namecheck - checksum + ~-(-~~-~-~(namecheck + -1684292954 | checksum));
				mixed ^= -~-~~-(-~-~~(-723459631 - namecheck - checksum));
				mixed += hash;
				state = state & namecheck + -1415857331 + checksum ^ 1684299433 - namecheck - checksum;
				mixedSeed = mixed;
				if (((int)flags & -~-~-~~-(-~~(-1684292659 + namecheck | checksum))) == 0)
				{
					state = 530575199 - namecheck + checksum;
				}
			}
			else
			{
				mixed = mixedSeed;
			}
			if (state == -530487275 + namecheck - checksum)
			{
				var array = new char[3];
				array[0] = (char)((namecheck ^ -1617148931) + checksum);
				array[1] = '0';
				array[2] = (char)(namecheck + -530531149 - checksum);
				return new string(array);
			}
			offset = id ^ (313989580 ^ namecheck) + checksum ^ mixed;
			offset ^= 1469525518 + namecheck - checksum;
			// Each record's stream position comes from the id XORed with constants and the mixed
			// seed, so the same id only reaches its record with the same mixedSeed.
			reader.GetBaseStream().Position = offset;
			if (keyData != null)
			{
				key = keyData;
			}
			else
			{
				short size;
				if (keyLength == -1)
				{
					size = (short)(reader.ReadInt16() ^ 530553983 - namecheck + checksum ^ offset);
				}
				else
				{
					size = keyLength;
				}
				if (size == 0)
				{
					key = null;
				}
				else
				{
					key = reader.ReadBytes(size);
					for (var i = 0; i != key.Length; i++)
					{
						// Unmasks each key byte with one byte of mixedSeed, cycling low to high:
						// i=0 uses bits 0–7 and i=5 uses bits 8–15.
						key[i] ^= (byte)(mixedSeed >> ((i & 3) << 3));
					}
				}
			}
			header = reader.ReadInt32() ^ offset ^ -~-~-~~-~(-120038270 + namecheck - checksum) ^ mixed;
			// This header value marks a redirect: the next four bytes, reordered and XORed, give
			// another id whose string is returned instead, from the cache when present.
			if (header == (530531235 - namecheck | checksum))
			{
				var redirect = reader.ReadBytes(4);
				id = (-2027676545 ^ namecheck) + checksum ^ mixed;
				id = ((int)redirect[2] | ((int)redirect[3] << 16) | ((int)redirect[0] << 8) | ((int)redirect[1] << 24)) ^ -id;
				if (cache.TryGetValue(id, out value))
				{
					return value;
				}
				// The recursive call runs inside the lock already held; this works because C# lock
				// is reentrant on the same thread.
				return DecryptString(id, cacheResult);
			}
			currentState = state;
			expectedState = 1685834923 - namecheck ^ checksum;
			check = currentState - 12;
			length = header & namecheck + -1415857190 + checksum;
			data = reader.ReadBytes(length);
			token = publicKeyToken;
		}
		// Bits of the header choose single-byte text, compression and bypassing the cache; the
		// remaining masked bits give the payload length.
		var isSingleByte = (header & -1536932827 - namecheck - checksum) != 0;
		var isCompressed = (header & (namecheck + 1616952411 ^ checksum)) != 0;
		var skipCache = (header & 1067402149 - namecheck + checksum) != 0;
		byte keyByte = key[1];
		int count = data.Length;
		byte previous = (byte)(11 + count ^ keyByte + 7);
		// Seeds a linear congruential generator from key bytes 0 and 2 and the initial previous
		// value.
		uint generator = (key[0] | (uint)key[2] << 8) + ((uint)previous << 3);
		ushort random = 0;
		int index = 0;
		while (index < count)
		{
			// The generator advances on every even index, and its upper 16 bits supply two
			// keystream bytes: the low byte goes to the even index and the high byte to the next
			// odd one.
			if ((index & 1) == 0)
			{
				generator = generator * (uint)(-530317224 + namecheck - checksum) + (uint)(533062248 - namecheck + checksum);
				random = (ushort)(generator >> 16);
			}
			byte low = (byte)random;
			random >>= 8;
			byte current = data[index];
			// Because + binds tighter than ^, this computes keyByte ^ cipher ^ (3 + previous) ^
			// low, where previous is the preceding ciphertext byte, not the decoded one.
			data[index] = (byte)(keyByte ^ current ^ 3 + previous ^ low);
			index++;
			previous = current;
		}
		if ((token != null) != (expectedState != currentState))
		{
			for (var j = 0; j < length; j++)
			{
				// Cycles through the eight token bytes, rotating each one left by three bits; for
				// example, 0x81 becomes 0x0C.
				var b5 = token[j & 7];
				b5 = (byte)((b5 << 3) | (b5 >> 5));
				data[j] = (byte)(data[j] ^ b5);
			}
		}
		int size2;
		byte[] plain;
		if (!isCompressed)
		{
			plain = data;
			size2 = length;
		}
		else
		{
			// Compressed payloads begin with the decoded size, whose bytes are stored in the order
			// 1, 0, 3, 2 from high to low.
			size2 = data[2] | (data[0] << 16) | (data[3] << 8) | (data[1] << 24);
			plain = new byte[size2];
			Decompress(data, 4, plain);
		}
		string text;
		if (isSingleByte && check == expectedState - 12)
		{
			var chars = new char[size2];
			for (var t = 0; t < size2; t++)
			{
				chars[t] = (char)plain[t];
			}
			text = new string(chars);
		}
		else
		{
			// Otherwise the bytes are read as UTF-16 little-endian pairs, so an odd final byte
			// would be indexed past the end of the buffer.
			var chars = new char[size2 / 2];
			var position = 0;
			var charIndex = 0;
			while (position < size2)
			{
				chars[charIndex++] = (char)(plain[position] | (plain[position + 1] << 8));
				position += 2;
			}
			text = new string(chars);
		}
		check += (1617118042 ^ namecheck) - checksum + (check & 3) << 5;
		if (check != expectedState - 12 + (-1684292518 + namecheck + checksum + (expectedState - 12 & 3) << 5))
		{
			var number = length + id ^ (namecheck ^ 1617758685 ^ checksum) ^ check & 530532530 - namecheck + checksum;
			StringBuilder stringBuilder2 = new StringBuilder();
			var formatChar = 1617118205 ^ namecheck ^ checksum;
			stringBuilder2.Append((char)(byte)formatChar);
			text = number.ToString(stringBuilder2.ToString());
		}
		// Interning makes equal strings share one instance; the cache write happens outside the
		// lock, which ConcurrentDictionary permits.
		if (!skipCache & cacheResult)
		{
			text = string.Intern(text);
			cache[id] = text;
			if (cache.Count == namecheck + -530530981 - checksum)
			{
				lock (cache)
				{
					if (reader != null)
					{
						reader.ReleaseStream();
						reader = null;
						keyData = null;
						publicKeyToken = null;
					}
				}
			}
		}
		return text;
	}

	private static AssemblyName GetAssemblyName(Assembly assembly)
	{
		try
		{
			return assembly.GetName();
	    }
		catch
		{
			// Falls back to parsing FullName when GetName throws.
			return new AssemblyName(assembly.FullName);
		}
	}

	private static byte[] GetPublicKeyToken(AssemblyName assemblyName)
	{
		var publicKeyToken = assemblyName.GetPublicKeyToken();
		// An empty token is turned into null, so unsigned and tokenless assemblies count the same
		// in the token test.
		if (publicKeyToken != null && publicKeyToken.Length == 0)
		{
			publicKeyToken = null;
		}
		return publicKeyToken;
	}

	/// <summary>
	/// Decompresses a back-reference format: one control byte announces eight items, and a set bit
	/// means a two-byte copy. The bytes 0x08 0x05 give run (8&gt;&gt;2)+3=5 and distance
	/// 0x805&amp;1023=5. A set bit copies byte by byte, so overlapping runs repeat recent output.
	/// </summary>
	private static void Decompress(byte[] source, int offset, byte[] destination)
    {
		var written = 0;
		var mask = 128;
		var control = 0;
		var total = destination.Length;
		while (written < total)
		{
			// The mask starts at 128, so the first pass shifts it to 256 and loads the first
			// control byte.
			if ((mask <<= 1) == 256)
			{
				mask = 1;
				control = source[offset++];
			}
			if ((control & mask) != 0)
			{
				var run = (source[offset] >> 2) + 3;
				var distance = ((source[offset] << 8) | source[offset + 1]) & 1023;
				offset += 2;
				var from = written - distance;
				// A distance reaching before the start of the output ends decompression, leaving
				// the rest of the buffer zeroed.
				if (from < 0)
				{
					return;
				}
				while ((run = run - 1) >= 0 && written < total)
				{
					destination[written++] = destination[from++];
				}
			}
			else
			{
				destination[written++] = source[offset++];
			}
		}
    }
}
