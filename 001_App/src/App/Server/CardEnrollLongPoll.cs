/*
 * Polls a card service on a background thread and holds the latest card session data or error for
 * a caller to collect. Run repeats PollOnce, which builds a client and polls until a non-null
 * response is stored; failures are counted under lock and followed by a wait on wakeQueue, which
 * Stop signals to end the wait early. TakeOutcome hands out and clears either an error or the card
 * data. The constructor acquires a service point that Stop releases.
 */
using System;
using System.Threading;
using System.Diagnostics;
using App.Credentials;
using Codec;
using Nordevel;
using SimpleJson;

namespace App.Server {
internal class CardEnrollLongPoll {

	private Thread pollThread;

	private BlockingQueue<Boolean> wakeQueue;

	private bool stopped;

	private string cardData;

	private Exception lastError;

	private int errorCount;

	private SettingsFromUIFetcher settingsFetcher;

	private int servicePointId;

	public CardEnrollLongPoll(SettingsFromUIFetcher fetcher) {
		settingsFetcher = fetcher;
		wakeQueue = new BlockingQueue<Boolean>(2);
		servicePointId = NetworkSupport.ServicePointGuard.Acquire();
	}

	private void Run() {
		while (!stopped) {
			try {
				this.PollOnce();
			} catch (Exception ex) {
				if (!stopped) {
					SupportLog.log(ex);
					lock (this) {
						lastError = ex;
						errorCount++;
					}
				}
				// More than 10 recorded failures lengthen the pause from 10 s to 60 s; a Stop
				// offer to wakeQueue ends either pause at once.
				if (errorCount > 10) {
					WaitFor(60000);
				} else {
					WaitFor(10000);
				}
			}
		}
	}

	private void PollOnce() {
		var client = new CardServiceClient(CellNodeSessionFactory.CreateSession(settingsFetcher.getSettingsFromUI(), servicePointId));
		Stopwatch stopwatch = new Stopwatch();
		int fastReturns = 0;
		bool firstPoll = true;

		while (!stopped) {
			stopwatch.Restart();
			// The first call passes 1 rather than 15; once it returns without throwing, the stored
			// error and count are reset below.
			String response = client.PollCardSession((!firstPoll) ? 15 : 1);
			if (response != null) {
				lock (this) {
					cardData = response;
					// The break leaves the polling loop, so PollOnce returns and Run builds a
					// fresh client for the next round.
					break;
				}
			}

			if (firstPoll) {
				firstPoll = false;
				lock (this) {
					lastError = null;
					errorCount = 0;
				}
			}
			if (stopwatch.ElapsedMilliseconds < 5000L) {
				fastReturns++;
				// fastReturns is not reset after the pause, so each further fast return past the
				// sixth pauses again.
				if (fastReturns > 5) {
					SupportLog.log("cardEnrollerLongPoll is returning too fast", true, false);
					WaitFor(10000);
				}
			} else {
				fastReturns = 0;
			}
		}
	}

	private void WaitFor(int timeout) { wakeQueue.Poll(timeout); }

	public void Stop() {
		stopped = true;
		wakeQueue.Offer(true, -1);
		NetworkSupport.ServicePointGuard.Release(servicePointId);
	}

	public void StartPolling() {
		pollThread = new Thread(Run);
		pollThread.Start();
	}

	public IrEvent TakeOutcome() {
		IrEvent outcome = null;
		lock (this) {
			// An error is reported only from the second failure on, and it takes precedence over
			// pending card data; errorCount is kept, so a later error reports at once.
			if (lastError != null && errorCount >= 2) {
				outcome = new IrEvent(IrEventKind.Error);
				outcome.Tag = lastError;
				lastError = null;
			} else if (cardData != null) {
				outcome = new IrEvent(IrEventKind.CardSession);
				outcome.Tag = cardData;
				cardData = null;
			}
		}
		return outcome;
	}
}

}
