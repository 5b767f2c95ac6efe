/*
 * Runs one sync of a fob against the server through the DesfireTransport, reporting each step to
 * the UI. SyncFob reads the fob, looks it up by serial, may upgrade firmware, runs FobUpdater,
 * reports events and status, syncs the clock, and applies any server configuration through
 * ConfigureFob, which calls UpdateAccessCode and then ApplyFobConfig. User input arrives through
 * WaitFor, which handles unrelated app events while waiting, and user-visible failures end in
 * ShowErrorAndCancel throwing CanceledException. The session field is created in SyncFob and used
 * by ConfigureFob and UpgradeFirmware, so those depend on SyncFob having set it.
 */
using System;
using System.Collections.Generic;

using App.Credentials;
using Codec;
using NordeVel.KeyApi;
using Nordevel;
using DeviceProtocol;
using SimpleJson;

namespace App.Server.Faults {
internal class FobSyncWorker : IServerSessionHost {

	private DesfireTransport transport;
	private FobServerClient session;
	private WorkerContext context;
	private WorkerUpdateUI ui;

	public FobSyncWorker(DesfireTransport transport, WorkerContext context) {
		this.transport = transport;
		this.context = context;
		ui = context.getWUI();
	}
	
	public void SyncFob() {

		OperationResult result = new OperationResult();
		string serial = null;

		ui.wrkProgress(I18N._T("flock.inspecting"), "");
		context.CheckCancel(100);

		FobInfo fobInfo = null;
		DesfireMode mode = transport.Mode;

		try {
			SupportLog.log("Processing " + mode.ToString());
			ui.wrkProgress(I18N._T("flock.connectingWithServer"), "");
			ServerSession serverSession = new ServerSession(context, this);
			session = serverSession.CreateDesfireClient(transport.GetDeviceId());
			if (!session.IsServerVersionSupported()) {
				ShowErrorAndCancel(I18N._T("flock.error.invalidServerVersion"));
				return;
			}
			session.Initialize();
			// Lock mode only shows a message and waits for removal; any mode other than Lock or
			// Fob throws ProtocolException, which this method's catch does not handle, so it
			// reaches the caller.
			if (mode == DesfireMode.Lock) {
				ui.wrkShowInfo(I18N._T("flock.lock.locksNotSupported"));
				WaitForFobRemoval();
			} else {
				if (mode != DesfireMode.Fob) {
					throw new ProtocolException(I18N._T("flock.error.invalidDeviceType"));
				}
				FobStatus status = null;
				FobDetails details = null;
				bool deleted = false;
				ui.wrkProgress(I18N._T("flock.fob.readingInfo"), "");
				fobInfo = transport.ReadFobInfo();
				// The hex serial is kept in a local so the missing_fob path below can pass it to
				// AddFob.
				serial = ByteConverter.ToHex(fobInfo.GetIdentity().Serial.GetBytes(), false, -1, -1);
				UpdateFooter(fobInfo);
				ui.wrkProgress(I18N._T("flock.fob.syncingServer"), "");
				ServerResponse syncResponse = session.LookupFob(serial);
				if (syncResponse.IsSuccess()) {
					if (syncResponse.NeedsFirmwareUpgrade()) {
						OperationResult upgradeResult = UpgradeFirmware(syncResponse, fobInfo);
						// ShowErrorAndCancel always throws, so a failed upgrade never reaches the
						// wake prompt.
						if (!upgradeResult.IsSuccess()) {
							ShowErrorAndCancel(upgradeResult.GetMessage());
						}
						ui.wrkShowConfirm(I18N._T("flock.fob.wakeFob"), I18N._T("flock.continue"), null);
						WaitFor(Category.Confirmation);
					}
					FobUpdater updater = new FobUpdater(ui, transport, fobInfo);
					OperationResult updateResult = updater.Run(syncResponse);
					if (updateResult.IsSuccess()) {
						ui.wrkProgress(I18N._T("flock.fob.readingUpdatedInfo"), "");
						// Re-read after the update so the footer, status and server report reflect
						// the fob's new state.
						fobInfo = transport.ReadFobInfo();
						UpdateFooter(fobInfo);
						status = FobUpdater.ReadStatus(fobInfo);
						details = new FobDetails(syncResponse.GetFobDetails());
						byte[] events = transport.ReadEvents();
						ui.wrkProgress(I18N._T("flock.fob.reportingFobStatus"), "");
						ServerResponse statusResponse = session.ReportFobStatus(events, fobInfo, status);
						if (statusResponse.IsSuccess()) {
							// Events are cleared only once the server has them, and only when some
							// were read, which avoids a write to the fob when there is nothing to clear.
							if (events.Length != 0) {
								transport.ClearEvents();
							}
							status.Update(statusResponse.GetStatusInfo());
							ui.wrkProgress(I18N._T("flock.syncingClock"), "");
							// result is replaced by the clock outcome; a later config failure
							// overwrites its success flag and message.
							result = SyncClock(statusResponse);
							if (statusResponse.HasConfig()) {
								FobConfigResult configResult = ConfigureFob(statusResponse, fobInfo);
								if (configResult.IsSuccess()) {
									if (configResult.IsDeleted()) {
										deleted = true;
									}
								} else {
									result.SetSuccess(false);
									result.SetMessage(configResult.GetMessage());
								}
							}
						} else {
							result.SetSuccess(false);
							result.SetMessage(I18N._T("flock.fob.error.failedToReportStatus"));
						}
					} else {
						result = updateResult;
					}
				} else {
					result.SetSuccess(false);
					result.SetMessage(I18N._T("flock.fob.error.failedToSync"));
				}
				// result can be successful here only through the path that reported status, so
				// status and details are both set when used below.
				if (result.IsSuccess()) {
					if (deleted) {
						ui.wrkShowConfirm(I18N._T("flock.fob.deleted"), I18N._T("flock.continue"), null);
						WaitFor(Category.Confirmation);
					} else {
						ui.wrkShowFobDetails(fobInfo.GetLabel(), details.GetDescription(), status.GetSummary(), fobInfo.GetBatteryVoltage());
						WaitForFobRemoval();
					}
				} else {
					ShowErrorAndCancel(result.GetMessage());
				}
			}
		} catch (ServerRequestException ex) {
			SupportLog.log(ex);
			// An unknown fob is offered for adding unless its info shows another system; after a
			// successful add SyncFob starts over from the beginning.
			if (ex.Reason == "missing_fob") {
				if (fobInfo != null && fobInfo.BelongsToOtherSystem()) {
					ShowErrorAndCancel(I18N._T("flock.fob.error.belongsToAnotherSystem"));
				} else {
					String prompt = string.Empty;
					String loginNumber = null;
					int attempts = 0;
					while (true) {
						attempts++;
						// attempts is raised before the check, so at most 10 prompts are shown and
						// the 11th pass throws.
						if (attempts > 10) {
							throw new NoResponseException();
						}
						context.CheckCancel(0);
						loginNumber = PromptLoginNumber(loginNumber, prompt);
						// A null entry skips the server call and re-prompts; a non-null one
						// reaches break whether the add succeeds or not, unless AddFob throws.
						if (loginNumber != null) {
							ui.wrkProgress(I18N._T("flock.fob.adding"), "");
							try {
								if (session.AddFob(loginNumber, serial).IsSuccess()) {
									SyncFob();
								} else {
									ShowErrorAndCancel(I18N._T("flock.error.failedToAdd"));
								}
								break;
							} catch (ServerRequestException addEx) {
								SupportLog.log(addEx);
								int code = -1;
								// The first three characters of Detail pick the prompt, e.g.
								// "555..." gives the loginNumberDNE text; int.TryParse sets code
								// to 0 on non-numeric text, and a Detail shorter than 3 leaves -1,
								// both giving the generic invalid prompt.
								if (addEx.Detail != null && addEx.Detail.Length >= 3) {
									int.TryParse(addEx.Detail.Substring(0, 3), out code);
								}
								if (code == 555) {
									prompt = I18N._T("flock.error.loginNumberDNE");
								} else if (code == 434) {
									prompt = I18N._T("flock.error.loginNumberPermissions");
								} else {
									prompt = I18N._T("flock.error.loginNumberInvalid");
								}
							}
						}
					}
				}
			} else {
				String message;
				// Other reasons show the server's Detail, falling back to the exception message.
				if (ex.Detail != null) {
					message = ex.Detail;
				} else {
					message = ex.Message;
				}
				ShowErrorAndCancel(message);
			}
		}
	}

	private void UpdateFooter(FobInfo fobInfo) {
		DeviceId deviceId = fobInfo.GetDeviceId();

		String formattedId = deviceId.ToSerialString('F');
		String detected = I18N._T("flock.fob.detected", formattedId);
		detected += "\r\n";
		UIBatteryInfo battery = new UIBatteryInfo();
		double voltage = fobInfo.GetBatteryVoltage();
		battery.percent = BatteryPercent(voltage);
		battery.tooltipMessage = voltage.ToString("0.00") + "v";
		string footer = I18N._T("key_firmware_product", detected, deviceId.GetVersionString(), deviceId.ProductName);
		ui.wrkUpdateFooter(footer, battery);
	}

	/// <summary>
	/// Thresholds are strict, e.g. 2.85 V gives 75 and exactly 2.7 V gives 25.
	/// </summary>
	private int BatteryPercent(double voltage) {
		if (voltage > 2.95) {
			return 100;
		}
		if (voltage > 2.8) {
			return 75;
		}
		if (voltage > 2.7) {
			return 50;
		}
		return 25;
	}

	/// <summary>
	/// Blocks until the error is dismissed, then always throws, so callers never continue past it.
	/// </summary>
	private void ShowErrorAndCancel(string message) {
		ui.wrkShowError(message);
		context.WaitForAppEvent(Category.ErrorDismissed);
		throw new CanceledException();
	}

	public string PromptLoginNumber(string loginNumber, string error) {
		// Pre-fills the previous entry and shows the error text; the returned value is the Code of
		// the DigitsEntered event.
		ui.wrkPromptForDigits(I18N._T("flock.enterLoginNumber"), loginNumber, 0, 8, null, false, error);
		return WaitFor(Category.DigitsEntered).Code;
	}

	private bool IsIrEncoder() {
		return transport.GetDevice() is IrEncoderDevice;
	}

	private bool IsFobPresent() {
		if (transport.GetDevice() is EnrollerDevice) {
			return ((EnrollerDevice) transport.GetDevice()).Ping();
		}
		return transport.DetectFob() != null;
	}

	/// <summary>
	/// IR encoders need 3 consecutive misses and other devices 1; any detection resets the count,
	/// e.g. absent, absent, present starts over.
	/// </summary>
	public void WaitForFobRemoval() {
		int misses = 0;
		int missesNeeded = IsIrEncoder() ? 3 : 1;
		while (true) {
			if (IsFobPresent()) {
				misses = 0;
			} else if (++misses >= missesNeeded) {
				break;
			}
			context.CheckCancel(500);
		}
	}

	/// <summary>
	/// Loops until an event of the requested type arrives; empty polls repeat, and other events go
	/// to HandleAppEvent instead of being dropped.
	/// </summary>
	public AppEvent WaitFor(Category type) {
		while (true) {
			AppEvent appEvent = context.CheckAppEvent(1000);
			if (appEvent == null) {
				continue;
			}
			if (appEvent.Type == type) {
				return appEvent;
			}
			context.HandleAppEvent(appEvent);
		}
	}

	public OperationResult SyncClock(ServerResponse response) {
		OperationResult result = new OperationResult();
		JsonObject dateTime = response.GetDateTime();
		int utcOffset = response.GetUtcOffset();
		int dstOffset = response.GetDstOffset();
		bool clockReported = response.IsClockReported();

		// Each of the two settings is retried until it returns true, and a flag keeps a succeeded
		// one from repeating; a false result retries immediately and throws NoResponseException
		// after more than 10 passes, while ProtocolException on the fourth or later pass fails the
		// result, e.g. throws on passes 1 to 4 end on pass 4.
		if (dateTime != null) {
			bool configuredClock = false;
			bool reportClock = false;
			int attempts = 0;
			while (true) {
				attempts++;
				try {
					if (!configuredClock) {
						configuredClock = transport.SetClock(dateTime, utcOffset, dstOffset);
					}
					if (!reportClock) {
						reportClock = transport.SetClockReporting(clockReported);
					}
					if (configuredClock && reportClock) {
						break;
					}
					if (attempts > 10) {
						throw new NoResponseException();
					}
					continue;
				} catch (ProtocolException) {
					if (attempts > 3) {
						result.SetSuccess(false);
						result.SetMessage(I18N._T("flock.fob.error.failedToSyncClock"));
						break;
					}
				}
			}
		} else {
			result.SetSuccess(false);
			result.SetMessage(I18N._T("flock.fob.error.failedToReceiveDateTime"));
		}
		return result;
	}

	public FobConfigResult ConfigureFob(ServerResponse response, FobInfo fobInfo) {
		string serial = ByteConverter.ToHex(fobInfo.GetIdentity().Serial.GetBytes(), false, -1, -1);
		String systemCode = response.GetSystemCode();
		long configId = response.GetConfigId();
		bool accountEnabled = response.IsAccountEnabled();
		bool keyEnabled = response.IsKeyEnabled();

		FobConfigResult configResult = new FobConfigResult(serial, configId);
		AccessCode accessCode = new AccessCode();
		// A missing key or value stays null and makes incompleteAccessCode true below; the old
		// code is filled only when both of its parts are present.
		accessCode.SetKey(response.GetAccessCodeKey() == null ? null : Convert.FromBase64String(response.GetAccessCodeKey()));
		accessCode.SetValue(response.GetAccessCodeValue() == null ? null : Convert.FromBase64String(response.GetAccessCodeValue()));
		AccessCode oldAccessCode = new AccessCode();
		if (response.GetOldAccessCodeKey() != null && response.GetOldAccessCodeValue() != null) {
			oldAccessCode.SetKey(Convert.FromBase64String(response.GetOldAccessCodeKey()));
			oldAccessCode.SetValue(Convert.FromBase64String(response.GetOldAccessCodeValue()));
		}
		List<byte[]> configFiles = new List<byte[]>();
		foreach (byte slot in response.GetConfigSlots()) {
			byte[] data = response.GetConfigFile(slot).GetData();
			// Null or empty slot data is skipped, so configFiles holds only non-empty files, in
			// slot order.
			if (data != null && data.Length > 0) {
				configFiles.Add(data);
			}
		}
		bool deleteFob = response.IsDeleteRequested();
		bool incompleteAccessCode = (accessCode.GetValue() == null) || (accessCode.GetKey() == null);
		// These checks run before any fob write: a config id of -1, no system code, no
		// "want_reset" entry or a partial access code returns incompleteConfig.
		if (configId == -1 || systemCode == null || !response.Has("want_reset") || incompleteAccessCode) {
			configResult.SetSuccess(false);
			configResult.SetMessage(I18N._T("flock.error.incompleteConfig"));
			return configResult;
		}
		FobConfig config = new FobConfig.Builder().WithSerial(serial).WithSystemCode(systemCode).WithConfigId(configId).WithDelete(deleteFob).WithAccessCode(accessCode).WithOldAccessCode(oldAccessCode)
			   .WithConfigFiles(configFiles).WithAccountEnabled(accountEnabled).WithKeyEnabled(keyEnabled).Build();
		// The access code must succeed before config files are written; a failure stops here with
		// nothing else applied.
		if (!UpdateAccessCode(fobInfo, config)) {
			configResult.SetSuccess(false);
			configResult.SetMessage(I18N._T("flock.fob.error.failedToUpdateAccessCode"));
			return configResult;
		}
		if (!ApplyFobConfig(config)) {
			configResult.SetSuccess(false);
			configResult.SetMessage(I18N._T("flock.fob.error.failedToConfigure"));
			return configResult;
		}
		configResult.SetSuccess(true);
		if (configResult.IsSuccess()) {
			// Fob info is re-read so the server receives the post-configuration state.
			fobInfo = transport.ReadFobInfo();
			configResult.SetFobInfo(fobInfo);
			configResult.SetAccountEnabled(accountEnabled);
			configResult.SetKeyEnabled(keyEnabled);
			configResult.SetSuccess(true);
			if (!session.ReportConfigResult(configResult).IsSuccess()) {
				configResult.SetSuccess(false);
				configResult.SetMessage(I18N._T("flock.fob.error.failedToUpdateServer"));
				return configResult;
			}
		}
		return configResult;
	}

	/// <summary>
	/// A known fob just takes the new code. An unknown one tries the new or old code; if accepted
	/// without keeping it, the fob is reset and isFobKnown takes the reset's result. If rejected,
	/// it fails unless fallback is allowed, then resets with the new code or switches to it.
	/// attempts is checked only in the catch, so only exceptions count toward the limit.
	/// </summary>
	public bool UpdateAccessCode(FobInfo fobInfo, FobConfig config) {
		ui.wrkProgress(I18N._T("flock.updatingAccessCode"), "");
		bool updateAccessCode = config.ShouldUpdateAccessCode();
		bool isFobKnown = !fobInfo.BelongsToOtherSystem();
		bool clearedConfig = false;
		int attempts = 0;
		while (true) {
			attempts++;
			try {
				if (!isFobKnown) {
					AccessCode accessCode = (!updateAccessCode) ? config.GetOldAccessCode() : config.GetAccessCode();
					if (transport.SetAccessCode(accessCode, false)) {
						if (updateAccessCode || config.KeepsOldAccessCode()) {
							break;
						}
						isFobKnown = transport.ResetFob(accessCode);
					} else {
						if (!config.AllowsAccessCodeFallback()) {
							return false;
						}
						if (updateAccessCode) {
							isFobKnown = transport.ResetFob(accessCode);
						} else {
							updateAccessCode = true;
							attempts = 0;
						}
					}
				} else if (transport.SetAccessCode(config.GetAccessCode(), true)) {
					break;
				}
			} catch (Exception ex) {
				SupportLog.log(ex);
				// After the third exception one configuration clear is allowed, which restarts the
				// count.
				if (attempts >= 3) {
					if (!CanClearAndRetry(config, clearedConfig)) {
						return false;
					}
					if (!ClearFobConfig(config)) {
						SupportLog.log("Failed to clear fob config");
						return false;
					}
					clearedConfig = true;
					attempts = 0;
				}
			}
		}
		return true;
	}

	private bool CanClearAndRetry(FobConfig config, bool alreadyCleared) {
		// A clear is allowed once, and only when the new access code is server-issued.
		return config.GetAccessCode().IsServerIssued() && !alreadyCleared;
	}

	private bool ClearFobConfig(FobConfig config) {
		SupportLog.log("Fob is known on server but fob is configured with another server's data. Fob configuration will be cleared.");
		transport.ReadFobInfo();
		if (!transport.ClearConfig()) {
			return false;
		}
		transport.ReadFobInfo();
		config.SetOldAccessCode(null);
		return true;
	}

	public bool ApplyFobConfig(FobConfig config) {
		string text = (!config.IsDelete()) ? I18N._T("flock.fob.updatingConfig") : I18N._T("flock.fob.deleting");
		ui.wrkProgress(text, "");
		bool configIdSet = false;
		bool configLoaded = false;
		// A reset writes config id 0; otherwise the server's id is cast to uint.
		uint configId = (!config.IsReset()) ? ((uint) config.GetConfigId()) : 0;
		int attempts = 0;
		bool clearedConfig = false;
		while (true) {
			attempts++;
			try {
				// Flags keep steps that already succeeded from repeating when a later step throws
				// and the loop retries; a config clear undoes them, so they are set again.
				if (!configIdSet) {
					if (!transport.SetConfigId(configId)) {
						throw new ProtocolException(I18N._T("flock.error.failedToSetConfigId"));
					}
					configIdSet = true;
				}
				if (!configLoaded) {
					ui.wrkProgress(text, I18N._T("flock.processingConfigFiles"));
					configLoaded = transport.LoadConfigFiles(config.GetConfigFiles(), ui).IsSuccess();
					if (!configLoaded) {
						throw new ProtocolException(I18N._T("flock.error.failedToLoadConfigFile"));
					}
					ui.wrkProgress(text, I18N._T("flock.processingConfigFiles"));
				}
				AccessCode accessCode = (!config.ShouldUpdateAccessCode()) ? config.GetOldAccessCode() : config.GetAccessCode();
				if (config.IsReset() && !transport.ResetFob(accessCode)) {
					throw new ProtocolException(I18N._T("flock.fob.error.failedToResetFob"));
				}
			} catch (Exception ex) {
				SupportLog.log(ex);
				// After five failures in a row one clear is allowed; the flags are reset so every
				// step is redone from SetConfigId.
				if (attempts >= 5) {
					if (!CanClearAndRetry(config, clearedConfig)) {
						return false;
					}
					if (!ClearFobConfig(config)) {
						SupportLog.log("Failed to clear fob config");
						return false;
					}
					clearedConfig = true;
					configIdSet = false;
					configLoaded = false;
					attempts = 0;
				}
				continue;
			}
			break;
		}
		return true;
	}

	public OperationResult UpgradeFirmware(ServerResponse response, FobInfo fobInfo) {
		var result = new OperationResult();
		// With no firmware list or no fob image, the new result is returned without touching the
		// fob.
		if (response.GetFirmwareList().Count > 0) {
			FirmwareImage firmware = response.GetFirmware(FirmwareImage.Fob);
			if (firmware != null) {
				ui.wrkProgress(I18N._T("flock.fob.upgradingFirmware"), "");
				if (transport.UpgradeFirmware(firmware.GetData(), ui)) {
					ui.wrkProgress(I18N._T("flock.fob.reportingFirmware"), "");
					if (!session.ReportFirmware(fobInfo).IsSuccess()) {
						result.SetSuccess(false);
						result.SetMessage(I18N._T("flock.error.failedToUpdateServer"));
						return result;
					}
					ui.wrkProgress(I18N._T("flock.fob.rebooting"), "");
					int stepMs = 500;
					int rebootTime = 8000;
					// Steps 0 to 16 run 17 times, each sleeping 500 ms before CheckCancel, with
					// progress moving from 0 to 8000 of 8000.
					for (int step = 0; step <= (rebootTime / stepMs); step++) {
						ui.wrkProgressIncrement((step * stepMs), rebootTime);
						System.Threading.Thread.Sleep(stepMs);
						context.CheckCancel(stepMs);
					}
				} else {
					result.SetSuccess(false);
					result.SetMessage(I18N._T("flock.fob.error.failedToUpgradeFirmware"));
				}
			}
		}
		return result;
	}

}

}
