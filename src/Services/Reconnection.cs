/*
 * Repeats authentication using the same retry loop as Authentication, but with three attempts and
 * three-second waits between them. It invokes one of its two callbacks and finishes when an
 * attempt succeeds or the limit is reached.
 */
using System;
using UnityEngine;
using Zenmetor.JSON;
using Zenmetor.Http;
using Zenmetor.Localization;
using Zenmetor.Messaging.GluonServices;
using Zenmetor.Compression;
using zenmetor.Gluon;
using Zenmetor.Messaging;

namespace Services
{
	internal class Reconnection : GameAction
	{
		public class Logger : LoggerSingleton<Logger>
		{
			public Logger()
			{
				SetLoggerName("GlobalLogger.Disconnection");
			}
		}

		/// <summary>
		/// Worst case: tries 1 and 2 fail and retry as Attempt#2 and Attempt#3. Try 3 then fails,
		/// and the flow reports failure after a third 3-second wait, about 9 seconds of waiting in
		/// all.
		/// </summary>
		private const int MAX_AUTHENTICATION_ATTEMPTS = 3;
		private const int AUTHENTICATION_RETRY_WAIT_SEC = 3;

		private Action onReconnectionSuccess;
		private Action onReconnectionFailed;

		private bool authenticated = false;
		private int attemptsCount = 0;
		
		public Reconnection(Action onReconnectionSuccess, Action onReconnectionFailed, Action onTimeout)
		{
			this.onReconnectionSuccess = onReconnectionSuccess;
			this.onReconnectionFailed = onReconnectionFailed;
		}

		public override void Start()
		{
			LoggerSingleton<Logger>.Info("SR GLUON: STARTING RE-CONNECTION FLOW.");
			Attempt();
		}
		
		private void Attempt()
		{
			// The sequence is started without keeping a reference to it, unlike the opp field in
			// Authentication.
			new ActionSequence(new GameAction[] 
				{
					new AuthenticationAttempt(() => { this.authenticated = true;}, null),
					new ActionCall(() => { this.attemptsCount++;}),
					
					new ActionConditional(() => { return this.authenticated;},
							new ActionCall(() => 
							{
								LoggerSingleton<Logger>.Info("SR GLUON: SUCCESSED AUTHENTICATION FLOW.");
								LangUtils.InvokeEvent(this.onReconnectionSuccess); Finish();
							}),
							new ActionSequence(new GameAction[]
							    {
									new ActionDelayRealtimeSec(AUTHENTICATION_RETRY_WAIT_SEC),
									new ActionCall(() => 
									   {
										if (this.attemptsCount == MAX_AUTHENTICATION_ATTEMPTS)
										{
											LoggerSingleton<Logger>.Info("SR GLUON: FAILED AUTHENTICATION FLOW.");
											LangUtils.InvokeEvent(this.onReconnectionFailed); Finish();
										}
										else
										{
											LoggerSingleton<Logger>.Info("SR GLUON: RETRYING AUTHENTICATION ATTEMPT (Attempt#" + (this.attemptsCount + 1) + ").");
											Attempt();
										}
									})
								})
					)
				}).Start();
		}
		
		protected override void Release ()
		{
			base.Release();
		}
	} 
}
