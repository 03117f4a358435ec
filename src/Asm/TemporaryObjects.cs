/*
 * Keeps a per-user list of registration records in a JSON file under the program data directory,
 * and returns the exported private blob of a named machine key. Every PersistentData operation
 * starts with Load, which sets the file path and reads the file only when the in-memory list is
 * empty. Operations that change records then call Save, which writes the whole list and clears it,
 * so the next Load rereads the file. Lookups that don't save leave the list cached until a later
 * Save or Unload. AsmToken stands apart: it opens or creates a named P-256 CNG key and exports it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

using FidoManager.Uaf.Asm;

using log4net;


namespace FidoManager.Asm
{
	internal class AsmToken
	{
		private static readonly ILog m_Log = LogManager.GetLogger(typeof(AsmOrchestrator));

		/// <summary>
		/// Reuses the named key when it exists and otherwise creates one whose creation parameters
		/// allow plaintext export, which the private blob export needs. Any exception is logged and
		/// the method returns null, so callers must handle a null token.
		/// </summary>
		public static byte[] GetToken()
		{
			byte[] token = null;
			string KeyName = "Intel FIDO AsmToken";
			try
			{
				CngKey key;
				var keycp = new CngKeyCreationParameters { ExportPolicy = CngExportPolicies.AllowPlaintextExport };
				if (CngKey.Exists(KeyName))
				{
					key = CngKey.Open(KeyName);
				}
				else
				{
					key = CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, keycp);
				}


				m_Log.DebugFormat("Key UniqueName = {0}", key.UniqueName);
				token = key.Export(CngKeyBlobFormat.EccPrivateBlob);
			}
			catch (CryptographicException ex)
			{
				m_Log.Error("Exception Getting Token", ex);
			}
			catch (Exception ex)
			{
				m_Log.Error("Exception Getting Token", ex);
			}

			return token;
		}
	}

	class PersistentData
	{
		private string m_Filename;

		/// <summary>
		/// Between a Load and the following Save this holds the whole file's contents; an empty
		/// list means the next Load reads the file again.
		/// </summary>
		private List<RegistrationData> m_RegistrationList = new List<RegistrationData>();  // vault of our registration keys
		private static readonly ILog m_Log = LogManager.GetLogger(typeof(PersistentData));


		public PersistentData()
		{
		}

		/// <summary>
		/// Loads first so the new record is appended to what the file already holds; duplicates are
		/// not rejected, and Timestamp is in UTC ticks.
		/// </summary>
		public void Add(String appId, byte[] keyHandle, string keyId, string aaID)
		{
			var registrationData = new RegistrationData()
			{	CallerId = null,
				AAId = aaID,
				AppId = appId,
				KeyHandle = keyHandle,
				KeyId = keyId,
				Timestamp = DateTime.UtcNow.Ticks
			};

			Load();
			m_RegistrationList.Add(registrationData);
			Save();


		}

		/// <summary>
		/// Only the first record matching both IDs is removed; when none matches nothing is saved
		/// and the loaded list stays cached.
		/// </summary>
		public bool Remove(string keyId, string appId)
		{
			bool result = false;
			Load();

			// Find the entry to remove
			var registrationData = m_RegistrationList?.FirstOrDefault( x =>
				{
					return (x.AppId == appId) && (x.KeyId == keyId);
				}
			);

			if (registrationData != null)
			{
				// Delete the entry found and save the database
				result = m_RegistrationList.Remove(registrationData);
				Save();
			}

			return result;
		}

		/// <summary>
		/// Saves and returns true only when at least one record was removed.
		/// </summary>
		public bool RemoveByAppId(String appId)
		{
			bool result = false;
			Load();

			//
			// Find all the keys with the specified AppID and delete them
			//
			if (m_RegistrationList.RemoveAll(x =>
			{
				return (x.AppId == appId);
			}
			) > 0)
			{
				Save();
				result = true;
			}

			return result;
		}

		public bool RemoveByAaid(string aaid, string appId)
		{
			bool result = false;
			Load();

			// Find all the keys with specified AAId and AppId to remove
			if (m_RegistrationList.RemoveAll(x =>
			{
				return ((x.AppId == appId) && (x.AAId == aaid));
			}) > 0)
			{
				Save();
				result = true;
			}

			return result;
		}


		/// <summary>
		/// Find the last registration matching the application ID and one of the key IDs of the request
		/// </summary>
		/// <param name="authIn">The authentication request.</param>
		/// <returns>The matching registration, or null if none is found.</returns>
		public RegistrationData GetKeyHandle(AuthenticateIn authIn)
		{
			Load();

			// Add appends records in order, so LastOrDefault returns the newest matching
			// registration.
			return m_RegistrationList.LastOrDefault(d =>
			{
				return (d.AppId == authIn.appID)
				&& authIn.keyIDs.Any(kId => kId == d.KeyId);
			});
		}


		public RegistrationData GetMostRecentKeyHandle(string appId, string aaId)
		{
			Load();
			return m_RegistrationList.LastOrDefault(d =>
			{
				return d.AppId == appId
					&& d.AAId == aaId
					;
			});
		}

		/// <summary>
		/// The registrations of an authenticator, copied out of the store.
		/// </summary>
		public List<RegistrationData> GetByAaid(string aaId)
		{
			Load();
			// ToList gives the caller its own list, but the records in it are the same objects
			// held in the cached list.
			return m_RegistrationList.Where(d => d.AAId == aaId).ToList();
		}

		public Boolean HasKeyId(string keyId)
		{
			Load();

			return m_RegistrationList.Any(d =>
			{
				return keyId == d.KeyId;
			});
		}

		public bool HasAaid(string aaid)
		{
			Load();

			return m_RegistrationList.Any(d =>
			{
				return aaid == d.AAId;
			});
		}

		public bool HasAaidAppId(string aaid, string appid)
		{
			Load();

			return m_RegistrationList.Any(d =>
			{
				return aaid == d.AAId &&
					   appid == d.AppId;
			});
		}

		/// <summary>
		/// Only the first record with this key ID is changed; with no match nothing is saved.
		/// </summary>
		public void UpdateKeyHandle(string keyId, byte[] newKeyHandle)
		{
			Load();

			var r = m_RegistrationList.FirstOrDefault(d =>
			{
				return d.KeyId == keyId;
			});

			if (r != null)
			{
				r.KeyHandle = newKeyHandle;
				Save();
			}

		}

		/// <summary>
		/// Emptying the list makes the next Load read the file instead of reusing cached records.
		/// </summary>
		public void Unload()
		{
			m_RegistrationList.Clear();
			m_Filename = null;
		}

		/// <summary>
		/// The file name is the SHA-256 of the current user's SID string in ASCII, as lowercase
		/// hex: 32 hash bytes become 64 characters, followed by ".txt".
		/// </summary>
		string CreateUserFileName()
		{
			string sid = new Win32Bridge.Identity().GetCurrentUserSidString();
			var byteSid = System.Text.Encoding.ASCII.GetBytes(sid);
			var hashSid = System.Security.Cryptography.SHA256.Create().ComputeHash(byteSid);
			var stringSid = new System.Text.StringBuilder();
			for (int k = 0; k < hashSid.Length; k++)
			{
				stringSid.Append(hashSid[k].ToString("x2"));
			}
			return stringSid.ToString() + ".txt";
		}


		/// <summary>
		/// The file is replaced with the full list. If writing fails, the exception is only logged
		/// and the list is kept in memory.
		/// </summary>
		void Save()
		{
			try
			{
				string data = Newtonsoft.Json.JsonConvert.SerializeObject(m_RegistrationList);
				System.IO.File.WriteAllText(m_Filename, data);
				m_Log.Debug(string.Format("List Length is {0}", m_RegistrationList?.Count));
				m_RegistrationList?.Clear();
			}
			catch (Exception ex)
			{
				m_Log.Error("Error Writing serialized data", ex);
			}
			m_Filename = null;
		}

		/// <summary>
		/// A missing file leaves the list empty. JSON that deserializes to null is replaced with an
		/// empty list. A read or parse exception is logged and leaves the list as it was.
		/// </summary>
		void Load()
		{
			try
			{
				// A non-empty cached list is reused without reading the file; m_Filename is set
				// first, so a Save after a failed one writes to the file again.
				m_Filename = Constants.ProgramDataDirectory + CreateUserFileName();
				if (m_RegistrationList?.Count > 0)
				{
					return;
				}
				if (System.IO.File.Exists(m_Filename))
				{
					m_RegistrationList.Clear();
					
					string data = System.IO.File.ReadAllText(m_Filename);

					m_RegistrationList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<RegistrationData>>(data);
					if (m_RegistrationList == null)
					{
						m_Log.Debug("Corrupted ASM Database");
						m_RegistrationList = new List<RegistrationData>();
					}
				}
				else
				{
					m_Log.Debug("File not found: will be created on save ");
				}
				m_Log.Debug(string.Format("List Length is {0}", m_RegistrationList?.Count));
			}
			catch (Exception ex)
			{
				m_Log.Error("Error reading serialized data", ex);
			}
		}
	}

	/// <summary>
	/// Json.NET serializes these properties as the file's record shape; Add always leaves CallerId
	/// null.
	/// </summary>
	class RegistrationData
	{
		public RegistrationData()
		{
		}

		public string CallerId { get; set; }
		public string AAId { get; set; }
		public string AppId { get; set; }
		public byte[] KeyHandle { get; set; }
		public string KeyId { get; set; }
		public Int64 Timestamp { get; set; }
	}
}
