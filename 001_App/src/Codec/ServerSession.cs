/*
 * Opens an authenticated server connection for a device and builds the clients the rest of the app
 * uses. OpenSession runs a fixed sequence. First contactServer fetches server properties,
 * prompting for proxy credentials, adopting a default account and offering an app update as
 * needed. Then deviceIssue gets an auth token from storage, by auto-transition or through the
 * issue prompt, and finally a device status report is sent. The Create methods and OpenServerLink
 * wrap the resulting headers in the client each caller needs, while prompt answers arrive as
 * events from the IEventWaiter or the worker context.
 */
namespace Codec
{
	using System;
	using App.Credentials;
	using App.Server;
	using App.Server.Faults;
	using NordeVel.KeyApi;
	
	internal class ServerSession
	{
		private Nordevel.WorkerContext wrkCtx;
		private IEventWaiter eventWaiter;
		/// <summary>
		/// Static, so once the user declines an update offer, no ServerSession offers it again for
		/// the rest of the process.
		/// </summary>
		private static bool skipServerVersionUpdate = false;
		/// <summary>
		/// When true, contactServer skips its progress message; prompts are still shown.
		/// </summary>
		public bool QuietMode = false;
		
		public ServerSession(Nordevel.WorkerContext pWrkCtx, IEventWaiter pEventWaiter)
		{
			wrkCtx = pWrkCtx;
			eventWaiter = pEventWaiter;
			// Runs on each construction and changes the process-wide ServicePointManager setting,
			// which applies to all later HttpWebRequest connections.
			forceSecurityProtocolIfNeeded();
		}
		
		/// <summary>
		/// A configured TLS version wins when it parses to a nonzero value. Otherwise the current
		/// set is replaced by TLS 1.2 only when it is nonzero, lacks TLS 1.2 and includes SSL 3.
		/// For example, Ssl3|Tls becomes Tls12, while Tls|Tls11 and the zero system default are
		/// left alone.
		/// </summary>
		private void forceSecurityProtocolIfNeeded()
		{
			string forcedTlsVer = CredentialStore.GetForceTlsVersion();
			var tlsProto = FormEncoder.ParseSecurityProtocol(forcedTlsVer);
			if (tlsProto != 0)
			{
				Nordevel.SupportLog.log("Forcing TLS version: " + forcedTlsVer);
				System.Net.ServicePointManager.SecurityProtocol = tlsProto;
			}
			else
			{
				System.Net.SecurityProtocolType currProto = System.Net.ServicePointManager.SecurityProtocol;
				bool none = (int) currProto == 0;
				bool tls12 = (currProto & System.Net.SecurityProtocolType.Tls12) != 0;
				bool ssl3 = (currProto & System.Net.SecurityProtocolType.Ssl3) != 0;
				
				if (!none && !tls12 && ssl3)
				{
					Nordevel.SupportLog.log("Insecure default SecurityProtocol version. Forcing TLS 1.2");
					System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
				}
			}
		}
		
		/// <summary>
		/// The previous proxy settings are offered as the prompt's suggestion. The ProxyLogin event
		/// carries the user name in Extra and the password in Text.
		/// </summary>
		private Nordevel.ProxySettings proxyPrompt(ProxyAuthRequiredException ex, Nordevel.ProxySettings suggestion)
		{
			this.wrkCtx.getWUI().wrkPromptProxyAuth(ex.Host, suggestion);
			
			AppEvent res = eventWaiter.WaitFor(Category.ProxyLogin);
			
			return new Nordevel.ProxySettings() { user = res.Extra, pass = res.Text };
		}
		
		/// <summary>
		/// Shows the digits prompt with the last entry filled in and returns the Code of the
		/// DigitsEntered event.
		/// </summary>
		private string wrkPromptForLink(string previousEntry)
		{
			this.wrkCtx.getWUI().wrkPromptForDigits(Nordevel.I18N._T("pleaseIssuePortableLink"), previousEntry, 8, 8, null, false, "");
			return eventWaiter.WaitFor(Category.DigitsEntered).Code;
		}
		
		private string getCommId(DeviceId device)
		{
			// Which comm ID is used depends on the device kind. USB keys and NordeVel2 devices
			// use comm IDs configured in the UI, and any other device uses its own display string.
			if (device.IsUsbKey() || device.IsUsbKeyFinal())
			{
				return this.wrkCtx.getSettingsFromUI().USBKeyCommID;
			}
			else if (device.IsNordeVel2())
			{
				return this.wrkCtx.getSettingsFromUI().NordeVel2CommID;
			}
			else
			{
				return device.ToSerialString(' ');
			}
		}
		
		/// <summary>
		/// Puts an auth token on client by trying a stored token, then auto-transition, then the
		/// issue prompt. With codeIsValid, a stored token is accepted without asking the server. A
		/// rejected or missing token is cleared before falling through. Without a device, as when
		/// CreateDefaultClient passes null, auto-transition is skipped.
		/// </summary>
		private void deviceIssue(ServerClient client, DeviceId device, bool codeIsValid = false)
		{
			// if we have an auth token, see if it's valid
			string authToken = CredentialStore.GetAuthToken(client.Properties.AccountGuid);
			if (!ByteConverter.IsNullOrEmpty(authToken))
			{
				client.AuthToken = authToken;
				
				if (codeIsValid)
				{
					return;
				}
				
				if (client.CheckAuthToken())
				{
					Nordevel.SupportLog.log("auth token is good");
					return;
				}
				
				Nordevel.SupportLog.log("auth token was denied");
			}
			
			client.AuthToken = null;
			
			if (device != null)
			{
				string commKey = this.getCommId(device);
				string transitionCode = CredentialStore.GetTransitionCode(client.Properties.AccountGuid);
				// Sends the device's comm ID with any stored transition code; a null result means
				// the server refused the transition.
				string authCode = client.AutoTransition(commKey, transitionCode);
				if (authCode != null)
				{
					Nordevel.SupportLog.log("auto transtion worked");
					CredentialStore.SaveAuthToken(client.Properties.AccountGuid, authCode);
					client.AuthToken = authCode;
					
					// The stored transition code is cleared once it has produced a token, so it is
					// not sent again.
					CredentialStore.SaveTransitionCode(client.Properties.AccountGuid, null);
					
					return;
				}
				Nordevel.SupportLog.log("auto transtion denied");
			}
			
			// no token; try the issue password and issue dialog
			this.issueDeviceUI(client);
		}
		
		private void issueDeviceUI(ServerClient client)
		{
			Nordevel.SettingsFromUI localSettings = wrkCtx.getSettingsFromUI();
			string uniquePortableDeviceLink = localSettings.issuePassword;
			string issuanceCode = null;
			AuthResponse authResponse = null;
			
			// A preset issue password is tried once before any prompt. UnknownIssueNumber only means
			// falling through to the prompt; any other status ends the method.
			if (ByteConverter.IsNullOrEmpty(uniquePortableDeviceLink) == false)
			{
				try
				{
					authResponse = client.IssueStrongKey(uniquePortableDeviceLink);
				}
				catch (ServerStatusException ex)
				{
					if (ex.Status != ServerStatus.UnknownIssueNumber)
					{
						throw;
					}
				}
			}
			
			// Keeps prompting until the server issues a key. UnknownIssueNumber and TransitionDenied
			// let the user retry, and cancelling turns into a user-facing "not issued" error.
			while (authResponse == null)
			{
				// A cancel already queued is raised here, outside the try. It therefore leaves as
				// CanceledException rather than as the user-facing "not issued" error below.
				wrkCtx.CheckCancel(0);
				try
				{
					// The previous entry is passed back, so a rejected code stays in the prompt
					// for correction.
					issuanceCode = wrkPromptForLink(issuanceCode);
					authResponse = client.IssueStrongKey(issuanceCode);
				}
				catch (ServerStatusException ex)
				{
					if (ex.Status == ServerStatus.UnknownIssueNumber || ex.Status == ServerStatus.TransitionDenied)
					{
						continue;
					}
					else
					{
						throw;
					}
				}
				catch (CanceledException)
				{
					Nordevel.SupportLog.log("issue prompt canceled");
					throw new UserFacingException(Nordevel.I18N._T("device.not.issued.with.server"));
				}
			}
			
			// Stored under the account GUID the server returned, so later sessions for that
			// account can reuse it.
			CredentialStore.SaveAuthToken(authResponse.AccountGuid, authResponse.AuthToken);
			client.AuthToken = authResponse.AuthToken;
		}
		
		private DeviceConfig contactServer()
		{
			Nordevel.ProxySettings proxy = null;
			bool firstTime = true;
			
			while (true)
			{
				wrkCtx.CheckCancel(0);
				if (firstTime)
				{
					firstTime = false;
				}
				else
				{
					System.Threading.Thread.Sleep(125);
				}
				
				Nordevel.SettingsFromUI localSettings = wrkCtx.getSettingsFromUI();
				if (ByteConverter.IsNullOrEmpty(localSettings.ServerURL) == true || !localSettings.ServerURL.StartsWith("https://"))
				{
					throw new UserFacingException(Nordevel.I18N._T("noServerSetup"));
				}
				
				ServerClient client = new ServerClient(wrkCtx);
				
				if (!QuietMode)
				{
					wrkCtx.getWUI().wrkProgress(Nordevel.I18N._T("contacting.server"), ByteConverter.SanitizeUrl(client.GetBaseUrl()));
				}
				
				try
				{
					DeviceConfig serverProps = client.GetServerProperties();
					
					Nordevel.SupportLog.log("Server is " + serverProps.Describe());
					
					if (serverProps.Nordevel2Version != null && serverProps.Nordevel2Path != null)
					{
						string ourVersion = wrkCtx.getNordeVelVersionString();
						Nordevel.SupportLog.log("Server has " + serverProps.Nordevel2Version + " at " + serverProps.Nordevel2Path);
						string skipUpdateVersion = Nordevel.Properties.Settings.Default.skipUpdate;
						bool skipUpdateBox = Nordevel.Properties.Settings.Default.skipUpdateChkBox;
						// The offer needs all of these: our version is older, the user has not
						// declined this run, this exact version is not saved as skipped, and the
						// skip box is off. For example, ours 2.3 and the server's 2.4 with
						// skipUpdate "2.4" show no offer.
						if (ByteConverter.CompareVersions(ourVersion, serverProps.Nordevel2Version) < 0 && skipServerVersionUpdate == false && !skipUpdateVersion.Equals(serverProps.Nordevel2Version) && skipUpdateBox == false)
						{
							deviceCommuniationServerUpgradeCheck(client, serverProps.Nordevel2Version, serverProps);
						}
					}
					
					if (ByteConverter.IsNullOrEmpty(client.GetAccountName()) == true)
					{
						if (serverProps.AccountName == null || serverProps.AccountName.Length == 0)
						{
							throw new UserFacingException(Nordevel.I18N._T("account.not.found"));
						}
						
						Nordevel.SupportLog.log("Using default account \"" + serverProps.AccountName + "\"");
						wrkCtx.getWUI().wrkUpdateServerAccount(serverProps.AccountName);
						
						continue;
					}
					
					return serverProps;
				}
				catch (ProxyAuthRequiredException ex)
				{
					proxy = this.proxyPrompt(ex, proxy);
					
					proxy.applyGlobally();
					wrkCtx.getWUI().wrkProgress(Nordevel.I18N._T("trying.proxy.credentials"), "");
				}
			}
		}
		
		/// <summary>
		/// On a yes, the user picks a folder and the installer is downloaded. The file is named
		/// after the last "/" segment of the path, with backslashes turned into underscores, and is
		/// written under a "-incomplete" suffix and then renamed. A path ending "/setup.exe" gives
		/// "setup.exe-incomplete", then "setup.exe". A second yes throws StopWorkException to end
		/// the worker, and a first answer of no marks updates skipped for this process.
		/// </summary>
		private void deviceCommuniationServerUpgradeCheck(ServerClient client, string latestVersion, DeviceConfig serverProps)
		{
			Nordevel.WorkerUpdateUI workerUI = wrkCtx.getWUI();
			string ourVersion = wrkCtx.getNordeVelVersionString();
			string versionURL = serverProps.Nordevel2Path;
			workerUI.wrkShowConfirmUpdate(Nordevel.I18N._T("serverHasNewerVersion", serverProps.Nordevel2Version, ourVersion), Nordevel.I18N._T("download"), Nordevel.I18N._T("later"), Nordevel.I18N._T("skip.update"), latestVersion);
			
			AppEvent res = wrkCtx.WaitForAppEvent(Category.Confirmation);
			if (res.Confirmed == true)
			{
				// User wants to download the software
				workerUI.wrkShowChooseFolderDialog(Nordevel.I18N._T("select.a.folder.to.download.the.installer.into"));
				AppEvent fldChoiceRes = wrkCtx.WaitForAppEvent(Category.FolderChosen);
				string chosenFilename;
				int lastSlash = versionURL.LastIndexOf("/");
				
				if (lastSlash >= 0)
				{
					chosenFilename = versionURL.Substring(lastSlash + 1);
				}
				else
				{
					chosenFilename = versionURL;
				}
				
				chosenFilename = chosenFilename.Replace('\\', '_');
				
				string dlSuffix = "-incomplete";
				string chosenIncompleteFile = System.IO.Path.Combine(fldChoiceRes.Data, chosenFilename + dlSuffix);
				
				Nordevel.SupportLog.log("Downloading to " + chosenIncompleteFile);
				client.DownloadFile(versionURL, chosenIncompleteFile);
				
				// Strips the 11-character suffix to get the final path.
				string chosenFile = chosenIncompleteFile.Substring(0, chosenIncompleteFile.Length - dlSuffix.Length);
				// Deletes any earlier file of that name first, since File.Move throws when the
				// destination exists.
				System.IO.File.Delete(chosenFile);
				System.IO.File.Move(chosenIncompleteFile, chosenFile);
				
				workerUI.wrkShowConfirm(Nordevel.I18N._T("the.installer.was.downloaded.to.n.n.n.nplease.exit.nordevel.and.run.the.installer", chosenFile), Nordevel.I18N._T("exit"), Nordevel.I18N._T("cancel"));
				
				res = wrkCtx.WaitForAppEvent(Category.Confirmation);
				if (res.Confirmed == true)
				{
					// User wants to exit and install new version.
					Nordevel.SupportLog.log("Exiting...");
					throw new StopWorkException();
				}
			}
			else
			{
				skipServerVersionUpdate = true;
				Nordevel.SupportLog.log("Version upgrade was skipped");
			}
		}
		
		/// <summary>
		/// Properties must come first because deviceIssue reads the account GUID from
		/// client.Properties, and an empty GUID means the server cannot serve this client. With
		/// codeIsValid, the stored token is not rechecked and no status report is sent; the report
		/// also needs a device.
		/// </summary>
		public ServerClient OpenSession(DeviceId device, bool codeIsValid = false)
		{
			// find server and query it for limits and default status and latest version
			DeviceConfig serverProps = this.contactServer();
			
			if (ByteConverter.IsNullOrEmpty(serverProps.AccountGuid))
			{
				throw new UserFacingException(Nordevel.I18N._T("serverTooOldForClient"));
			}
			
			ServerClient client = new ServerClient(wrkCtx);
			client.Properties = serverProps;
			
			this.deviceIssue(client, device, codeIsValid);
			
			if (!codeIsValid && device != null)
			{
				client.SendStatusReport(KeyCommandBuilder.BuildKeyPacket(device, null));
			}
			
			return client;
		}
		
		/// <summary>
		/// Always opens a full session with codeIsValid false and returns only its request headers.
		/// </summary>
		public ServerHeaders GetSessionInfo(DeviceId device)
		{
			return this.OpenSession(device, false).BuildHeaders();
		}
		
		public KeyServiceClient CreateAuditClient(DeviceId device)
		{
			KeyServiceClient res = new KeyServiceClient(this.GetSessionInfo(device));
			res.CachedServerInfo = res.GetServerInfo();
			
			res.GetCommunicatorInfo();
			
			return res;
		}
		
		public LockServiceClient CreateRegistrationClient(DeviceId device)
		{
			LockServiceClient res = new LockServiceClient(this.GetSessionInfo(device));
			res.CheckAuth();
			return res;
		}
		
		public FobServerClient CreateDesfireClient(DeviceId device)
		{
			return new FobServerClient(this.GetSessionInfo(device));
		}
		
		/// <summary>
		/// Passes no device, so the session skips auto-transition and the status report.
		/// </summary>
		public DiagnosticsUploader CreateDefaultClient()
		{
			return new DiagnosticsUploader(this.GetSessionInfo(null));
		}
		
		/// <summary>
		/// Sends the same status report that OpenSession sends, for a caller that already holds a
		/// client.
		/// </summary>
		public void SendAuthPayload(ServerClient client, DeviceId device)
		{
			client.SendStatusReport(KeyCommandBuilder.BuildKeyPacket(device, null));
		}
		
		/// <summary>
		/// Passes codeIsValid through and returns both the ServerClient and a KeyServiceClient
		/// built from its headers.
		/// </summary>
		public SessionResult OpenServerLink(DeviceId device, bool codeIsValid)
		{
			SessionResult res = new SessionResult() { Session = this.OpenSession(device, codeIsValid) };
			res.Client = new KeyServiceClient(res.Session.BuildHeaders());
			
			return res;
		}
	}
}
