namespace Codec
{
	using System;
	using System.IO;
	using Microsoft.Win32;
	
	/// <summary>
	/// The issue credentials (auth token and transition code per account GUID) and the other
	/// values kept between runs. They live in the user's registry key, except when
	/// shared-settings.json exists beside NordeVel.exe: then in that file, for every user of the
	/// computer. The file holds one JSON object of names and strings; an empty file is valid.
	/// </summary>
	internal static class CredentialStore
	{
		private const string RegistryPath = "Software\\NordeVel";
		private static readonly object sync = new object();
		
		public static void EnsureRegistryKey()
		{
			Registry.CurrentUser.CreateSubKey(RegistryPath).Close();
		}
		
		public static string GetForceTlsVersion()
		{
			return Read("ForceTlsVersion");
		}
		
		public static string GetAuthToken(string accountGuid)
		{
			return Read("AuthToken_" + accountGuid);
		}
		
		public static void SaveAuthToken(string accountGuid, string token)
		{
			Write("AuthToken_" + accountGuid, token);
		}
		
		/// <summary>
		/// The stored transition code of the account, sent once for an auto transition.
		/// </summary>
		public static string GetTransitionCode(string accountGuid)
		{
			return Read("TransitionCode_" + accountGuid);
		}
		
		public static void SaveTransitionCode(string accountGuid, string value)
		{
			Write("TransitionCode_" + accountGuid, value);
		}
		
		internal static string Read(string name)
		{
			lock (sync)
			{
				string sharedFile = GetSharedFile();
				if (File.Exists(sharedFile))
				{
					SimpleJson.JsonObject values = ReadShared(sharedFile);
					return values.ContainsKey(name) ? (string)values[name] : null;
				}
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
				{
					return key.GetValue(name) as string;
				}
			}
		}
		
		/// <summary>
		/// A null value removes the name.
		/// </summary>
		internal static void Write(string name, string value)
		{
			lock (sync)
			{
				string sharedFile = GetSharedFile();
				if (File.Exists(sharedFile))
				{
					SimpleJson.JsonObject values = ReadShared(sharedFile);
					values.Remove(name);
					if (value != null)
					{
						values[name] = value;
					}
					File.WriteAllText(sharedFile, SimpleJson.SimpleJson.SerializeObject(values));
					return;
				}
				using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
				{
					if (value == null)
					{
						key.DeleteValue(name, false);
					}
					else
					{
						key.SetValue(name, value);
					}
				}
			}
		}
		
		private static string GetSharedFile()
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shared-settings.json");
		}
		
		private static SimpleJson.JsonObject ReadShared(string sharedFile)
		{
			string text = File.ReadAllText(sharedFile);
			if (text.Trim().Length == 0)
			{
				return new SimpleJson.JsonObject();
			}
			return (SimpleJson.JsonObject)SimpleJson.SimpleJson.DeserializeObject(text);
		}
	}
}
