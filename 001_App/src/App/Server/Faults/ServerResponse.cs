using System;
using System.Collections;
using System.Collections.Generic;

using Codec;
using Nordevel;
using SimpleJson;

namespace App.Server.Faults {
/// <summary>
/// A fob server reply (JSON object). Top level: success (bool), reason/detail (a refusal, see
/// ServerRequestException), fob (details object with description), firmware (array of
/// {type, data base64}), status (object with summary), date_time (object handed to the fob),
/// utc_offset, dst_offset (ints), clock_reported (bool), want_reset, and config: {system_code,
/// config_id, account_enabled, key_enabled, access_code_key, access_code_value,
/// old_access_code_key, old_access_code_value (base64), delete (bool), files (array of
/// {slot, data base64})}. Not to be confused with the HTTP ServerResponse in Codec.
/// </summary>
internal class ServerResponse {

	private JsonObject root;
	private List<FirmwareImage> firmware;

	public ServerResponse(string json) {
		try {
			root = (JsonObject) SimpleJson.SimpleJson.DeserializeObject(json);
		} catch (Exception ex) {
			SupportLog.log(ex);
		}
		if (root == null) {
			throw new UserFacingException(I18N._T("cannotParseServerResponse"));
		}
	}

	public bool IsSuccess() {
		return GetBool(root, "success");
	}

	public string GetReason() {
		return GetString(root, "reason");
	}

	public string GetDetail() {
		return GetString(root, "detail");
	}

	public bool Has(string key) {
		return root.ContainsKey(key);
	}

	public bool NeedsFirmwareUpgrade() {
		return GetFirmwareList().Count > 0;
	}

	public List<FirmwareImage> GetFirmwareList() {
		// Decoded once: the fob sync asks for the list three times.
		if (firmware == null) {
			firmware = new List<FirmwareImage>();
			foreach (JsonObject entry in GetArray(root, "firmware")) {
				firmware.Add(new FirmwareImage(GetString(entry, "type"), GetBase64(entry, "data")));
			}
		}
		return firmware;
	}

	public FirmwareImage GetFirmware(string kind) {
		foreach (FirmwareImage image in GetFirmwareList()) {
			if (image.Kind == kind) {
				return image;
			}
		}
		return null;
	}

	public JsonObject GetFobDetails() {
		return GetObject(root, "fob");
	}

	public JsonObject GetStatusInfo() {
		return GetObject(root, "status");
	}

	public JsonObject GetDateTime() {
		return GetObject(root, "date_time");
	}

	public int GetUtcOffset() {
		return root.ContainsKey("utc_offset") ? Convert.ToInt32(root["utc_offset"]) : 0;
	}

	public int GetDstOffset() {
		return root.ContainsKey("dst_offset") ? Convert.ToInt32(root["dst_offset"]) : 0;
	}

	public bool IsClockReported() {
		return GetBool(root, "clock_reported");
	}

	public bool HasConfig() {
		return GetObject(root, "config") != null;
	}

	public string GetSystemCode() {
		return GetString(GetObject(root, "config"), "system_code");
	}

	/// <summary>
	/// -1 when the config carries no id.
	/// </summary>
	public long GetConfigId() {
		JsonObject config = GetObject(root, "config");
		return (config != null && config.ContainsKey("config_id") && config["config_id"] != null) ? Convert.ToInt64(config["config_id"]) : -1;
	}

	public bool IsAccountEnabled() {
		return GetBool(GetObject(root, "config"), "account_enabled");
	}

	public bool IsKeyEnabled() {
		return GetBool(GetObject(root, "config"), "key_enabled");
	}

	public bool IsDeleteRequested() {
		return GetBool(GetObject(root, "config"), "delete");
	}

	public string GetAccessCodeKey() {
		return GetString(GetObject(root, "config"), "access_code_key");
	}

	public string GetAccessCodeValue() {
		return GetString(GetObject(root, "config"), "access_code_value");
	}

	public string GetOldAccessCodeKey() {
		return GetString(GetObject(root, "config"), "old_access_code_key");
	}

	public string GetOldAccessCodeValue() {
		return GetString(GetObject(root, "config"), "old_access_code_value");
	}

	public IEnumerable<byte> GetConfigSlots() {
		List<byte> slots = new List<byte>();
		foreach (JsonObject file in GetArray(GetObject(root, "config"), "files")) {
			slots.Add(Convert.ToByte(file["slot"]));
		}
		return slots;
	}

	public ConfigFile GetConfigFile(byte slot) {
		foreach (JsonObject file in GetArray(GetObject(root, "config"), "files")) {
			if (Convert.ToByte(file["slot"]) == slot) {
				return new ConfigFile(GetBase64(file, "data"));
			}
		}
		return new ConfigFile(null);
	}

	private static JsonObject GetObject(JsonObject o, string key) {
		return (o != null && o.ContainsKey(key)) ? o[key] as JsonObject : null;
	}

	private static IEnumerable GetArray(JsonObject o, string key) {
		IEnumerable array = (o != null && o.ContainsKey(key)) ? o[key] as IEnumerable : null;
		return array ?? new object[0];
	}

	internal static string GetString(JsonObject o, string key) {
		return (o != null && o.ContainsKey(key) && o[key] != null) ? o[key].ToString() : null;
	}

	private static bool GetBool(JsonObject o, string key) {
		return o != null && o.ContainsKey(key) && o[key] != null && Convert.ToBoolean(o[key]);
	}

	private static byte[] GetBase64(JsonObject o, string key) {
		string text = GetString(o, key);
		return text == null ? null : Convert.FromBase64String(text);
	}

	/// <summary>
	/// One config file of the reply; its data is null when the slot is not in the reply.
	/// </summary>
	public class ConfigFile {

		private byte[] data;

		public ConfigFile(byte[] data) {
			this.data = data;
		}

		public byte[] GetData() {
			return data;
		}
	}
}

}
