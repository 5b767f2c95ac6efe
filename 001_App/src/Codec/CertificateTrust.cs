namespace Codec
{
	using System;
	using App.Credentials;
	using System.Security.Cryptography.X509Certificates;
	
	/// <summary>
	/// Trust on first use for server certificates the system does not trust: the fingerprint
	/// first seen for a host is kept (CredentialStore), and later only that one is accepted.
	/// </summary>
	internal static class CertificateTrust
	{
		private static readonly object sync = new object();
		
		public static bool IsTrusted(string url, X509Certificate certificate)
		{
			string name = "CertificateFingerprint_" + new Uri(url).Host;
			string fingerprint = Fingerprint(certificate);
			lock (sync)
			{
				string known = CredentialStore.Read(name);
				if (known == null)
				{
					CredentialStore.Write(name, fingerprint);
					return true;
				}
				return known == fingerprint;
			}
		}
		
		/// <summary>
		/// SHA-256 of the certificate, as colon-separated hex.
		/// </summary>
		internal static string Fingerprint(X509Certificate certificate)
		{
			return ByteConverter.ToHex(ByteConverter.Digest(certificate.GetRawCertData()), true).Replace(' ', ':');
		}
	}
}
