/*
 * Turns values into bytes plus a memcached flags integer, and back again. Serialize uses a fixed
 * encoding for known primitives, strings, decimals and DateTimes, and falls back to
 * BinaryFormatter for any other object. It then compresses when the result passes the threshold
 * and packs the type code and compression choice into the flags. Deserialize reads those flags
 * first, decompresses if bit 6 says so, then decodes by type code. Numeric encodings use
 * BitConverter, so reader and writer must share the same byte order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;

namespace Netcached
{
    internal class Serializer
    {
        /// <summary>
        /// Zero or less turns compression off; a positive value compresses only data strictly
        /// longer than it.
        /// </summary>
        public int CompressionThreshold { get; set; }
        public CompressionAlgorithm CompressionAlgorithm { get; set; }

        public SerializationResult Serialize(object o)
        {
            // Stays null when the encoded data is empty, such as an empty string or byte array, so
            // callers get null rather than a result.
            SerializationResult result = null;

            byte[] bytes = null;
            SerializedType serializedType = SerializedType.UNDEF;

            if (o is byte[])
            {
                // The caller's array is used directly; only compression produces a new one.
                bytes = (byte[])o;
                serializedType = SerializedType.BYTEARRAY;
            }
            else if (o is int)
            {
                bytes = BitConverter.GetBytes((int)o);
                serializedType = SerializedType.INT;
            }
            else if (o is uint)
            {
                bytes = BitConverter.GetBytes((uint)o);
                serializedType = SerializedType.UINT;
            }
            else if (o is short)
            {
                bytes = BitConverter.GetBytes((short)o);
                serializedType = SerializedType.SHORT;
            }
            else if (o is ushort)
            {
                bytes = BitConverter.GetBytes((ushort)o);
                serializedType = SerializedType.USHORT;
            }
            else if (o is long)
            {
                bytes = BitConverter.GetBytes((long)o);
                serializedType = SerializedType.LONG;
            }
            else if (o is ulong)
            {
                bytes = BitConverter.GetBytes((ulong)o);
                serializedType = SerializedType.ULONG;
            }
            else if (o is float)
            {
                bytes = BitConverter.GetBytes((float)o);
                serializedType = SerializedType.FLOAT;
            }
            else if (o is double)
            {
                bytes = BitConverter.GetBytes((double)o);
                serializedType = SerializedType.DOUBLE;
            }
            else if (o is char)
            {
                // A char becomes its two UTF-16 code unit bytes, not a UTF-8 encoding.
                bytes = BitConverter.GetBytes((char)o);
                serializedType = SerializedType.CHAR;
            }
            else if (o is bool)
            {
                bytes = BitConverter.GetBytes((bool)o);
                serializedType = SerializedType.BOOL;
            }
            else if (o is string)
            {
                bytes = Encoding.UTF8.GetBytes((string)o);
                serializedType = SerializedType.STRING;
            }
            else if (o is Decimal)
            {
                // decimal has no BitConverter overload, so it is stored as invariant-culture text,
                // for example 1.5m as "1.5", whatever the machine's culture.
                bytes = Encoding.UTF8.GetBytes(((decimal)o).ToString(CultureInfo.InvariantCulture));
                serializedType = SerializedType.DECIMAL;
            }
            else if (o is DateTime)
            {
                // ToBinary packs the ticks together with Kind, so FromBinary restores a Local, Utc
                // or Unspecified value as such.
                bytes = BitConverter.GetBytes(((DateTime)o).ToBinary());
                serializedType = SerializedType.DATETIME;
            }
            else
            {
                // Use BinaryFormatter to serialize the object in the client's implementation
                BinaryFormatter formatter = new BinaryFormatter();
                MemoryStream ms = new MemoryStream();
                // Any other type must be marked serializable for BinaryFormatter, otherwise this
                // throws SerializationException.
                formatter.Serialize(ms, o);
                bytes = ms.ToArray();
                serializedType = SerializedType.OBJECT;

                ms.Close();
            }

            // Example: with a threshold of 100, a 150-byte string is compressed and a 100-byte one
            // is not.
            bool useCompression = CompressionThreshold > 0 && bytes.Length > CompressionThreshold;
            if (useCompression)
            {
                bytes = Compress(bytes);
            }

            if (serializedType != SerializedType.UNDEF && bytes != null && bytes.Length > 0)
            {
                int flags = BuildSerializationFlags(serializedType, useCompression);
                result = new SerializationResult() { Bytes = bytes, SerializationFlags = flags };
            }

            return result;
        }

        public object Deserialize(byte[] bytes, int serializationFlags)
        {
            object objectToReturn = null;

            // Extract the serialization flags
            SerializedType serializedType;
            bool isCompressed;
            CompressionAlgorithm compressionAlg;
            ExtractSerializationFlags(serializationFlags, out serializedType, out isCompressed, out compressionAlg);

            if (isCompressed)
            {
                // The algorithm comes from the item's own flags, not the current property, so
                // items stay readable after the setting changes.
                bytes = Decompress(bytes, compressionAlg);
            }

            // Empty data or an UNDEF type decodes to null, the same value a cache miss produces.
            if (bytes != null && bytes.Length > 0 && serializedType != SerializedType.UNDEF)
            {
                if (serializedType == SerializedType.BYTEARRAY)
                {
                    objectToReturn = bytes;
                }
                else if (serializedType == SerializedType.INT)
                {
                    // Each BitConverter call reads only as many leading bytes as its type needs,
                    // starting at index 0.
                    objectToReturn = BitConverter.ToInt32(bytes, 0);
                }
                else if (serializedType == SerializedType.UINT)
                {
                    objectToReturn = BitConverter.ToUInt32(bytes, 0);
                }
                else if (serializedType == SerializedType.SHORT)
                {
                    objectToReturn = BitConverter.ToInt16(bytes, 0);
                }
                else if (serializedType == SerializedType.USHORT)
                {
                    objectToReturn = BitConverter.ToUInt16(bytes, 0);
                }
                else if (serializedType == SerializedType.LONG)
                {
                    objectToReturn = BitConverter.ToInt64(bytes, 0);
                }
                else if (serializedType == SerializedType.ULONG)
                {
                    objectToReturn = BitConverter.ToUInt64(bytes, 0);
                }
                else if (serializedType == SerializedType.FLOAT)
                {
                    objectToReturn = BitConverter.ToSingle(bytes, 0);
                }
                else if (serializedType == SerializedType.DOUBLE)
                {
                    objectToReturn = BitConverter.ToDouble(bytes, 0);
                }
                else if (serializedType == SerializedType.CHAR)
                {
                    objectToReturn = BitConverter.ToChar(bytes, 0);
                }
                else if (serializedType == SerializedType.BOOL)
                {
                    objectToReturn = BitConverter.ToBoolean(bytes, 0);
                }
                else if (serializedType == SerializedType.STRING)
                {
                    objectToReturn = Encoding.UTF8.GetString(bytes);
                }
                else if (serializedType == SerializedType.DECIMAL)
                {
                    objectToReturn = decimal.Parse(Encoding.UTF8.GetString(bytes), CultureInfo.InvariantCulture);
                }
                else if (serializedType == SerializedType.DATETIME)
                {
                    objectToReturn = DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
                }
                else if (serializedType == SerializedType.OBJECT)
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    MemoryStream ms = new MemoryStream(bytes);
                    objectToReturn = formatter.Deserialize(ms);

                    ms.Close();
                }
            }

            return objectToReturn;
        }

        private byte[] Compress(byte[] data)
        {
            byte[] result = null;
            using (MemoryStream ms = new MemoryStream())
            {
                Stream compStream = null;
                if (this.CompressionAlgorithm == CompressionAlgorithm.Deflate)
                {
                    compStream = new DeflateStream(ms, CompressionMode.Compress);
                }
                else if (this.CompressionAlgorithm == CompressionAlgorithm.GZip)
                {
                    compStream = new GZipStream(ms, CompressionMode.Compress);
                }

                // The compression stream must be disposed before ms.ToArray so its final block is
                // written into ms; reading earlier would give incomplete data.
                using (compStream)
                {
                    compStream.Write(data, 0, data.Length);
                }
                result = ms.ToArray();
            }

            return result;
        }

        private byte[] Decompress(byte[] data, CompressionAlgorithm compressionAlgorithm)
        {
            byte[] result = null;

            Stream decompressionStream = null;
            if (compressionAlgorithm == CompressionAlgorithm.Deflate)
            {
                decompressionStream = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress);
            }
            else if (compressionAlgorithm == CompressionAlgorithm.GZip)
            {
                decompressionStream = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            }

            // Disposing the decompression stream also closes the MemoryStream it wraps.
            using (decompressionStream)
            using (var decompressedStream = new MemoryStream())
            {
                decompressionStream.CopyTo(decompressedStream);
                result = decompressedStream.ToArray();
            }

            return result;
        }

        #region Serialization flags

        /// <summary>
        /// The type code fills the low bits, then bits 6 and 7 are overwritten, so type codes must
        /// stay below 64. Example: type 3 compressed with GZip gives 3 + 64 + 128 = 195. Bit 7
        /// follows the GZip setting even when nothing was compressed, so the same type uncompressed
        /// gives 131.
        /// </summary>
        private int BuildSerializationFlags(SerializedType serializedType, bool useCompression)
        {
            // First 6 are occupied for the data type
            byte[] typeBytes = BitConverter.GetBytes((int)serializedType);
            BitArray flags = new BitArray(typeBytes);

            // Bit 6 is for compression
            flags[6] = useCompression;

            // Bit 7 if for compression algorithm
            flags[7] = this.CompressionAlgorithm == CompressionAlgorithm.GZip;

            int[] serializationFlags = new int[1];
            // BitArray keeps bit i of the source at index i, so on a little-endian machine copying
            // all 32 bits back into one int rebuilds the number with only the two flag bits
            // changed.
            flags.CopyTo(serializationFlags, 0);
            return serializationFlags[0];
        }

        /// <summary>
        /// Reverses BuildSerializationFlags: for example, 195 gives type 3, compressed, GZip.
        /// </summary>
        private void ExtractSerializationFlags(int flags, out SerializedType type, out bool useCompression, out CompressionAlgorithm compressionAlgorithm)
        {
            BitArray bitArrayFlags = new BitArray(new int[] { flags });
            // A copy is cleared so that bits 6 and 7 can still be read from the original after the
            // type is extracted.
            BitArray actualTypeFlags = new BitArray(bitArrayFlags);
            // Clear bits 6 and 7 (compression and compression algorithm) so that only the data type remains
            actualTypeFlags[6] = false;
            actualTypeFlags[7] = false;
            byte[] actualTypeFlagsBytes = new byte[4];
            actualTypeFlags.CopyTo(actualTypeFlagsBytes, 0);
            type = (SerializedType)BitConverter.ToInt32(actualTypeFlagsBytes, 0);
            useCompression = bitArrayFlags[6];
            // A clear bit 7 means Deflate even for uncompressed items; the algorithm is only used
            // when bit 6 is set.
            compressionAlgorithm = bitArrayFlags[7] ? CompressionAlgorithm.GZip : CompressionAlgorithm.Deflate;
        }

        #endregion
    }

    /// <summary>
    /// Bytes becomes the data block and its length the byte count in the command header;
    /// SerializationFlags goes into the flags field.
    /// </summary>
    internal class SerializationResult
    {
        public byte[] Bytes { get; set; }
        public int SerializationFlags { get; set; }
    }
}
