/*
 * Runs the login flow as a game action. Authentication repeatedly starts an AuthenticationAttempt
 * inside an ActionSequence, waiting between tries, until one try succeeds or the attempt limit is
 * reached, and then invokes its success or failure callback and finishes. AuthenticationAttempt
 * asks Env.gluon to authenticate, using the netflow timeout for its operation code, and reports
 * the outcome through its own callbacks. The lambdas in each sequence share the authenticated flag
 * and attemptsCount with the outer action.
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
using Zenmetor.TapjoyAgent;
using Zenmetor.AdColonyAgent;

namespace Services
{
	internal class Authentication : GameAction
	{
		public class Logger : LoggerSingleton<Logger>
		{
			public Logger()
			{
				SetLoggerName("GlobalLogger.Authentication");
			}
		}

		/// <summary>
		/// With 2 attempts and a 2-second wait, a flow that never succeeds reports failure after
		/// two tries and two waits, because the wait also comes before the final failure report.
		/// </summary>
		private const int MAX_AUTHENTICATION_ATTEMPTS = 2;
		private const int AUTHENTICATION_RETRY_WAIT_SEC = 2;

		private Action onAuthenticaionSuccess;
		private Action onAuthenticaionFailed;

		private bool authenticated = false;
		private int attemptsCount = 0;

		/// <summary>
		/// Holds the sequence most recently built by Attempt. Each retry replaces it, so Terminate
		/// stops only the sequence that is currently running.
		/// </summary>
		private GameAction opp = null;
		
		public Authentication(Action onAuthenticaionSuccess, Action onAuthenticaionFailed, Action onTimeout)
		{
			this.onAuthenticaionSuccess = onAuthenticaionSuccess;
			this.onAuthenticaionFailed = onAuthenticaionFailed;
		}
		
		public override void Start()
		{
			base.Start();
			LoggerSingleton<Logger>.Info("SR GLUON: STARTING AUTHENTICATION FLOW.");
			Attempt();
		}

		/// <summary>
		/// Builds one try: authenticate, count the try, then branch on the shared flag. On failure
		/// it waits, then either reports failure or recurses to build a fresh sequence.
		/// </summary>
		private void Attempt()
		{
			var act = new ActionSequence(new GameAction[] 
			{
				new AuthenticationAttempt(() => { this.authenticated = true; }, null),
				new ActionCall(() => { this.attemptsCount++;}),

				new ActionConditional(() => { return this.authenticated;},
					new ActionCall(() => 
					{
						LoggerSingleton<Logger>.Info("SR GLUON: SUCCESSED AUTHENTICATION FLOW.");
						LangUtils.InvokeEvent(this.onAuthenticaionSuccess); Finish();
					}),
					new ActionSequence(new GameAction[]
					{
						new ActionDelayRealtimeSec(AUTHENTICATION_RETRY_WAIT_SEC),
						new ActionCall(() => 
						{
							// attemptsCount rises by exactly one per try, so this equality is
							// reached at the limit. Try 1 fails, the count is 1, and the flow
							// retries as Attempt#2. Try 2 fails, the count is 2, and the flow
							// fails.
							if (this.attemptsCount == MAX_AUTHENTICATION_ATTEMPTS)
							{
								LoggerSingleton<Logger>.Info("SR GLUON: FAILED AUTHENTICATION FLOW.");
								LangUtils.InvokeEvent(this.onAuthenticaionFailed); Finish();
							}
							else
							{
								LoggerSingleton<Logger>.Info("SR GLUON: RETRYING AUTHENTICATION ATTEMPT (Attempt#" + (this.attemptsCount + 1) + ").");
								Attempt();
							}
						})
					})
				)
			});
			
			this.opp = act;
			act.Start();
		}

		public override void Terminate()
		{
			// Stops the inner sequence only while this action is running; opp is set once Start
			// has called Attempt.
			if (ActionState.Started == this.actionState)
			{
				this.opp.Terminate();
			}
			base.Terminate();
		}

		protected override void Release ()
		{
			base.Release();
		}
	} 

	internal class AuthenticationAttempt : GameAction
	{
		public class Logger : LoggerSingleton<Logger>
		{
			public Logger()
			{
				SetLoggerName("GlobalLogger.AuthenticationAttempt");
			}
		}

		private Action onAuthenticaionAttemptSuccess;
		private Action onAuthenticaionAttemptFailed;
		
		/// <summary>
		/// Authentication and Reconnection pass null for the failure callback and detect failure by
		/// their authenticated flag staying false.
		/// </summary>
		public AuthenticationAttempt(Action onAuthenticaionAttemptSuccess, Action onAuthenticaionAttemptFailed)
		{
			this.onAuthenticaionAttemptSuccess = onAuthenticaionAttemptSuccess;
			this.onAuthenticaionAttemptFailed = onAuthenticaionAttemptFailed;
		}
		
		public override void Start()
		{
			base.Start();
			LoggerSingleton<Logger>.Info("SR GLUON: STARTING AUTHENTICATION ATTEMPT.");

            Env.gluon.AttemptAuthentication(Handle_AuthenticationResult, Env.netflow.GetOperationTimeout(OperationCode.ZenmetorOnAuthenticate));
		}

		/// <summary>
		/// Each branch invokes its callback before Finish, so the flag that the caller sets in the
		/// success callback is already in place when the attempt completes.
		/// </summary>
		private void Handle_AuthenticationResult(bool success)
		{
			if (!success)
			{
				LoggerSingleton<Logger>.Info("SR GLUON: FAILED AUTHENTICATION ATTEMPT.");
				LangUtils.InvokeEvent(this.onAuthenticaionAttemptFailed); Finish();
			}
			else
			{
				LoggerSingleton<Logger>.Info("SR GLUON: SUCCESSED AUTHENTICATION ATTEMPT.");
				LangUtils.InvokeEvent(this.onAuthenticaionAttemptSuccess); Finish();
			}
		}

		protected override void Release ()
		{
			base.Release();
		}
	}
}
