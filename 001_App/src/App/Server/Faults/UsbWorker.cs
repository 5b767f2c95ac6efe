/*
 * Runs a background thread that repeatedly looks for exactly one supported USB device, hands it to
 * the handler for its product ID, and turns failures into UI messages. Other threads send it work
 * only through a blocking event queue. The worker and its handlers read that queue through
 * CheckCancel, CheckAppEvent and WaitForAppEvent, and HandleEvent turns cancel, stop and deferred
 * events into exceptions that unwind to workerRun's loop. After an error the loop keeps the
 * message up until it is dismissed, the key is removed or the device is unplugged. Start begins
 * the loop, and a stop request ends it.
 */
namespace App.Server.Faults
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading;
	using App.Credentials;
	using App.Server;
	using Codec;
	using NordeVel.KeyApi;
	using DeviceProtocol;
	
	/// <summary>
	/// Also passed as this to each handler it creates, so handlers pause, read events and reach the
	/// UI through this instance.
	/// </summary>
	public class UsbWorker : Nordevel.WorkerContext, Nordevel.CancelChecker
	{
		private Nordevel.WorkerUpdateUI workerUI;
		private Thread workerThread = null;
		/// <summary>
		/// Written by the worker thread as it exits and read by IsStopped on other threads, both
		/// under lock(this).
		/// </summary>
		private bool workerStopped = false;
		/// <summary>
		/// Paces StationUpgrader.UpgradeDevices to once every 5000 ms. Once the timer is stopped,
		/// IsRunning is false, so the next pass runs the upgrader at once.
		/// </summary>
		private Stopwatch massStorageCheckTimer;
		/// <summary>
		/// The Post methods fill this queue, and workerRun and the CheckAppEvent family drain it.
		/// </summary>
		private BlockingQueue<AppEvent> appEvents;
		private string nordeVelVersionString;
		/// <summary>
		/// Product ID of the device being handled when the last error occurred, or 0 for none.
		/// waitForErrorDismissOrKeyOut reads it and resets it to 0.
		/// </summary>
		private int errorWaitProductId = 0;
		
		/// <summary>
		/// Only sets up state; the thread runs once Start is called.
		/// </summary>
		public UsbWorker(Nordevel.WorkerUpdateUI pWorkerUI, string pNordeVelVersionString)
		{
			workerUI = pWorkerUI;
			appEvents = new BlockingQueue<AppEvent>(4);
			nordeVelVersionString = pNordeVelVersionString;
			massStorageCheckTimer = new Stopwatch();
		}
		
		public string getNordeVelVersionString()
		{
			return nordeVelVersionString;
		}
		
		public void Start()
		{
			workerThread = new Thread(new ThreadStart(this.workerRun));
			workerThread.Start();
		}
		
		public bool IsStopped()
		{
			lock (this)
			{
				return this.workerStopped;
			}
		}
		
		/// <summary>
		/// Called from other threads. The event is acted on the next time the worker reads the
		/// queue, either between devices in workerRun or inside a handler's CheckCancel or wait.
		/// </summary>
		public void PostEvent(Category e)
		{
			appEvents.blockingEnqueue(new AppEvent(e), -1);
		}
		
		public void PostEvent(AppEvent e)
		{
			appEvents.blockingEnqueue(e, -1);
		}
		
		/// <summary>
		/// HandleEvent turns StopRequest into StopWorkException, which ends workerRun's loop.
		/// Unlike PostEvent, this passes 250 as the enqueue limit.
		/// </summary>
		public void PostStopRequest()
		{
			appEvents.blockingEnqueue(new AppEvent(Category.StopRequest), 250);
		}
		
		/// <summary>
		/// Cancel becomes CanceledException, which abandons the current device work; the loop keeps
		/// running and repolls at once.
		/// </summary>
		public void PostCancel()
		{
			this.PostEvent(Category.Cancel);
		}
		
		public Nordevel.WorkerUpdateUI getWUI()
		{
			return workerUI;
		}
		
		/// <summary>
		/// Each pass may first wait out a shown error, then reads at most one event, then checks
		/// settings and polls devices. Exceptions from a pass are caught in the loop, and only
		/// StopWorkException breaks out of it.
		/// </summary>
		private void workerRun()
		{
			// Set after an error is shown, so the next pass first blocks in
			// waitForErrorDismissOrKeyOut and the error stays visible.
			bool clearLastErrorHeader = false;
			// When true, the next event read waits 0 ms instead of 1000 ms. The loop then repolls
			// straight after a finished device, a cancel or an error wait. It is reset to false
			// right after that read.
			bool lastErrorHeaderIsTransient = false;
			bool workerRunNext = true;
			// Time since the previous DeviceException. A DeviceException within 5000 ms of the
			// previous one is shown and held; otherwise the loop only sleeps 250 ms and retries.
			// Example: errors at 0 s, 1.2 s and 8 s give a silent retry, a shown error, then a
			// silent retry.
			Stopwatch lastErrorStopwatch = null;
			// Event carried out of a handler by AppEventException. It is taken ahead of the queue
			// on the next pass and handled with isAsync true.
			AppEvent pushWrkEvent = null;
			
			Nordevel.SupportLog.log("Work Thread started");
			while (true)
			{
				try
				{
					if (clearLastErrorHeader)
					{
						clearLastErrorHeader = false;
						waitForErrorDismissOrKeyOut();
						lastErrorHeaderIsTransient = true;
					}
					
					AppEvent workEvent;
					if (pushWrkEvent != null)
					{
						workEvent = pushWrkEvent;
						pushWrkEvent = null;
					}
					else
					{
						workEvent = appEvents.blockingDequeue(lastErrorHeaderIsTransient ? 0 : 1000);
					}
					
					lastErrorHeaderIsTransient = false;
					if (workEvent != null)
					{
						// With isAsync true, SettingsChanged only pauses 250 ms and CheckUsbDrives
						// runs the drive transfer here, between devices, instead of being
						// deferred.
						HandleEvent(workEvent, true);
					}
					
					if (workerRunNext)
					{
						// Cleared before the try, so a failed registry setup is not retried on
						// later passes. The error is shown, and later passes go on to poll
						// devices.
						workerRunNext = false;
						
						InitStatus.FailureMessage = "internal initialization error. please contact support"; // not translated on purpose
						
						try
						{
							CredentialStore.EnsureRegistryKey();
						}
						catch (Exception initEx)
						{
							Nordevel.SupportLog.log(initEx);
							
							// The cause is logged and replaced with the generic message, which the
							// general catch below then shows and holds.
							throw new Exception(InitStatus.FailureMessage);
						}
					}
					
					workerUI.wrkUpdateFooter("", null);
					
					// With no server URL configured, devices are not polled at all; the pass only
					// shows the setup hint.
					if (getSettingsFromUI().ServerURL.Length == 0)
					{
						workerUI.wrkShowInfo(Nordevel.I18N._T("noServerSetup"));
					}
					else
					{
						// Runs on the first pass, when the timer has not started yet. It also runs
						// after product 374 stops the timer, and whenever more than 5000 ms have
						// passed.
						if (massStorageCheckTimer.IsRunning == false || massStorageCheckTimer.ElapsedMilliseconds > 5000)
						{
							new StationUpgrader(this).UpgradeDevices();
							massStorageCheckTimer.Restart();
						}
						
						// Cleared before the query and set again in workerProcessHardware, so
						// waitForErrorDismissOrKeyOut waits only on the device that was being handled.
						errorWaitProductId = 0;
						
						List<DeviceInfo> devices = DeviceLink.Query(workableWUSBDevices);
						// Zero, one or several matches lead to different results: a wait message
						// chosen by the lock-programming setting, processing of the single device,
						// or a warning with no device touched.
						if (devices.Count == 0)
						{
							if (getSettingsFromUI().useUSBKeyForLockProgramming == true)
							{
								workerUI.wrkWaitUSBCKeyForLockProgramming();
							}
							else
							{
								workerUI.wrkNoDevice(Nordevel.I18N._T("please.plug.in.a.usb.communicator"));
							}
						}
						else if (devices.Count == 1)
						{
							workerProcessHardware(devices[0]);
							// After the device work returns, the next pass reads events without
							// waiting and polls again at once.
							lastErrorHeaderIsTransient = true;
						}
						else
						{
							workerUI.wrkShowWarning(Nordevel.I18N._T("more.than.one.usb.communicator.found.please.unplug.all.but.one"));
						}
					}
				}
				catch (CanceledException)
				{
					Nordevel.SupportLog.log("Canceled");
					
					lastErrorHeaderIsTransient = true;
				}
				catch (StopWorkException)
				{
					break;
				}
				catch (RetryLaterException)
				{
					System.Threading.Thread.Sleep(250);
				}
				catch (DeviceException ex)
				{
					Nordevel.SupportLog.log(ex);
					
					workerUI.wrkCloseDialogs();
					
					if (lastErrorStopwatch != null && lastErrorStopwatch.ElapsedMilliseconds < 5000)
					{
						workerUI.wrkShowError(this.errToString(ex));
						clearLastErrorHeader = true;
					}
					else
					{
						System.Threading.Thread.Sleep(250);
					}
					
					lastErrorStopwatch = new System.Diagnostics.Stopwatch();
					lastErrorStopwatch.Start();
				}
				catch (CertificateMismatch mismatch)
				{
					Nordevel.SupportLog.log(String.Format("UntrustedCertificateEx: host \"{0}\", fingerprint {1}", mismatch.Host, mismatch.Fingerprint));
					
					workerUI.wrkShowError(this.errToString(mismatch));
					clearLastErrorHeader = true;
					
					workerUI.wrkCloseDialogs();
				}
				catch (AppEventException eventEx)
				{
					pushWrkEvent = eventEx.Event;
				}
				catch (Exception ex)
				{
					Nordevel.SupportLog.log(ex);
					
					workerUI.wrkShowError(this.errToString(ex));
					clearLastErrorHeader = true;
					
					workerUI.wrkCloseDialogs();
				}
			}
			
			// Set under the same lock IsStopped uses, before the UI is told that the worker has
			// stopped.
			lock (this)
			{
				workerStopped = true;
			}
			
			workerUI.wrkStopped();
		}
		
		/// <summary>
		/// Handles one found device in three steps: short event-aware pauses, a lock-programming
		/// support check, then opening a DeviceLink and dispatching on product ID. The finally
		/// closes the link even when the handler throws.
		/// </summary>
		private void workerProcessHardware(DeviceInfo usbhw)
		{
			workerUI.wrkShowInfo(Nordevel.I18N._T("connecting.to.usb.communicator"));
			// CheckCancel doubles as a pause that still reacts to events; product 369 gets 1500 ms
			// more.
			CheckCancel(125);
			
			if (usbhw.GetProductId() == 369)
			{
				CheckCancel(1500);
			}
			
			bool lockProgramming = getSettingsFromUI().useUSBKeyForLockProgramming;
			// Only 323 and 372 pass deviceSupportsLockProgramming. With the setting on, every
			// other device is rejected before a link is opened.
			if (lockProgramming && !deviceSupportsLockProgramming(usbhw.GetProductId()))
			{
				throw new UserFacingException(Nordevel.I18N._T("usbcLockProg.notSupportedForThisDevice"));
			}
			
			DeviceLink link = new DeviceLink(usbhw.GetPath());
			// Set only after the link has been constructed. If opening fails, the value stays 0
			// from the pass start, and the error wait goes straight to waiting for dismissal.
			errorWaitProductId = usbhw.GetProductId();
			try
			{
				switch (usbhw.GetProductId())
				{
				// Product 374 gets no device session. The timer is stopped so the next pass runs
				// StationUpgrader at once, and a notice is shown for a short, cancellable pause.
				case 374:
					Nordevel.SupportLog.log("Found USB Station 176 - forcing immediate mass storage check");
					
					massStorageCheckTimer.Stop();
					workerUI.wrkShowInfo(Nordevel.I18N._T("detected.usb.station.with.old.firmware"));
					
					CheckCancel(250);
					break;
				case 355:
					new CardReaderSetup(this).Install(link);
					break;
				case 323:
					new KeyProgrammingSession(this, new LandeRenProgrammer(link, new CancelCallback(CheckCancel))).Run();
					break;
				case 343:
					new FirmwareUpdater(this, link).Execute();
					break;
				case 380:
					new EnrollmentWorker(this, link).Run();
					break;
				case 369:
					new KeyUpdateWorker(this, new UsbKeyLegacy(link)).RunKeyLoop();
					break;
				case 372:
					// With lock programming on, the key's version must report key or lock
					// programming support before a lock session runs. Otherwise the same key
					// object goes through the normal update loop.
					UsbSmartKey smartKey = new UsbSmartKey(link, new CancelCallback(CheckCancel));
					if (lockProgramming)
					{
						DeviceId keyId = smartKey.GetVersion();
						if (!keyId.SupportsKeyProgramming() && !keyId.SupportsLockProgramming())
						{
							throw new UserFacingException(Nordevel.I18N._T("usbcLockProg.notSupportedForThisDevice"));
						}
						
						new KeyProgrammingSession(this, new LockSession(smartKey, new CancelCallback(CheckCancel))).Run();
					}
					else
					{
						new KeyUpdateWorker(this, smartKey).RunKeyLoop();
					}
					break;
				case 328:
					// The serial check and firmware upgrade run before the key loop. An upgrade
					// ends in CanceledException, so the loop only runs on a station already at the
					// target firmware.
					HidStation station = new HidStation(link, new CancelCallback(CheckCancel));
					checkBackCustomDirectStation(station);
					checkUpgradeCustomDirectStation(station);
					new KeyUpdateWorker(this, station).RunKeyLoop();
					break;
				case 324:
					IrEncoderDevice encoder = new IrEncoderDevice(link, new CancelCallback(CheckCancel));
					checkUpgradeIREncoder(encoder);
					new KeyUpdateWorker(this, encoder).RunKeyLoop();
					break;
				default:
					// Reached only for a product ID outside the list the query used, since each
					// listed ID has a case above.
					throw new Exception("Unsupported HID product ID " + usbhw.GetProductId().ToString());
				}
			}
			finally
			{
				link.Close();
			}
		}
		
		/// <summary>
		/// Lock programming is accepted up front only for these two product IDs; 372 is checked
		/// again against the key's version.
		/// </summary>
		private bool deviceSupportsLockProgramming(int pid)
		{
			switch (pid)
			{
				case 323: return true;
				case 372: return true;
				default: return false;
			}
		}
		
		/// <summary>
		/// Chooses the message the user sees for an exception. Types are tested in order and the
		/// first match wins. Device, rejection, coded, protocol and key-programming errors get
		/// fixed translated texts, and several types show their own message. HTTP status errors add
		/// the status in hex, and anything else shows its type name and message.
		/// </summary>
		private string errToString(Exception ex)
		{
			var resString = ex.Message;
			
			if (ex is DeviceException)
			{
				resString = Nordevel.I18N._T("usb.connection.lost");
				return resString;
			}
			else if (ex is RejectedException)
			{
				resString = Nordevel.I18N._T("battlock.lockGone");
				return resString;
			}
			else if (ex is CodedException)
			{
				resString = Nordevel.I18N._T("key.communication.problem.please.make.sure.key.has.good.contact.then.try.again");
				return resString;
			}
			else if (ex is ProtocolException)
			{
				resString = Nordevel.I18N._T("deviceCommandFailed");
				return resString;
			}
			else if (ex is UserFacingException)
			{
				resString = ex.Message;
				return resString;
			}
			else if (ex is CertificateMismatch)
			{
				resString = ex.Message;
				return resString;
			}
			else if (ex is ServerStatusException)
			{
				resString = ex.Message;
				return resString;
			}
			else if (ex is KeyProgrammingException)
			{
				resString = Nordevel.I18N._T("there.was.a.problem.configuring.this.key");
				return resString;
			}
			else if (ex is ApiErrorException)
			{
				var castEx = (ApiErrorException) ex;
				resString = castEx.GetLocalizedMessage();
				return resString;
			}
			else if (ex is HidApiException)
			{
				resString = ex.Message;
				return resString;
			}
			else if (ex is HttpStatusException)
			{
				HttpStatusException protoEx = (HttpStatusException) ex;
				resString = Nordevel.I18N._T("{0}. ({1})", ex.Message, ByteConverter.ToHex16(protoEx.HttpStatus));
				return resString;
			}
			else
			{
				resString = Nordevel.I18N._T("{0}: {1}", new object[] { ex.GetType().Name, ex.Message });
				return resString;
			}
		}
		
		/// <summary>
		/// Lists the only product IDs that waitForErrorDismissOrKeyOut reopens to watch for key
		/// removal; each has a matching reader type there.
		/// </summary>
		private static bool canWaitForKeyOut(int pid)
		{
			return pid == 328 ||
				pid == 324;
		}
		
		/// <summary>
		/// First waits 1750 ms for a dismissal, reading in 500 ms steps, so this phase can run to
		/// just under 2250 ms. It then takes and clears errorWaitProductId. If that device is still
		/// plugged in, product 328 or 324 is reopened, and with a key present the wait ends on key
		/// removal or dismissal. Other products wait for dismissal or unplugging, and every
		/// remaining path ends in a plain wait for ErrorDismissed.
		/// </summary>
		private void waitForErrorDismissOrKeyOut()
		{
			System.Diagnostics.Stopwatch sw1 = new System.Diagnostics.Stopwatch();
			sw1.Start();
			while (sw1.ElapsedMilliseconds < 1750)
			{
				if (isButtonPressOrEvent(500)) { return; }
			}
			
			if (errorWaitProductId != 0)
			{
				int affectedDeviceType = errorWaitProductId;
				// Cleared before the lookup, so a later error that did not involve a device cannot
				// reuse this ID.
				errorWaitProductId = 0;
				DeviceInfo findHW = DeviceLink.Find(affectedDeviceType);
				if (findHW != null)
				{
					if (canWaitForKeyOut(affectedDeviceType))
					{
						Nordevel.SupportLog.log("Reconnecting to USB device for key-out wait");
						DeviceLink link = null;
						try
						{
							link = new DeviceLink(findHW.GetPath());
							
							IFrameSource frameSource = null;
							
							// canWaitForKeyOut admits only 324 and 328, so one of these two
							// branches always sets the reader.
							if (affectedDeviceType == 324)
							{
								frameSource = new IrEncoderDevice(link, new CancelCallback(CheckCancel));
							}
							else if (affectedDeviceType == 328)
							{
								frameSource = new HidStation(link, new CancelCallback(CheckCancel));
							}
							
							// Waits on the key only if one is present now. Errors while
							// reconnecting are logged and fall through to the dismissal wait;
							// a stop or cancel is passed on.
							if (frameSource != null && frameSource.GetKeyId(true) != null)
							{
								while (!frameSource.WaitForKeyRemoval(125) && !isButtonPressOrEvent(10)) ;
								
								return;
							}
						}
						catch (Exception e)
						{
							if (e is StopWorkException || e is CanceledException)
							{
								throw;
							}
							Nordevel.SupportLog.log("Ignoring Exception during waitForErrorDismissOrKeyOut");
							Nordevel.SupportLog.log(e);
						}
						finally
						{
							if (link != null) { link.Close(); }
						}
					}
					else
					{
						// sleep while HID present
						do
						{
						} while (!isButtonPressOrEvent(500) && DeviceLink.Find(affectedDeviceType) != null);
						// Either dismissed or unplugged; in both cases no further dismissal is
						// needed.
						return;
					}
				}
			}
			
			// Reached when there was no device to watch, it was unplugged, no key was present, or
			// reconnecting failed. Unlike isButtonPressOrEvent, this wait lets a UserCancel raise
			// UserCanceledException.
			this.WaitForAppEvent(Category.ErrorDismissed);
		}
		
		/// <summary>
		/// Checks for a dismissal, waiting up to maxWaitMs milliseconds. UserCancel events are
		/// dropped instead of raising UserCanceledException; other events are handled and may
		/// throw.
		/// </summary>
		private bool isButtonPressOrEvent(int maxWaitMs)
		{
			AppEvent workEvent = CheckAppEvent(maxWaitMs);
			if (workEvent != null)
			{
				if (workEvent.Type == Category.ErrorDismissed)
				{
					return true;
				}
				else if (workEvent.Type != Category.UserCancel)
				{
					// SettingsChanged and CheckUsbDrives throw AppEventException here, and cancel
					// and stop requests throw their own exceptions. Any of these can end the
					// caller's wait early.
					HandleAppEvent(workEvent);
				}
			}
			return false;
		}
		
		/// <summary>
		/// Only a 9-character StationIDBeingUpdated can be used as the new serial. Its first
		/// character is dropped and the other eight hex digits give the 4 bytes sent; for example,
		/// "012AB34CD" gives 12 AB 34 CD. The stored ID is cleared whether the user accepts or
		/// declines. With no usable ID, the problem is only logged and the station is used as it
		/// is.
		/// </summary>
		private void checkBackCustomDirectStation(HidStation station)
		{
			if (UsbStation.IsValidSerial(station.GetVersion()))
			{
				return;
			}
			
			string stationID = workerUI.getSettingsFromUI().StationIDBeingUpdated;
			if (stationID.Length == 9)
			{
				string question = Nordevel.I18N._T("this.usb.station.has.an.invalid.serial.number.it.can.be.corrected.to", stationID);
				workerUI.wrkShowConfirm(question, Nordevel.I18N._T("yes"), Nordevel.I18N._T("no"));
				// WaitForAppEvent returns the Confirmation unhandled, so a "no" answer returns
				// normally here rather than raising CanceledException.
				if (this.WaitForAppEvent(Category.Confirmation).Confirmed)
				{
					workerUI.wrkProgress(Nordevel.I18N._T("correcting.serial"), "");
					byte[] serial = ByteConverter.FromHex(stationID.Substring(1));
					// Throws unless exactly 4 bytes came out of the hex text.
					if (serial.Length != 4)
					{
						throw new Exception("Asssertion failed");
					}
					station.Transmit(serial);
					workerUI.wrkUpdateStationIDBeingUpdated("");
					return;
				}
				workerUI.wrkUpdateStationIDBeingUpdated("");
				return;
			}
			
			Nordevel.SupportLog.log("Station " + station.GetVersion().ToSerialString(' ') + " is invalid but we have nothing to correct it to.");
		}
		
		/// <summary>
		/// Station firmware below version 10 is replaced with the embedded image, so version 9 is
		/// upgraded and 10 is left alone. After writing, the code disconnects, waits 11000 ms while
		/// still reading events, and throws CanceledException. workerRun then drops this session
		/// and repolls the rebooted station at once.
		/// </summary>
		private void checkUpgradeCustomDirectStation(HidStation station)
		{
			int currentVersion = station.GetVersion().FirmwareVersion;
			int targetVersion = 10;
			if (currentVersion < targetVersion)
			{
				workerUI.wrkProgress(Nordevel.I18N._T("upgrading.usb.station.firmware"), Nordevel.I18N._T("version.to", currentVersion, targetVersion));
				byte[] firmware = Nordevel.Properties.Resources.HIDStation10;
				// Logs a digest of the image so that the firmware written can be identified in the
				// support log.
				Nordevel.SupportLog.log(ByteConverter.ToHex(ByteConverter.Digest(firmware), false, -1, -1));
				station.WriteFirmware(firmware);
				workerUI.wrkProgress(Nordevel.I18N._T("waiting.for.reboot"), "");
				station.Disconnect();
				CheckCancel(11000);
				throw new CanceledException();
			}
		}
		
		/// <summary>
		/// Follows the same pattern for the encoder against "3.09", compared with CompareVersions
		/// rather than as plain strings. The image goes out in chunks: SendFirmwareChunk returns
		/// the next offset, progress is reported after each chunk, and a CheckCancel between chunks
		/// lets a cancel stop the transfer.
		/// </summary>
		private void checkUpgradeIREncoder(IrEncoderDevice encoder)
		{
			string currentVersion = encoder.GetVersion().GetVersionString();
			string targetVersion = "3.09";
			if (ByteConverter.CompareVersions(currentVersion, targetVersion) < 0)
			{
				workerUI.wrkProgress(Nordevel.I18N._T("upgrading.ir.encoder.firmware"), Nordevel.I18N._T("version.to", currentVersion, targetVersion));
				byte[] firmware = Nordevel.Properties.Resources.FlashDrive0309;
				int offset = 0;
				while (offset < firmware.Length)
				{
					CheckCancel(0);
					offset = encoder.SendFirmwareChunk(firmware, offset);
					workerUI.wrkProgressIncrement(offset, firmware.Length);
				}
				encoder.Disconnect();
				workerUI.wrkProgress(Nordevel.I18N._T("waiting.for.reboot"), "");
				CheckCancel(11000);
				throw new CanceledException();
			}
		}
		
		/// <summary>
		/// Reads at most one event, waiting up to msToInsertWait ms, and acts on it synchronously;
		/// with no event, HandleEvent does nothing. Handlers use it both to check for a cancel and
		/// as a pause that events can interrupt, such as CheckCancel(11000) while a device reboots.
		/// </summary>
		public void CheckCancel(int msToInsertWait = 0)
		{
			HandleAppEvent(CheckAppEvent(msToInsertWait));
		}
		
		/// <summary>
		/// Reads events until one of the wanted type arrives, then returns it without handling it,
		/// so fields such as Confirmed are left for the caller. Other events go through
		/// HandleAppEvent with isAsync false, so cancel, stop, UserCancel and deferred events throw
		/// out of the wait.
		/// </summary>
		public AppEvent WaitForAppEvent(Category wantEvent)
		{
			while (true)
			{
				AppEvent ev = CheckAppEvent(-1);
				
				if (ev.Type == wantEvent)
				{
					Nordevel.SupportLog.log("AppEvent " + ev.Type.ToString());
					return ev;
				}
				else
				{
					HandleAppEvent(ev);
				}
			}
		}
		
		/// <summary>
		/// Passes straight through to the queue; callers treat a null result as no event.
		/// </summary>
		public AppEvent CheckAppEvent(int maxWaitms)
		{
			return appEvents.blockingDequeue(maxWaitms);
		}
		
		public void HandleAppEvent(AppEvent e)
		{
			this.HandleEvent(e, false);
		}
		
		/// <summary>
		/// Cancel and a declined Confirmation throw CanceledException, StopRequest throws
		/// StopWorkException, and UserCancel throws UserCanceledException. SettingsChanged and
		/// CheckUsbDrives are acted on only with isAsync true, which workerRun passes between
		/// devices. Otherwise they are thrown as AppEventException for workerRun to take up on its
		/// next pass. An accepted Confirmation returns quietly, and DigitsEntered and unlisted
		/// types are logged as ignored.
		/// </summary>
		public void HandleEvent(AppEvent e, bool isAsync)
		{
			if (e != null)
			{
				Nordevel.SupportLog.log("AppEvent " + e.Type.ToString());
				switch (e.Type)
				{
				case Category.Cancel:
					throw new CanceledException();
				case Category.StopRequest:
					throw new StopWorkException();
				
				case Category.SettingsChanged:
					if (isAsync)
					{
						Thread.Sleep(250);
						return;
					}
					throw new AppEventException(e);
				
				case Category.Confirmation:
					if (e.Confirmed == true)
					{
						return;
					}
					throw new CanceledException();
				
				case Category.UserCancel:
					throw new UserCanceledException();
				
				case Category.CheckUsbDrives:
					if (isAsync)
					{
						new DriveTransferWorker(this).RunDriveTransfer();
						return;
					}
					throw new AppEventException(e);
				
				case Category.DigitsEntered:
					break;
				}
				
				Nordevel.SupportLog.log("Ignoring AppEvent " + e.Type.ToString());
			}
		}
		
		public Nordevel.SettingsFromUI getSettingsFromUI()
		{
			return workerUI.getSettingsFromUI();
		}
		
		/// <summary>
		/// Product IDs passed to DeviceLink.Query; each has a case in workerProcessHardware.
		/// </summary>
		private static readonly int[] workableWUSBDevices = new int[] { 328, 374, 369, 372, 324, 355, 323, 343, 380 };
	}
}
