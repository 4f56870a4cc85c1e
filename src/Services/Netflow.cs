/*
 * Runs network operations one at a time and shows the dialogs for their failures. ExecuteOperation
 * starts an operation at once when nothing is queued or running, and otherwise appends it to a
 * first-in, first-out list. The single ongoingOperation slot is cleared only by a success report
 * or by Restart; each success then starts the next queued operation. Failures are either stored
 * while exception handling is deferred or turned into an error dialog whose buttons retry,
 * restart, close or update. FlushOperationsQueue holds one loading modal until the queue drains,
 * and while the FlushingOperations flag is set, per-operation modal enter and leave calls do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;

using UnityEngine;


namespace Services
{
	public class Netflow : Service
	{
		#region fields
		/// <summary>
		/// Maximum run time in seconds per operation code; for example, DCPUpdate reads 30 here and
		/// waits ActionDelaySec(30) before its timeout check.
		/// </summary>
		private Dictionary<OperationCode, int> operationTimeouts;

		[System.Flags] public enum Status
		{
			DefferExceptionHandling = 1 << 0,
			FlushingOperations 		= 1 << 1
		}

		[System.Flags] public enum FlushOptions
		{
			KillModalsAfterFlush 		= 1 << 0,
			CheckMaintenanceStatus		= 1 << 1
		}

		/// <summary>
		/// DefferExceptionHandling makes failures be stored instead of shown; FlushingOperations
		/// makes EnterModalMode and LeaveModalMode do nothing.
		/// </summary>
		public FlagsWrapper<Status> status = default(FlagsWrapper<Netflow.Status>);

		/// <summary>
		/// The one operation allowed to report success or failure; reports from any other operation
		/// are only logged.
		/// </summary>
		private Operation ongoingOperation = null;
		private MessageBox errorMessageBox = null;
		private MessageBox modalMessageBox = null;
		
		private List<Operation> pendingOperations;
		
		/// <summary>
		/// At most one deferred failure is kept; a later deferred failure overwrites it.
		/// </summary>
		private Operation pausedExceptionOpp = null;
		private OperationError pausedExceptionErr = null;

		private GameAction flushingOperation = null;
		#endregion
		
		public Netflow()
		{		
			this.operationTimeouts = new Dictionary<OperationCode, int>
			{			
				{ OperationCode.ZenmetorOnInit,				40 },
				{ OperationCode.DCPUpdate,				30 },
				{ OperationCode.StatusCheck,			20 },
				{ OperationCode.ServerRequest, 			50 },
				{ OperationCode.IAPPurchase, 			30 },
				{ OperationCode.ZenmetorOnAuthenticate, 		15 },
				{ OperationCode.ZenmetorOnCGSMessage, 		15 },	
				{ OperationCode.ZenmetorOnLBPlayerEntry, 	20 },
				{ OperationCode.ZenmetorOnLBEntriesByRankRange, 30 }
			};
			
			this.status = new FlagsWrapper<Status>();
			
			this.pendingOperations = new List<Operation>();
		}
		
		public void SetOperationTimeout(OperationCode opp, int maxTimeSec)
		{
			// The indexer adds a missing code or overwrites an existing one.
			operationTimeouts[opp] = maxTimeSec;
		}
		
		public int GetOperationTimeout(OperationCode opp)
		{
			// The Dictionary indexer throws KeyNotFoundException for a code that was neither in
			// the constructor table nor set later.
			return operationTimeouts[opp];
		}

		public void FlushOperationsQueue(System.Action onFinished)
		{
			FlushOperationsQueue(onFinished, (FlushOptions)0);
		}

		public void FlushOperationsQueue(System.Action onFinished, FlushOptions flushOptions)
		{
			// Re-enabling first replays any deferred failure, so its dialog appears before the
			// flush starts waiting.
			EnableExceptionsHandling();
		
			var options = new FlagsWrapper<FlushOptions>(flushOptions);

			if(options.Has(FlushOptions.CheckMaintenanceStatus))
			{
				// The status check is started or queued before the emptiness test, so the flush
				// then waits for it to complete.
				ExecuteOperation(new StatusCheck());
			}

			// Pending CGS messages only decide whether to wait; the trigger below tests only the
			// queue and the ongoing slot.
			if(this.pendingOperations.Count == 0 && this.ongoingOperation == null && !Env.cgs.HasPendingMessages())
			{
				LangUtils.InvokeEvent(onFinished);
			}
			else
			{
				var message = Zenmetor.Localization.Strings.GetParticularString(
					"Message when game finishes server operations before race starts"
				, "Loading...");

				// The modal is entered before FlushingOperations is set, because EnterModalMode
				// returns early once that flag is on.
				EnterModalMode(message);
				status.Set(Status.FlushingOperations);
				
				flushingOperation = new ActionSequence
				(
					new ActionDelayRealtimeSec(1),

					new ActionTrigger(()=>
					{
						return
							this.pendingOperations.Count == 0
							&& this.ongoingOperation == null;
					}),
				
					new ActionCall(()=>
					{
						// The flag must be cleared before LeaveModalMode, or that call would
						// return without closing the loading modal.
						status.Reset(Status.FlushingOperations);

						LeaveModalMode();
						
						LangUtils.InvokeEvent(onFinished);
					})
				);

				flushingOperation.Start();
			}
		}
		
		public void ExecuteOperation(Operation operation)
		{
			// Example: with an empty queue and no ongoing operation, the operation starts now; if
			// an operation is running, it is appended and waits its turn.
			if(this.pendingOperations.Count == 0 && this.ongoingOperation == null)
			{
				LoggerSingleton<GlobalLogger>.Info("NETWORK OPERATION IMMEDIATE & DIRECT EXECUTE: " + operation.GetPrintout());
				StartOperation(operation);
			}
			else
			{
				LoggerSingleton<GlobalLogger>.Info("NETWORK OPERATION PUT TO QUEUE: " + operation.GetPrintout());
				this.pendingOperations.Add(operation);
			}
		}
		
		private void StartNextOperationInQueue()
		{
			if(this.pendingOperations.Count > 0)
			{
				// Index 0 is the oldest entry, so queued operations run in the order they were
				// added.
				var operation = this.pendingOperations[0];
				
				LoggerSingleton<GlobalLogger>.Info("NETWORK OPERATION EXECUTED FROM QUEUE: " + operation.GetPrintout());
				
				this.pendingOperations.Remove(operation);
				
				StartOperation(operation);
			}
		}
		
		/// <summary>
		/// Clears the defer flag and replays a stored failure once. The dialog is shown only while
		/// that operation is still the ongoing one, because HandleOperationException ignores any
		/// other operation.
		/// </summary>
		public void EnableExceptionsHandling()
		{
			this.status.Reset(Status.DefferExceptionHandling);
			
			if(this.pausedExceptionOpp != null)
			{
				HandleOperationException(this.pausedExceptionOpp, this.pausedExceptionErr);
				// The stored pair is cleared after the replay, whether or not the replay showed a
				// dialog.
				this.pausedExceptionErr = null;
				this.pausedExceptionOpp = null;
			}
		}
		
		public void DisableExceptionsHandling()
		{
			// Any failure stored before this call is discarded and will never be shown.
			this.status.Set(Status.DefferExceptionHandling);
			this.pausedExceptionErr = null;
			this.pausedExceptionOpp = null;
		}
		
		private void StartOperation(Operation operation)
		{
			LoggerSingleton<GlobalLogger>.Info("NETWORK OPERATION START: " + operation.GetPrintout());
			// The slot is set before Start, so a success or failure reported from inside Start is
			// matched as the ongoing operation.
			this.ongoingOperation = operation;
			operation.Start();
		}
		
		private void EnterModalMode(string message)
		{
			if(status.Has(Status.FlushingOperations))
				return;
			
			// Only one modal box exists at a time; a second call keeps the first box and its
			// original message.
			if(this.modalMessageBox == null)
				this.modalMessageBox = UIMessages.CreateTimeBlockMessage(message);
		}
		
		private void LeaveModalMode()
		{
			if(status.Has(Status.FlushingOperations))
				return;
			
			if(this.modalMessageBox != null)
			{
				this.modalMessageBox.Close();
				this.modalMessageBox = null;
			}
		}
		
		private void DestroyMessageBox()
		{
			if(this.errorMessageBox != null)
			{
				this.errorMessageBox.Close();
				this.errorMessageBox = null;
			}
		}
		
		/// <summary>
		/// A success from an operation that is not the ongoing one is only logged.
		/// </summary>
		public void HandleOperationSucceed(Operation opp)
		{
			if(opp != this.ongoingOperation)
			{
				LoggerSingleton<GlobalLogger>.Error("ATTEMPTING TO FINISH WITH SUCCESS OPERATION WHICH IS NOT ONGOING: " + opp.GetPrintout());
				return;
			}
			{
				LoggerSingleton<GlobalLogger>.Info("NETWORK OPERATION SUCCESS: " + opp.GetPrintout());
				
				if(Env.kontagent != null)
					Env.kontagent.APP__NETWORK_OPP_COMPLETE(opp);

				this.pendingOperations.Remove(this.ongoingOperation);
				this.ongoingOperation = null;
				
				this.LeaveModalMode();
				// Also closes an error dialog still open from an earlier failed attempt of this
				// operation.
				this.DestroyMessageBox();
				
				// The queue moves on only after a success from the ongoing operation.
				this.StartNextOperationInQueue();
			}
		}
		
		public void HandleOperationException(Operation opp, OperationError error)
		{
			// Analytics receive the failure before the ongoing check, so failures from operations
			// that are not ongoing are still reported.
			if(Env.kontagent != null)
				Env.kontagent.APP__NETWORK_OPP_FAILED( error );
			if(opp != this.ongoingOperation)
			{
				LoggerSingleton<GlobalLogger>.Error("ATTEMPTING TO FINISH WITH ERROR OPERATION WHICH IS NOT ONGOING: " + opp.GetPrintout());
				return;
			}
			{
				if(status.Has(Status.DefferExceptionHandling))
				{
					// The failed operation stays ongoing while deferred, so nothing queued behind
					// it starts until EnableExceptionsHandling replays the failure.
					this.pausedExceptionOpp = opp;
					this.pausedExceptionErr = error;
				}
				else
				{
					// ongoingOperation is left set on this path too, so no queued operation starts
					// from a failure.
					LoggerSingleton<GlobalLogger>.Error("NETWORK OPERATION EXCEPTION: " + error.GetPrintout());
	
					this.LeaveModalMode();

					var errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
						, "Unknown error");
					var errorCaption = Zenmetor.Localization.Strings.GetParticularString("Dialog caption for network error"
						, "Network Error");
					// These defaults apply to any fail code the switch does not match: an "Unknown
					// error" message with Retry and Restart buttons and the error code shown.
					var errorBox = ErrorBox.RetryOrRestart;
					var hideCloseButton = false;
					bool showErrorCode = true;
					bool hasMemoButton = false;
					

					Action retry = ()=>
					{
						LoggerSingleton<GlobalLogger>.Info("NETWORK OPERATION RETRY: " + opp.GetPrintout());
						
						this.DestroyMessageBox();
						this.EnterModalMode( Zenmetor.Localization.Strings.GetParticularString(
							"Message when game retries network operation"
							, "Retrying...") );
						// Retry runs the same operation object again; it stays in the ongoing
						// slot, so its next report is accepted.
						opp.Retry();
					};
					
					Action restart = ()=>
					{
						LoggerSingleton<GlobalLogger>.Info("CLIENT RESTARTED BY USER DUE TO ERROR IN OPERATION: " + opp.GetPrintout());
						Env.Restart();
					};
					
					Action terminate = ()=>
					{
						LoggerSingleton<GlobalLogger>.Info("CLIENT QUITED BY USER DUE TO ERROR IN OPERATION: " + opp.GetPrintout());
						Loading.CurrentInstance.ApplicationQuit();
					};
					
					Action close = ()=>
					{
						LoggerSingleton<GlobalLogger>.Info("NETWORK OPERATION CLOSED BY USER: " + opp.GetPrintout());
						opp.Close();
					};
					
					Action update = ()=>
					{
						LoggerSingleton<GlobalLogger>.Info("USER CHOSED TO UPDATE CLIENT: " + opp.GetPrintout());
						Application.OpenURL( ForcedUpdate.GetUpdateURL() );
					};

					Action memoHandler = ()=>
					{
						MessageBox memoBox = null;
						memoBox = MemoContent.Show( error.GetPrintoutForUI(), Zenmetor.Localization.Strings.GetString("Error Details"),
						                           Zenmetor.Localization.Strings.GetString("Close"), ()=>{ memoBox.Close(); } );
					};
					
					
					bool closeAllDialogsOnButton = true;

					// Example: GluonException with canBeRetried false selects ErrorBox.Restart, so
					// the dialog has one OK button that calls Env.Restart.
					switch (error.failCode)
					{
						case OperationFailCode.OperationTimeout:
						{
							errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								, "Unable to connect to server. Check your internet connection and try again.");
							errorBox = ErrorBox.Retry;
							break;
						}
						
						case OperationFailCode.AuthenticationFail:
						case OperationFailCode.AuthenticationTimeout:
						{
							errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								, "Unable to connect to server. Check your internet connection and try again.");
							errorBox = ErrorBox.Retry;
							break;
						}
						
						case OperationFailCode.ServerResponseTimeout:
						case OperationFailCode.ServerResponsedFail:
						case OperationFailCode.ServerExchangeLost:
						case OperationFailCode.GluonMessageError:
						case OperationFailCode.GluonException:
						{
							if(error.canBeRetried)
							{
								errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
									, "Network error has occurred. Check your internet connection and try again.");
								errorBox = ErrorBox.Retry;
							}
							else
							{
								errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								                                                            , "Failed to synchronize with server. The game will now restart.");
								errorBox = ErrorBox.Restart;
							}
							
							break;
						}
						
						case OperationFailCode.IAPProductsValidationFail:
						{		
							errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								, "Network error has occurred. Check your internet connection and try again.");
							errorBox = ErrorBox.RetryOrClose;
							break;
						}
						
						case OperationFailCode.IAPTransactionFail:
						{
							errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								, "Unable to complete transaction. Please try again.");
							errorBox = ErrorBox.Close;
							break;
						}
						
						
						case OperationFailCode.IAPPurchaseValidationFail:
						case OperationFailCode.IAPPurchaseValidationReject:
						{
							if(error.canBeRetried)
							{		
								errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
									, "Unable to complete transaction. Please try again.");
								errorBox = ErrorBox.RetryOrClose;

								if (error.failCode == OperationFailCode.IAPPurchaseValidationReject)
								{
									hideCloseButton = true;
								}
							}
							else
							{
								errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								                                                            , "Unable to complete transaction. Please try again.");
								errorBox = ErrorBox.Close;
							}
							break;
						}
						
						case OperationFailCode.DCPFailed:
						case OperationFailCode.DCPConfigsFailed:
						{
							errorMessage = Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								, "Network error has occurred. Check your internet connection and try again.");
							errorBox = ErrorBox.Restart;

							// A status-check failure still offers a restart but omits the error
							// code from the message.
							if (error.oppCode == OperationCode.StatusCheck)
							{
								showErrorCode = false;
							}
							break;
						}
						
						case OperationFailCode.DCPClientObsolete:
						case OperationFailCode.DCPClientDeprecated:
						{
							errorCaption 	= Zenmetor.Localization.Strings.GetParticularString("Dialog caption"
								, "Version Update");
							errorMessage 	= Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								, "A new version of the game is required. Please update the game to continue playing.");
							// closeAllDialogsOnButton is passed as false for the update and
							// content-update dialogs.
							closeAllDialogsOnButton = false;
                            hasMemoButton = false;
                            showErrorCode = false;
							errorBox = ErrorBox.Update;
							break;
						}

						case OperationFailCode.ServerChangedVersion:
						{
							errorCaption 	= Zenmetor.Localization.Strings.GetParticularString("Dialog caption"
								, "Content Update");
							errorMessage 	= Zenmetor.Localization.Strings.GetParticularString("Dialog message for network error"
								, "New content is available. The game will restart now.");
							closeAllDialogsOnButton = false;
							hasMemoButton = false;
							showErrorCode = false;
							errorBox = ErrorBox.Restart;
							break;
						}
							
						case OperationFailCode.ServerMaintenance:
						{
							errorCaption 	= Zenmetor.Localization.Strings.GetParticularString("Dialog caption for network maintenance"
								, "Server Maintenance");
							// Maintenance and throttle dialogs show the message text held in the
							// error instead of a fixed string.
							errorMessage 	= error.message;
							hasMemoButton = false;
							showErrorCode = false;
							errorBox 	= ErrorBox.Restart;
							break;
						}

						case OperationFailCode.ServerThrottle:
						{
							errorCaption 	= Zenmetor.Localization.Strings.GetParticularString("Dialog caption for network maintenance"
								, "Server Load");
							errorMessage 	= error.message;
							hasMemoButton = false;
							showErrorCode = false;
							errorBox 	= ErrorBox.Restart;
							break;
						}
							
						default:
						{
							break;
						}
					}

					// memoHandler is passed to the dialog only when hasMemoButton is true at this
					// point.
					if(hasMemoButton == false)
					{
						memoHandler = null;
					}
					hasMemoButton = false;
					
					
					if(showErrorCode)
					{
						// For example, the message becomes "Unknown error", then a blank line,
						// then "Error code: " followed by GetErrorPath().
						errorMessage = errorMessage + "\n\n" + Zenmetor.Localization.Strings.GetParticularString("Error message","Error code") + ": " + error.GetErrorPath();
					}
					
					// The field stays null when no dialog is built, as in the ErrorBox.Close case
					// with hideCloseButton set.
					this.errorMessageBox = null;
					switch (errorBox)
                    {
                        case ErrorBox.Retry:
                            this.errorMessageBox = UIMessages.CreateErrorWithDetailsMessage(
                                errorMessage, errorCaption,
                                Zenmetor.Localization.Strings.GetParticularString("Error message button", "Retry"),
                                retry, null, null, memoHandler, closeAllDialogsOnButton
                                );
                            break;

                        case ErrorBox.Restart:
                            this.errorMessageBox = UIMessages.CreateErrorWithDetailsMessage(
                                errorMessage, errorCaption,
                                Zenmetor.Localization.Strings.GetParticularString("Error message button", "OK"),
                                restart, null, null, memoHandler, closeAllDialogsOnButton
                                );
                            break;

                        case ErrorBox.RetryOrRestart:
                            this.errorMessageBox = UIMessages.CreateErrorWithDetailsMessage(
                                errorMessage, errorCaption,
                                Zenmetor.Localization.Strings.GetParticularString("Error message button", "Retry"),
                                retry,
                                Zenmetor.Localization.Strings.GetParticularString("Error message button", "Restart"),
                                restart, memoHandler, closeAllDialogsOnButton
                                );
                            break;

                        case ErrorBox.RetryOrClose:
                            this.errorMessageBox = UIMessages.CreateErrorWithDetailsMessage(
                                errorMessage, errorCaption,
                                Zenmetor.Localization.Strings.GetParticularString("Error message button", "Retry"),
                                retry,
                                Zenmetor.Localization.Strings.GetParticularString("Error message button", "Close"),
                                close, memoHandler, closeAllDialogsOnButton
                                );
                            break;

                        case ErrorBox.Close:
                            if (hideCloseButton)
                            {
                                // With hideCloseButton set, the operation is closed at once and no
                                // dialog is shown.
                                close();
                            }
                            else
                            {
                                this.errorMessageBox = UIMessages.CreateErrorWithDetailsMessage(
                                    errorMessage, errorCaption,
                                    Zenmetor.Localization.Strings.GetParticularString("Error message button", "Close"),
                                    close, null, null, memoHandler, closeAllDialogsOnButton
                                    );
                            }
                            break;

                        case ErrorBox.Update:
                            this.errorMessageBox = UIMessages.CreateErrorWithDetailsMessage(
                                errorMessage, errorCaption,
                                Zenmetor.Localization.Strings.GetParticularString("Error message button", "OK"),
                                update, null, null, memoHandler, closeAllDialogsOnButton
                                );
                            break;

                        default:
                            break;
                    }

					if (this.errorMessageBox != null)
					{
						// With the close button disabled, the user can leave the dialog only
						// through one of its action buttons.
						this.errorMessageBox.CloseButtonEnable = false;
						UIMessages.AddMessageBoxOnTopOfStack(this.errorMessageBox);
					}
				}
			}
		}
		
		/// <summary>
		/// Button layout for the error dialog, chosen by fail code; each value maps to one
		/// CreateErrorWithDetailsMessage call above.
		/// </summary>
		private enum ErrorBox
		{
			Retry,
			Restart,
			RetryOrRestart,
			RetryOrClose,
			Close,
			Update
		}
		
		public void Restart()
		{
			// A new flags object clears both FlushingOperations and DefferExceptionHandling first,
			// so the LeaveModalMode call below really closes the modal box.
			this.status = new FlagsWrapper<Status>();

			this.LeaveModalMode();
			this.DestroyMessageBox();

			if(this.ongoingOperation != null)
			{
				// An exception while terminating is logged so the rest of the reset still runs.
				try
				{
					this.ongoingOperation.Terminate();
				}
				catch(Exception e)
				{
					LoggerSingleton<GlobalLogger>.Info("Error terminating operation: " + e.Message);
				}
			}
			
			this.ongoingOperation = null;
			this.errorMessageBox = null;
			this.modalMessageBox = null;
			this.pausedExceptionErr = null;
			this.pausedExceptionOpp = null;

			if(flushingOperation != null)
			{
				// Terminating the flush sequence means its onFinished callback never runs.
				flushingOperation.Terminate();
			}

			// Queued operations are dropped without being started or notified.
			this.pendingOperations.Clear();
		}
		
		public bool HasOngoingOperation()
		{
			return ongoingOperation != null;
		}
		
		public string GetDebugInfo()
		{
			// Produces, for example, "Queue: a | b | Ongoing: c", using each operation's own debug
			// text.
			string result = "Queue: " + LangUtils.JoinToString(pendingOperations, (o)=>{ return o.GetDebugInfo(); }, " | ");
			
			if(ongoingOperation != null)
				result = result + " | Ongoing: " + ongoingOperation.GetDebugInfo();
			
			return result;
		}
	}
}
