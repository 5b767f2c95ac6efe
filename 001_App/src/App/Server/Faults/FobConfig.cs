using System.Collections.Generic;

namespace App.Server.Faults {
/// <summary>
/// The configuration the server wants on a fob. The old access code, when the server sends one,
/// is the code the fob still holds from its previous system; a delete resets the fob.
/// </summary>
internal class FobConfig {

	private string serial;
	private string systemCode;
	private long configId;
	private bool delete;
	private AccessCode accessCode;
	private AccessCode oldAccessCode;
	private List<byte[]> configFiles;
	private bool accountEnabled;
	private bool keyEnabled;

	private FobConfig() {
	}

	public AccessCode GetAccessCode() {
		return accessCode;
	}

	public AccessCode GetOldAccessCode() {
		return oldAccessCode;
	}

	public void SetOldAccessCode(AccessCode oldAccessCode) {
		this.oldAccessCode = oldAccessCode;
	}

	/// <summary>
	/// With no old code to open the fob, the new code is what is written and used.
	/// </summary>
	public bool ShouldUpdateAccessCode() {
		return oldAccessCode == null || !oldAccessCode.IsServerIssued();
	}

	/// <summary>
	/// A fob that is being deleted keeps the old code it opens with; the reset uses that code.
	/// </summary>
	public bool KeepsOldAccessCode() {
		return delete;
	}

	/// <summary>
	/// When the fob rejects the code tried first, the new code may be tried only if a server
	/// issued it.
	/// </summary>
	public bool AllowsAccessCodeFallback() {
		return accessCode.IsServerIssued();
	}

	public bool IsDelete() {
		return delete;
	}

	public bool IsReset() {
		return delete;
	}

	public long GetConfigId() {
		return configId;
	}

	public List<byte[]> GetConfigFiles() {
		return configFiles;
	}

	public class Builder {

		private FobConfig config = new FobConfig();

		public Builder WithSerial(string serial) {
			config.serial = serial;
			return this;
		}

		public Builder WithSystemCode(string systemCode) {
			config.systemCode = systemCode;
			return this;
		}

		public Builder WithConfigId(long configId) {
			config.configId = configId;
			return this;
		}

		public Builder WithDelete(bool delete) {
			config.delete = delete;
			return this;
		}

		public Builder WithAccessCode(AccessCode accessCode) {
			config.accessCode = accessCode;
			return this;
		}

		public Builder WithOldAccessCode(AccessCode oldAccessCode) {
			config.oldAccessCode = oldAccessCode;
			return this;
		}

		public Builder WithConfigFiles(List<byte[]> configFiles) {
			config.configFiles = configFiles;
			return this;
		}

		public Builder WithAccountEnabled(bool accountEnabled) {
			config.accountEnabled = accountEnabled;
			return this;
		}

		public Builder WithKeyEnabled(bool keyEnabled) {
			config.keyEnabled = keyEnabled;
			return this;
		}

		public FobConfig Build() {
			return config;
		}
	}
}

}
