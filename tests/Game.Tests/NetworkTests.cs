/*
 * Drives the netflow operation queue end to end. Boot starts the host offline and points the
 * content base URL at a fresh per-test directory seeded from the bundled Server folder. Put
 * rewrites a file in that directory. Run queues an operation and pumps the host until the queue
 * drains or a dialog other than the wait box is on top. TestOperation lets a test choose when an
 * operation succeeds or fails, so queue order, retry, deferred failures and each fail code's
 * dialog can be checked. All tests share static Env state, so each one begins with Boot or
 * TestHost.Start.
 */
using System;
using System.IO;
using System.Linq;
using Game;
using Services;
using UnityEngine;
using Xunit;

public class NetworkTests
{
	/// <summary>
	/// Counts starts and records Close so tests can see what the queue did. Retry goes through
	/// Start, so a retried operation's starts count rises by one. Succeed reports to netflow before
	/// calling Finish, and Fail hands netflow a server-request error carrying the chosen fail code
	/// and retry flag.
	/// </summary>
	private class TestOperation : Operation
	{
		public int starts;
		public bool closed;
		/// <summary>
		/// Fail rewrites this one error object in place, so repeated Fail calls on the same
		/// operation pass the same instance, holding the last code set.
		/// </summary>
		public OperationError error = new OperationError { oppCode = OperationCode.ServerRequest, message = "From the server" };

		public override void Start() { base.Start(); starts++; }
		public override void Retry() { base.Retry(); Start(); }
		public override void Close() { base.Close(); closed = true; }
		public void Succeed() { Env.netflow.HandleOperationSucceed(this); Finish(); }

		public void Fail(OperationFailCode failCode, bool canBeRetried = true)
		{
			error.failCode = failCode;
			error.canBeRetried = canBeRetried;
			Env.netflow.HandleOperationException(this, error);
		}
	}

	/// <summary>
	/// Directory that Env.ids.baseUrl points at after Boot; Put and the content tests write their
	/// files here.
	/// </summary>
	private static string server;

	private static void Boot(EnvFlags flags = 0)
	{
		TestHost.Start("settings_offline");
		Env.flags = new FlagsWrapper<EnvFlags>(flags);
		server = Path.Combine(TestHost.NewDataPath(), "server");
		Directory.CreateDirectory(server);
		// Each test gets its own copies of the bundled files, so a test can delete or overwrite
		// them without affecting other tests.
		foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Server")))
			File.Copy(file, Path.Combine(server, Path.GetFileName(file)));
		Env.ids.baseUrl = server;
	}

	private static void Put(string name, string text) { File.WriteAllText(Path.Combine(server, name), text); }

	private static MessageBox Run(Operation operation)
	{
		Env.netflow.ExecuteOperation(operation);
		// Waiting stops once the queue is empty or a non-wait dialog is on top. Run returns that
		// top box, which is null when nothing was shown.
		Assert.True(TestHost.RunUntil(() => !Env.netflow.HasOngoingOperation() || (UIMessages.Top != null && UIMessages.Top.caption != "Please wait")));
		return UIMessages.Top;
	}

	/// <summary>
	/// Joins the button labels with commas, e.g. "Retry,Close", so a whole dialog can be compared
	/// in one assert.
	/// </summary>
	private static string Buttons(MessageBox box) { return string.Join(",", box.buttons.Select(b => b.label)); }

	[Fact]
	public void TheQueueRunsInOrderAndAFailureHoldsItUntilRetried()
	{
		Boot();
		TestOperation a = new TestOperation(), b = new TestOperation(), c = new TestOperation();
		Env.netflow.ExecuteOperation(a);
		Env.netflow.ExecuteOperation(b);
		Env.netflow.ExecuteOperation(c);
		// a starts at once and is listed as Ongoing, while b and c wait in the queue.
		Assert.Equal("Queue: TestOperation | TestOperation | Ongoing: TestOperation", Env.netflow.GetDebugInfo());
		// A success reported by an operation that was never queued does not advance the queue, as
		// b.starts still being 0 shows.
		new TestOperation().Succeed();
		a.Fail(OperationFailCode.ServerResponsedFail);
		Assert.Equal(0, b.starts);
		Assert.Equal("Retry", Buttons(UIMessages.Top));
		Assert.Contains("Error code: 40500", UIMessages.Top.text);
		Assert.True(TestHost.Logged("APP__NETWORK_OPP_FAILED oppCode=ServerRequest failCode=ServerResponsedFail"));

		// Retry restarts a, taking its starts count from 1 to 2. b starts only once a succeeds,
		// and c starts only once b succeeds.
		UIMessages.Top.Press("Retry");
		Assert.Equal(2, a.starts);
		a.Succeed();
		Assert.Equal(1, b.starts);
		Assert.Equal(0, c.starts);
		b.Succeed();
		Assert.Equal(1, c.starts);
		Assert.True(TestHost.Logged("APP__NETWORK_OPP_COMPLETE opp=TestOperation"));

		bool flushed = false;
		// The flush callback waits for the queue to drain: it has not fired while c is ongoing,
		// and it fires once c succeeds and the host runs.
		Env.netflow.FlushOperationsQueue(() => flushed = true);
		Assert.False(flushed);
		c.Succeed();
		Assert.True(TestHost.RunUntil(() => flushed));
		// On an empty queue with CheckMaintenanceStatus, the callback still runs; here it sets
		// flushed back to false.
		Env.netflow.FlushOperationsQueue(() => flushed = false, Netflow.FlushOptions.CheckMaintenanceStatus);
		Assert.True(TestHost.RunUntil(() => !flushed));

		var dropped = new TestOperation();
		Env.netflow.ExecuteOperation(dropped);
		Env.netflow.ExecuteOperation(new TestOperation());
		// Restart drops both the ongoing and the queued operation; the ongoing one ends Terminated
		// and the queue string is empty.
		Env.netflow.Restart();
		Assert.False(Env.netflow.HasOngoingOperation());
		Assert.Equal(ActionState.Terminated, dropped.actionState);
		Assert.Equal("Queue: ", Env.netflow.GetDebugInfo());
	}

	[Fact]
	public void ADeferredFailureIsShownOnlyWhileItsOperationIsOngoing()
	{
		Boot();
		var op = new TestOperation();
		Env.netflow.ExecuteOperation(op);
		// While exceptions handling is off, failures are held and no dialog appears. Re-enabling
		// it shows a single Retry dialog for the two held failures.
		Env.netflow.DisableExceptionsHandling();
		op.Fail(OperationFailCode.OperationTimeout);
		op.Fail(OperationFailCode.AuthenticationFail);
		Assert.Null(UIMessages.Top);
		Env.netflow.EnableExceptionsHandling();
		Assert.Equal("Retry", Buttons(UIMessages.Top));
		Assert.Contains("Error code: 40200", UIMessages.Top.text);
		UIMessages.Top.Press("Retry");
		// After Retry restarts the operation, re-enabling handling shows no held error; the top
		// box is the wait box.
		Env.netflow.EnableExceptionsHandling();
		Assert.Equal("Please wait", UIMessages.Top.caption);

		Env.netflow.Restart();
		var late = new TestOperation();
		Env.netflow.ExecuteOperation(late);
		Env.netflow.DisableExceptionsHandling();
		late.Fail(OperationFailCode.OperationTimeout);
		// The held failure belongs to an operation that has since succeeded, so it is dropped when
		// handling is re-enabled.
		late.Succeed();
		Env.netflow.EnableExceptionsHandling();
		Assert.Null(UIMessages.Top);
	}

	/// <summary>
	/// Each row gives a fail code, a retry flag, and the expected caption, comma-joined buttons and
	/// whether an error code appears in the text. The flag changes the outcome: ServerExchangeLost
	/// with false gets OK, and IAPPurchaseValidationFail with false gets Close. The cast zero code
	/// has no row of its own and gets Retry,Restart.
	/// </summary>
	[Theory]
	[InlineData(OperationFailCode.OperationTimeout, true, "Network Error", "Retry", true)]
	[InlineData(OperationFailCode.ServerExchangeLost, false, "Network Error", "OK", true)]
	[InlineData(OperationFailCode.IAPProductsValidationFail, true, "Network Error", "Retry,Close", true)]
	[InlineData(OperationFailCode.IAPTransactionFail, true, "Network Error", "Close", true)]
	[InlineData(OperationFailCode.IAPPurchaseValidationReject, true, "Network Error", "Retry,Close", true)]
	[InlineData(OperationFailCode.IAPPurchaseValidationFail, false, "Network Error", "Close", true)]
	[InlineData(OperationFailCode.DCPFailed, true, "Network Error", "OK", true)]
	[InlineData(OperationFailCode.DCPClientDeprecated, true, "Version Update", "OK", false)]
	[InlineData(OperationFailCode.ServerChangedVersion, true, "Content Update", "OK", false)]
	[InlineData(OperationFailCode.ServerThrottle, true, "Server Load", "OK", false)]
	[InlineData((OperationFailCode)0, true, "Network Error", "Retry,Restart", true)]
	public void EachFailCodeShowsItsDialog(OperationFailCode failCode, bool canBeRetried, string caption, string buttons, bool showsCode)
	{
		Boot();
		var op = new TestOperation();
		Env.netflow.ExecuteOperation(op);
		op.Fail(failCode, canBeRetried);
		Assert.Equal(caption, UIMessages.Top.caption);
		Assert.Equal(buttons, Buttons(UIMessages.Top));
		Assert.Equal(showsCode, UIMessages.Top.text.Contains("Error code"));
		// Every row expects the close button disabled, so the dialog is left only through its
		// listed buttons.
		Assert.False(UIMessages.Top.CloseButtonEnable);
	}

	[Fact]
	public void DialogButtonsCloseUpdateAndRestart()
	{
		Boot();
		var op = new TestOperation();
		Env.netflow.ExecuteOperation(op);
		op.Fail(OperationFailCode.IAPTransactionFail);
		// Close on the IAP transaction dialog calls the operation's Close.
		UIMessages.Top.Press("Close");
		Assert.True(op.closed);

		Env.netflow.Restart();
		op = new TestOperation();
		Env.netflow.ExecuteOperation(op);
		// OK on the obsolete-client dialog opens the app's store page URL.
		op.Fail(OperationFailCode.DCPClientObsolete);
		UIMessages.Top.Press("OK");
		Assert.Equal("https://store.example.com/apps/motorbike-game", Application.openedURLs.Last());

		// OK on the maintenance dialog clears the play session, and the host later loads it again.
		op.Fail(OperationFailCode.ServerMaintenance);
		UIMessages.Top.Press("OK");
		Assert.Null(Env.play.info);
		Assert.True(TestHost.RunUntil(() => Env.play.info != null));
	}

	[Fact]
	public void ContentComesPackedOrWithItsABVariant()
	{
		// Packed mode reads .lzh files, so each reference XML is LZ4-encoded beside it. The AB
		// config maps reference to reference_b.lzh, so the update records variant B and that file
		// name as the version.
		Boot(EnvFlags.UsePackedReference);
		foreach (string name in new[] { "reference", "reference_override" })
		{
			using (var packed = K4os.Compression.LZ4.Streams.LZ4Stream.Encode(File.Create(Path.Combine(server, name + ".lzh"))))
				packed.Write(File.ReadAllBytes(Path.Combine(server, name + ".xml")));
		}
		File.Copy(Path.Combine(server, "reference.xml"), Path.Combine(server, "reference_b.xml"));
		Put("ABTesting.config", "{\"VariantId\":\"B\",\"Data\":{\"reference\":\"reference_b.lzh\"}}");
		File.Copy(Path.Combine(server, "reference.lzh"), Path.Combine(server, "reference_b.lzh"));
		Assert.Null(Run(new DCPUpdate()));
		Assert.Equal("B", Env.ab_group);
		Assert.Equal("reference_b.lzh", Env.version);
		Assert.Equal(10, Env.play.reference.Get<CurrencyItemRef>("hc_10").amount);
		Assert.True(TestHost.Logged("  | Loading ("));

		// Text that is not LZ4 makes decoding fail, which surfaces as error code 21400.
		File.WriteAllText(Path.Combine(server, "reference_b.lzh"), "not lz4");
		var box = Run(new DCPUpdate());
		Assert.Contains("Error code: 21400", box.text);
	}

	[Fact]
	public void ContentFailuresShowTheirDialogs()
	{
		Boot();
		// A missing override file gives an OK-only dialog whose code carries a text suffix, and
		// stack frames are logged.
		File.Delete(Path.Combine(server, "reference_override.xml"));
		var box = Run(new DCPUpdate());
		Assert.Equal("OK", Buttons(box));
		Assert.Contains("Error code: 21300DCNFNF", box.text);
		Assert.True(TestHost.Logged("StackFrames:"));

		Env.netflow.Restart();
		// A Version.config recommending 2.0.0 makes the update fail as DCPClientDeprecated with
		// the Version Update dialog.
		Put("Version.config", "{\"recommendedVersion\":\"2.0.0\"}");
		box = Run(new DCPUpdate());
		Assert.Equal("Version Update", box.caption);
		Assert.True(TestHost.Logged("failCode=DCPClientDeprecated"));

		Env.netflow.Restart();
		// A 1-second timeout with no reachability and the offline proxy off yields 20300.
		// Reachability is restored before the asserts, so the later reconnection succeeds and is
		// logged.
		Env.netflow.SetOperationTimeout(OperationCode.DCPUpdate, 1);
		Env.gluon.offlineProxy = false;
		Application.internetReachability = NetworkReachability.NotReachable;
		box = Run(new DCPUpdate());
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
		Assert.Contains("Error code: 20300", box.text);
		Assert.True(TestHost.RunUntil(() => TestHost.Logged("GlobalLogger.Disconnection: SR GLUON: SUCCESSED")));
	}

	[Fact]
	public void AFailedFetchNamesItsFileBehindTheMaskedBaseUrl()
	{
		// TestHost.Start runs here without the offline settings, and no server directory is
		// created. The packed fetch fails, and the logged message masks the base URL but keeps the
		// file name.
		TestHost.Start();
		Env.flags = new FlagsWrapper<EnvFlags>(EnvFlags.UsePackedReference);
		Run(new DCPUpdate());
		Assert.True(TestHost.Logged("Message: DCP: could not fetch baseUrl///reference.lzh (file not found)"));
		Assert.Contains("FailCode: ServerMaintenance", new OperationError { failCode = OperationFailCode.ServerMaintenance }.GetPrintout());
	}

	[Fact]
	public void AStatusCheckWithNoAnswerTimesOutAndRetries()
	{
		Boot();
		// A listener on a free loopback port accepts the connection but never answers, so with a
		// 1-second timeout StatusCheck ends in a Retry dialog. The base URL is pointed back at the
		// server before Retry, so the retried check succeeds.
		var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		silent.Start();
		Env.ids.baseUrl = "http://" + silent.LocalEndpoint;
		Env.netflow.SetOperationTimeout(OperationCode.StatusCheck, 1);
		var check = new StatusCheck();
		var box = Run(check);
		silent.Stop();
		Assert.Equal("Retry", Buttons(box));
		Assert.StartsWith("Unable to connect", box.text);
		Env.ids.baseUrl = server;
		box.Press("Retry");
		Assert.True(TestHost.RunUntil(() => !Env.netflow.HasOngoingOperation()));
		Assert.True(check.status.Has(Operation.Status.SUCCEEDED));
	}

	[Fact]
	public void StatusCheckAppliesTheEnvironmentAndStopsForMaintenance()
	{
		Boot();
		// throttlePvP 1 locks PvP without showing any dialog.
		Put("Maintenance.config", "{\"status\":\"OFF\",\"throttle\":\"OFF\",\"throttlePvP\":1}");
		Assert.Null(Run(new StatusCheck()));
		Assert.True(Env.pvpLockedByThrottle);

		Put("Version.config", "{\"recommendedVersion\":\"2.0.0\"}");
		Assert.Equal("Version Update", Run(new StatusCheck()).caption);
		Assert.True(TestHost.Logged("oppCode=StatusCheck failCode=DCPClientDeprecated"));
		// The version file is removed and the queue restarted so the following checks do not hit
		// the version failure.
		File.Delete(Path.Combine(server, "Version.config"));
		Env.netflow.Restart();

		// With maintenance ON, the configured message becomes the dialog text.
		Put("Maintenance.config", "{\"status\":\"ON\",\"message\":\"Back at noon\"}");
		var box = Run(new StatusCheck());
		Assert.Equal("Server Maintenance", box.caption);
		Assert.Equal("Back at noon", box.text);

		Env.netflow.Restart();
		// With an empty Local.config in persistent data and canAvoidMaintenance reset to null, the
		// check passes even though maintenance is still ON.
		File.WriteAllText(Path.Combine(Application.persistentDataPath, "Local.config"), "");
		Env.canAvoidMaintenance = null;
		Assert.Null(Run(new StatusCheck()));

		// Throttle ON still stops the check with Server Load while Local.config is present.
		Put("Maintenance.config", "{\"throttle\":\"ON\",\"throttleMessage\":\"Busy\"}");
		Assert.Equal("Server Load", Run(new StatusCheck()).caption);

		Env.netflow.Restart();
		// Malformed JSON in the maintenance file gives the generic network error text.
		Put("Maintenance.config", "{ not json");
		box = Run(new StatusCheck());
		Assert.Equal("Network error has occurred. Check your internet connection and try again.", box.text);
	}

	[Fact]
	public void SignInTriesTwiceAndALostConnectionThatStaysLostRestartsTheGame()
	{
		Boot();
		int failures = 0;
		// Losing reachability starts the reconnection flow. The first Authentication is terminated
		// right after starting, so its failure callback never counts. The second one fails once,
		// between 3.9 and 5 seconds, after logging attempt 2.
		Env.gluon.offlineProxy = false;
		Application.internetReachability = NetworkReachability.NotReachable;
		Assert.True(TestHost.RunUntil(() => TestHost.Logged("SR GLUON: STARTING RE-CONNECTION FLOW.")));
		DateTime started = DateTime.UtcNow;
		var stopped = new Authentication(null, () => failures++, null);
		stopped.Start();
		stopped.Terminate();
		new Authentication(null, () => failures++, null).Start();
		Assert.True(TestHost.RunUntil(() => failures > 0));
		Assert.InRange((DateTime.UtcNow - started).TotalSeconds, 3.9, 5);
		Assert.Equal(1, failures);
		Assert.True(TestHost.Logged("RETRYING AUTHENTICATION ATTEMPT (Attempt#2)"));

		// With the connection still lost, attempt 3 runs and the play session is cleared within 15
		// seconds, without a second failure callback. Reachability is restored because it is
		// static and shared with other tests.
		Assert.True(TestHost.RunUntil(() => Env.play.info == null, 15));
		Assert.True(TestHost.Logged("RETRYING AUTHENTICATION ATTEMPT (Attempt#3)"));
		Assert.Equal(1, failures);
		Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
	}
}
