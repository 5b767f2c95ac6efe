namespace Codec
{
	using System.Collections.Generic;
	
	/// <summary>
	/// The getServerProperties reply: lines of name=value. Names: accountGUID, accountName (the
	/// server's default account), nordevel2Version and nordevel2Path (the newest client and its
	/// installer path), enrollerFirmware (major.minor). A missing name leaves its member null.
	/// </summary>
	public class DeviceConfig
	{
		public string AccountGuid;
		public string AccountName;
		public string Nordevel2Version;
		public string Nordevel2Path;
		
		/// <summary>
		/// The enroller firmware on the server as { major, minor }; null when the server names none.
		/// </summary>
		public int[] EnrollerFirmware;
		
		public DeviceConfig(string text)
		{
			Dictionary<string, string> values = ParseLines(text);
			values.TryGetValue("accountGUID", out this.AccountGuid);
			values.TryGetValue("accountName", out this.AccountName);
			values.TryGetValue("nordevel2Version", out this.Nordevel2Version);
			values.TryGetValue("nordevel2Path", out this.Nordevel2Path);
			string firmware;
			if (values.TryGetValue("enrollerFirmware", out firmware))
			{
				string[] parts = firmware.Split('.');
				this.EnrollerFirmware = new int[] { int.Parse(parts[0]), int.Parse(parts[1]) };
			}
		}
		
		public string Describe()
		{
			return "account \"" + this.AccountName + "\" (" + this.AccountGuid + "), client " + this.Nordevel2Version + ", enroller firmware " + (this.EnrollerFirmware == null ? "none" : this.EnrollerFirmware[0] + "." + this.EnrollerFirmware[1]);
		}
		
		/// <summary>
		/// Lines of name=value; blank lines and lines without '=' are skipped, names and values
		/// are trimmed.
		/// </summary>
		internal static Dictionary<string, string> ParseLines(string text)
		{
			Dictionary<string, string> values = new Dictionary<string, string>();
			foreach (string line in (text ?? "").Split('\n'))
			{
				int eq = line.IndexOf('=');
				if (eq > 0)
				{
					values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			}
			return values;
		}
	}
}
