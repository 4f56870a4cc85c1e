/*
 * Base class for server operations. It tracks status flags and the start time, can be reset for
 * another run with Retry, and shows or hides one reusable modal message box that has a status
 * label.
 */
using Zenmetor.Localization;
using System;
using UnityEngine;

namespace Services
{
	public class Operation : GameAction
	{
		[Flags]
		public enum Status { EXECUTING = 1, SUCCEEDED = 2, SOLVING_PROBLEM = 4, FAILED = 8 }
		public FlagsWrapper<Operation.Status> status = new FlagsWrapper<Operation.Status>();

		public Action OnSucceed = null;

		private DateTime timeStarted = new DateTime();

		/// <summary>
		/// Clears every status flag and returns actionState to Created, so the same instance can be
		/// started again.
		/// </summary>
		public virtual void Retry()
		{
			this.status = new FlagsWrapper<Operation.Status>();
			
			this.actionState = ActionState.Created;
		}

        public virtual string GetPrintout()
        {
            return GetType().Name;
        }

		private MessageBox modalMessageBox = null;
		protected UILabel operationStatusLabel;

		/// <summary>
		/// Does nothing while netflow defers exception handling. Otherwise it reuses any existing
		/// box and only updates its label text.
		/// </summary>
		protected void EnterModalMode(string message) 
		{ 
			if (Env.netflow.status.Has(Netflow.Status.DefferExceptionHandling))
			{
				return;
			}

			if (modalMessageBox == null)
			{
				this.modalMessageBox = UIMessages.CreateTimeBlockMessage(out this.operationStatusLabel);
			}
			this.operationStatusLabel.text = message; 
		}

		public virtual string GetDebugInfo()
		{
			return GetType().Name;
		}
             
        public virtual void Close()
        {
            LeaveModalMode();
        }

		/// <summary>
		/// Nulling the reference lets the next EnterModalMode call create a fresh box.
		/// </summary>
		protected void LeaveModalMode() 
		{
			if (this.modalMessageBox != null)
			{
				this.modalMessageBox.Close();
				this.modalMessageBox = null;
			}
		}

        public override void Start()
        {
            base.Start();
            this.timeStarted = DateTime.UtcNow;
        }

        /// <summary>
        /// Before Start, timeStarted is the default DateTime, so the result is measured from that
        /// value.
        /// </summary>
        public int GetTimeSinceStartMs()
        {
            return Mathf.RoundToInt((float)(DateTime.UtcNow - this.timeStarted).TotalMilliseconds);
        }
	}
}
