/*
 * Parses and builds tag-length-value buffers in which each entry is a 2-byte tag, a 2-byte length
 * and that many value bytes, converted with BitConverter in the machine's byte order. Parsed or
 * added values are kept per tag in a dictionary of lists, so a tag may repeat and getters take an
 * index into its list. ToBytes writes the dictionary back, grouping all values of one tag together
 * in the order the dictionary enumerates them. Getters return null or 0 when a tag or index is
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using log4net;

using FidoManager.Asm;
using FidoManager.Uaf.Asm;
using System.IO;

namespace FidoManager.Asm
{
	public class TlvHelper
	{
		private const int BYTES_IN_TAG = 2;
		private const int BYTES_IN_LENGTH = 2;
		/// <summary>
		/// Each tag maps to its values in insertion order; a value can be null when it was parsed
		/// with length 0.
		/// </summary>
		private Dictionary<UInt16, List<byte[]>> m_Tlv = new Dictionary<UInt16, List<byte[]>>();

		System.Text.Encoding encoder = System.Text.Encoding.ASCII;

		public TlvHelper() { }

		/// <summary>
		/// Throws FormatException when a header or a value runs past the end of the buffer.
		/// </summary>
		public TlvHelper(byte[] tlv, bool nested = false)
		{
			int i = 0;
			while (i < tlv.Length)
			{
				// verify remaining buffer has enough space left for the tag and length
				if (i + BYTES_IN_TAG + BYTES_IN_LENGTH > tlv.Length)
				{
					throw new FormatException("Incorrect format in TLV (Incomplete header)");
				}

				UInt16 tag = BitConverter.ToUInt16(tlv, i); i += BYTES_IN_TAG;
				UInt16 length = BitConverter.ToUInt16(tlv, i); i += BYTES_IN_LENGTH;

				// If this is a first pass with nested TLV and this is the last element of outter TLV, then we
				// need to figure out what inner TLV is (while outer TLV is dealt with during second pass)
				if (nested && i + length == tlv.Length)
				{
					if (i + BYTES_IN_TAG + BYTES_IN_LENGTH > tlv.Length)
					{
						throw new FormatException("Incorrect format in TLV (Incomplete header)");
					}
					tag = BitConverter.ToUInt16(tlv, i); i += BYTES_IN_TAG;
					length = BitConverter.ToUInt16(tlv, i); i += BYTES_IN_LENGTH;

					nested = false;
				}

				// A zero length stores a null value rather than an empty array, so getters must
				// check for null; ToBytes writes such an entry with length 0.
				byte[] value = null;
				if (length > 0)
				{
					value = new byte[length];

					// Verify that the buffer size is enough to satisfy length
					if (i + length > tlv.Length)
					{
						throw new FormatException("Incorrect format in TLV: Length not satisfied for tag " + tag.ToString());
					}

					Array.Copy(tlv, i, value, 0, length);
					i += length;
				}

				List<byte[]> valueList;
				if (!m_Tlv.TryGetValue(tag, out valueList))
				{
					valueList = new List<byte[]>();
					valueList.Add(value);
					m_Tlv.Add(tag, valueList);
				}
				else
				{
					valueList.Add(value);
				}
			}
		}

		/// <summary>
		/// Starts the structure with one empty value for the given tag.
		/// </summary>
		public TlvHelper(UInt16 tag)
		{
			Add(tag, new byte[0]);
		}

		/// <summary>
		/// ASCII encoding turns characters outside ASCII into '?'; a null string is stored as an
		/// empty value.
		/// </summary>
		public void Add(UInt16 tag, string value)
		{
			if (null != value)
				Add(tag, encoder.GetBytes(value));
			else
				Add(tag, new byte[0]);
		}

		public void Add(UInt16 tag, UInt16 value)
		{
			Add(tag, BitConverter.GetBytes(value));
		}

		public void AddByte(UInt16 tag, Byte value)
		{
			byte[] bytes = new byte[1];
			bytes[0] = value;
			Add(tag, bytes);
		}

		public void Add(UInt16 tag)
		{
			Add(tag, new byte[0]);
		}

		public void Add(UInt16 tag, byte[] value)
		{
			List<byte[]> valueList;
			if (!m_Tlv.TryGetValue(tag, out valueList))
			{
				valueList = new List<byte[]>();
				valueList.Add(value);
				m_Tlv.Add(tag, valueList);
			}
			else
			{
				valueList.Add(value);
			}
		}

		public void Remove(UInt16 tag)
		{
			m_Tlv.Remove(tag);
		}

		/// <summary>
		/// Null entries from zero-length parsed values are counted too.
		/// </summary>
		public int GetTagCount(UInt16 tag)
		{
			List<byte[]> valueList = GetValues(tag);
			if (null == valueList)
			{
				return 0;
			}
			return valueList.Count;
		}

		public string GetString(UInt16 tag, int index = 0)
		{
			List<byte[]> valueList = GetValues(tag);
			if (null != valueList && valueList.Count > index && null != valueList[index])
			{
				return encoder.GetString(valueList[index]);
			}
			return null;
		}

		/// <summary>
		/// Reads the first two bytes of the value; a value shorter than two bytes makes
		/// BitConverter throw.
		/// </summary>
		public ushort GetUint16(UInt16 tag, int index = 0)
		{
			List<byte[]> valueList = GetValues(tag);
			if (null != valueList && valueList.Count > index && null != valueList[index])
			{
				return BitConverter.ToUInt16(valueList[index], 0);
			}
			return 0;
		}

		public byte GetByte(UInt16 tag, int index = 0)
		{
			List<byte[]> valueList = GetValues(tag);
			if ((null != valueList) && (valueList.Count > index) && (valueList[index] != null) && (valueList[index].Length != 0))
				return valueList[index][0];
			return 0;
		}

		/// <summary>
		/// Unlike the other getters, this can return a null element for a parsed zero-length value.
		/// </summary>
		public byte[] GetBytes(UInt16 tag, int index = 0)
		{
			List<byte[]> valueList = GetValues(tag);
			if (null != valueList && valueList.Count > index)
			{
				return valueList[index];
			}
			return null;
		}

		/// <summary>
		/// For a tag holding a 3-byte value and a null value, the size is (4+3)+(4+0) = 11 bytes.
		/// </summary>
		public byte[] ToBytes()
		{
			int resultSize = 0;
			int EntryHeader = BYTES_IN_TAG + BYTES_IN_LENGTH; // tag + length

			// Calculate size of entire structure
			foreach (var kvp in m_Tlv)
			{
				// Null values count as empty arrays here and in the copy loop below.
				foreach (var item in kvp.Value.Select(v => v ?? new byte[0]))
				{
					resultSize += EntryHeader;
					resultSize += item.Length;
				}
			}

			byte[] result = new byte[resultSize];

			// Actually copy data elements to the buffer
			int bufferPos = 0;
			foreach (var kvp in m_Tlv)
			{
				foreach (var item in kvp.Value.Select(v => v ?? new byte[0]))
				{
					Array.Copy(BitConverter.GetBytes(kvp.Key), 0, result, bufferPos, BYTES_IN_TAG);
					Array.Copy(BitConverter.GetBytes((UInt16)item.Length), 0, result, bufferPos + BYTES_IN_LENGTH, BYTES_IN_LENGTH);
					Array.Copy(item, 0, result, bufferPos + EntryHeader, item.Length);

					bufferPos += EntryHeader + item.Length;
				}
			}

			return result;
		}

		/// <summary>
		/// With the Conditional attribute, calls to this method are compiled out unless PREPROD is
		/// defined.
		/// </summary>
		[Conditional("PREPROD")]
		internal void SaveToFile(string name)
		{
			string path = Constants.ProgramDataDirectory + name + ".bin";
			File.WriteAllBytes(path, this.ToBytes());
		}

		[Conditional("PREPROD")]
		internal static void SaveToFile(string name, byte[] bytesToSave)
		{
			string path = Constants.ProgramDataDirectory + name + ".bin";
			File.WriteAllBytes(path, bytesToSave);
		}
		/// <summary>
		/// A missing tag is logged at debug level and reported as null, which each getter turns
		/// into its default.
		/// </summary>
		private List<byte[]> GetValues(UInt16 tag)
		{

			if (m_Tlv.ContainsKey(tag))
				return m_Tlv[tag];
			else
			{
				m_Log.DebugFormat("Tag [{0}] Not Found", tag);
				return null;
			}
		}

		private static readonly ILog m_Log = LogManager.GetLogger(typeof(TlvHelper));

	}
}
