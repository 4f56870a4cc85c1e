/*
 * Runs one content-update operation built from two action sequences that share this object's
 * state. Start resets the error and the authenticated flag, then starts a timeout sequence. After
 * one frame, that sequence enters modal mode and launches the operation sequence, then waits the
 * configured timeout and fails the operation if no connection was seen. The operation sequence
 * waits for the gluon connection, then fetches content through DCPGetContent, whose callbacks
 * either store the result or set a fail code. Both finish paths report to Env.netflow, which
 * advances its queue or shows an error dialog.
 */
using System;

using Zenmetor.Localization;


namespace Services
{
	public class DCPUpdate : Operation
	{
		/// <summary>
		/// Rebuilt by Reset on every Start, so a retry does not carry the previous fail code,
		/// message or printout.
		/// </summary>
		private OperationError error;
		
		
		private GameAction operationSequence;
		/// <summary>
		/// Becomes true once the connection trigger passes, so the timeout covers only the wait for
		/// a connection and not the content fetch after it.
		/// </summary>
		private bool authenticated;
		
		private GameAction timeoutSequence;
		

		
		public DCPUpdate() : base()
		{
		}
		
		
		public override string GetPrintout()
		{
			return base.GetPrintout();
		}

		public override void Start()
		{
			base.Start();
			// Must run before the sequences are built so the timeout check starts from
			// authenticated == false.
			Reset();
			
			this.status.Set(Status.EXECUTING);

			timeoutSequence = new ActionSequence
			(
				new ActionWait1Frame(),

				new ActionCall(()=>
				{
					EnterModalMode(string.Empty);
					AttemptOperation();
				})
				,
				
				new ActionDelaySec( Env.netflow.GetOperationTimeout(OperationCode.DCPUpdate) ),

				new ActionCall(()=>
				{
					// The Started check keeps a terminated operation from reporting a timeout
					// after the fact.
					if(actionState == ActionState.Started && !authenticated)
					{
						error.failCode = OperationFailCode.AuthenticationTimeout;
						FinishWithError();
					}
				})
			);

			timeoutSequence.Start();
		}
		
		private void Reset()
		{
			authenticated = false;
			
			error = new OperationError()
			{
				oppCode = OperationCode.DCPUpdate
			};
		}
		
		
		public override void Retry()
		{
			base.Retry();
			// Start builds fresh sequences and a fresh error object, so a retry runs the whole
			// flow again, including a new full timeout.
			Start();
		}
		
		private void AttemptOperation()
		{
			operationSequence = new ActionSequence
			(
				new ActionCall(()=>
				{
					operationStatusLabel.text = Zenmetor.Localization.Strings.GetParticularString("Message when game tries to connect to server", "Authenticating...");
				})
				,
				
				new ActionTrigger(()=>
				{
					return Env.gluon.IsConnectionEstablished();
				})
				,

				new ActionCall(()=>
				{
					// From here on, the timeout step no longer fails the operation.
					authenticated = true;
				})
				,



				new DCPGetContent
				(
					(DCPGetContent.Result result)=>
					{
						Env.ab_group = result.ABTestingVairiantId;

						Env.play.AssignReference(result.reference);
                        if (result.reference_override != null)
                        {
                            Env.play.AssignReferenceOverride(result.reference_override);
                        }
						
					    FinishWithSucceed();
					},
					
					()=>
					{
						error.failCode = OperationFailCode.DCPClientObsolete;

						FinishWithError();
					},
					
					()=>
					{
						error.failCode = OperationFailCode.DCPClientDeprecated;
						
						FinishWithError();
					},

					()=>
					{
						error.failCode = OperationFailCode.DCPConfigsFailed;

						FinishWithError();
					},

					(Exception exception)=>
					{
						error.failCode = OperationFailCode.DCPFailed;
						error.message = exception.Message;
						// The error code shown to the user is derived from the exception message,
						// not from the fail code.
						error.errCodeStringed = LangUtils.AsAbbreviature(error.message);
						error.printout = "StackFrames: " + exception.StackTrace;

						FinishWithError();
					},

					this.operationStatusLabel
				)
			);

			operationSequence.Start();
		}
		
		protected override void Release()
		{
			base.Release();
		}

		
		/// <summary>
		/// Stops both sequences; either field may still be null if Start or AttemptOperation never
		/// ran.
		/// </summary>
		private void TerminateOperation()
		{
			if(operationSequence != null)
			{
				operationSequence.Terminate();
			}
			
			if(timeoutSequence != null)
			{
				timeoutSequence.Terminate();
			}
		}
		
		public override void Terminate()
		{
			base.Terminate();
			TerminateOperation();
		}
		
		private void FinishWithSucceed()
		{
			LeaveModalMode();
			
			// Modal mode is left before this check, so the blocking message is dismissed even when
			// the result is ignored.
			if(actionState == ActionState.Terminated)
				return;

			this.status.Reset(Status.EXECUTING);
			this.status.Reset(Status.SOLVING_PROBLEM);
			this.status.Set(Status.SUCCEEDED);

			Env.netflow.HandleOperationSucceed(this);
			
			Finish();
			LangUtils.InvokeEvent(OnSucceed);
		}
		
		private void FinishWithError()
		{
			LeaveModalMode();
			
			if(actionState == ActionState.Terminated)
				return;
			
			// Stopping both sequences here means a content failure cannot be followed by a timeout
			// report from the same attempt.
			TerminateOperation();
			
			this.status.Reset(Status.EXECUTING);
			this.status.Reset(Status.SOLVING_PROBLEM);
			this.status.Set(Status.FAILED);

			// Netflow may defer or show a dialog for this error; its retry button calls Retry,
			// which re-runs Start.
			Env.netflow.HandleOperationException(this, error);
			
			Finish();
		}
	}
}
