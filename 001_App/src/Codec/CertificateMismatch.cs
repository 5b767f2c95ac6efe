namespace Codec
{
	using System;
	using System.Security.Cryptography.X509Certificates;
	
	/// <summary>
	/// The server showed another certificate than the one first seen for its host.
	/// </summary>
	public class CertificateMismatch : Exception
	{
		public readonly string Host;
		public readonly string Fingerprint;
		
		public CertificateMismatch(string url, X509Certificate certificate)
			: this(new Uri(url).Host, CertificateTrust.Fingerprint(certificate))
		{
		}
		
		private CertificateMismatch(string host, string fingerprint)
			: base(Nordevel.I18N._T("The server {0} presented a certificate other than the one it presented before (fingerprint {1}). Contact your system administrator.", host, fingerprint))
		{
			this.Host = host;
			this.Fingerprint = fingerprint;
		}
	}
}
