/*
 * Checks the server's status before anything else connects. Start opens a modal "Connecting..."
 * state and runs the environment fetch and a timeout delay side by side; whichever ends first
 * finishes the operation, and both handlers return early unless actionState is still Started. On
 * success Env gets the fetched ids, timeouts and endpoint, netflow is told, and OnSucceed is
 * invoked last.
 */
using System;
using Zenmetor.Localization;

namespace Services
{
	/// <summary>
	/// Fetches the environment and maintenance configs through DCPGetEnvironment, applies the
	/// environment, and fails while the server is under maintenance or overloaded, or when no
	/// answer comes within the operation's timeout (a late answer is then ignored).
	/// </summary>
	public class StatusCheck : Operation
	{
		private OperationError error;
		private GameAction getEnvironment;
		private GameAction timeout;

		public override void Start()
		{
			base.Start();
			this.status.Set(Status.EXECUTING);
			error = new OperationError { oppCode = OperationCode.StatusCheck };

			EnterModalMode(Strings.GetParticularString("Message when game checks server status", "Connecting..."));
			getEnvironment = new DCPGetEnvironment(Env.ids.baseUrl, Handle_Environment,
				() => FinishWithError(OperationFailCode.DCPClientObsolete),
				() => FinishWithError(OperationFailCode.DCPClientDeprecated),
				() => FinishWithError(OperationFailCode.DCPConfigsFailed),
				(Exception exception) =>
				{
					error.message = exception.Message;
					FinishWithError(OperationFailCode.DCPFailed);
				},
				this.operationStatusLabel);
			// The delay is read on every Start, so a Retry after a maintenance or throttle failure
			// uses the StatusCheck timeout that Handle_Environment has just stored from the
			// environment, if it sent one.
			timeout = new ActionSequence(
				new ActionDelaySec(Env.netflow.GetOperationTimeout(OperationCode.StatusCheck)),
				new ActionCall(() => FinishWithError(OperationFailCode.OperationTimeout)));
			timeout.Start();
			getEnvironment.Start();
		}

		public override void Retry()
		{
			base.Retry();
			Start();
		}

		protected override void Release()
		{
			base.Release();
			// Both actions are created together in Start, so testing one covers both; a Release
			// before any Start touches neither.
			if (getEnvironment != null)
			{
				timeout.Terminate();
				getEnvironment.Terminate();
			}
		}

		private void Handle_Environment(DCPGetEnvironment.Result result)
		{
			if (actionState != ActionState.Started)
				return;
			var environment = result.environmentState;
			var maintenance = result.maintenanceState;

			// Env is updated before the maintenance and throttle checks, so these values stay set
			// even when the check then fails.
			Env.ids.gameId = environment.gameId;
			Env.ids.cgsId = environment.cgsId;
			foreach (var timeout in environment.timeouts)
			{
				Env.netflow.SetOperationTimeout(timeout.Key, timeout.Value);
			}
			Env.gluon.endpoint = environment.endPoint;
			Env.pvpLockedByThrottle = maintenance.throttlePvP != 0;

			// Maintenance is tested first: with both maintenance and throttle on, the error is
			// ServerMaintenance with the maintenance message.
			if (maintenance.status == DCPGetEnvironment.Result.MaintenanceState.Status.ON && !DCPGetEnvironment.CanAvoidMaintenance())
			{
				error.message = maintenance.message;
				FinishWithError(OperationFailCode.ServerMaintenance);
				return;
			}
			if (maintenance.throttle == DCPGetEnvironment.Result.MaintenanceState.Throttle.ON)
			{
				error.message = maintenance.throttleMessage;
				FinishWithError(OperationFailCode.ServerThrottle);
				return;
			}

			LeaveModalMode();
			this.status.Reset(Status.EXECUTING);
			this.status.Set(Status.SUCCEEDED);
			Env.netflow.HandleOperationSucceed(this);
			Finish();
			LangUtils.InvokeEvent(OnSucceed);
		}

		private void FinishWithError(OperationFailCode failCode)
		{
			LeaveModalMode();
			if (actionState != ActionState.Started)
				return;
			error.failCode = failCode;
			this.status.Reset(Status.EXECUTING);
			this.status.Set(Status.FAILED);
			Env.netflow.HandleOperationException(this, error);
			Finish();
		}
	}
}
