using System;
using UnityEngine;

public enum ActionState { Created, Started, Finished, Terminated }

/// <summary>
/// A step of work that starts, runs across frames and ends by Finish or Terminate. Release runs
/// once when it ends either way.
/// </summary>
public class GameAction
{
	public ActionState actionState = ActionState.Created;

	/// <summary>
	/// Called after the action finishes (not when it is terminated); a sequence uses it to go on.
	/// </summary>
	public Action onFinished;

	public virtual void Start()
	{
		actionState = ActionState.Started;
	}

	public void Finish()
	{
		if (actionState == ActionState.Finished || actionState == ActionState.Terminated)
		{
			return;
		}
		actionState = ActionState.Finished;
		Release();
		LangUtils.InvokeEvent(onFinished);
	}

	public virtual void Terminate()
	{
		if (actionState == ActionState.Finished || actionState == ActionState.Terminated)
		{
			return;
		}
		actionState = ActionState.Terminated;
		Release();
	}

	protected virtual void Release()
	{
	}
}

/// <summary>
/// Runs its actions one after another: each starts when the previous one finishes, also when it
/// finishes inside its own Start.
/// </summary>
public class ActionSequence : GameAction
{
	private GameAction[] actions;
	private int current;

	public ActionSequence(params GameAction[] actions)
	{
		this.actions = actions;
	}

	public override void Start()
	{
		base.Start();
		current = -1;
		Next();
	}

	private void Next()
	{
		if (actionState != ActionState.Started)
		{
			return;
		}
		current++;
		if (current >= actions.Length)
		{
			Finish();
			return;
		}
		actions[current].onFinished = Next;
		actions[current].Start();
	}

	public override void Terminate()
	{
		bool running = actionState == ActionState.Started;
		base.Terminate();
		if (running && current >= 0 && current < actions.Length)
		{
			actions[current].Terminate();
		}
	}
}

public class ActionCall : GameAction
{
	private Action action;

	public ActionCall(Action action)
	{
		this.action = action;
	}

	public override void Start()
	{
		base.Start();
		action();
		Finish();
	}
}

/// <summary>
/// Evaluates the condition when reached and runs one of the two actions.
/// </summary>
public class ActionConditional : GameAction
{
	private Func<bool> condition;
	private GameAction actionIfTrue;
	private GameAction actionIfFalse;
	private GameAction chosen;

	public ActionConditional(Func<bool> condition, GameAction actionIfTrue, GameAction actionIfFalse)
	{
		this.condition = condition;
		this.actionIfTrue = actionIfTrue;
		this.actionIfFalse = actionIfFalse;
	}

	public override void Start()
	{
		base.Start();
		chosen = condition() ? actionIfTrue : actionIfFalse;
		if (chosen == null)
		{
			Finish();
			return;
		}
		chosen.onFinished = Finish;
		chosen.Start();
	}

	public override void Terminate()
	{
		base.Terminate();
		if (chosen != null)
		{
			chosen.Terminate();
		}
	}
}

/// <summary>
/// Base of the actions that wait on Env.OnUpdate, frame by frame, until Done says so.
/// </summary>
public abstract class ActionWait : GameAction
{
	public override void Start()
	{
		base.Start();
		if (Done())
		{
			Finish();
			return;
		}
		Env.OnUpdate += Tick;
	}

	private void Tick()
	{
		if (Done())
		{
			Finish();
		}
	}

	protected abstract bool Done();

	protected override void Release()
	{
		base.Release();
		Env.OnUpdate -= Tick;
	}
}

/// <summary>
/// Waits for game seconds (Time.time).
/// </summary>
public class ActionDelaySec : ActionWait
{
	private float seconds;
	private float end;

	public ActionDelaySec(float seconds)
	{
		this.seconds = seconds;
	}

	public override void Start()
	{
		end = Time.time + seconds;
		base.Start();
	}

	protected override bool Done()
	{
		return Time.time >= end;
	}
}

/// <summary>
/// Waits for real seconds (Time.realtimeSinceStartup).
/// </summary>
public class ActionDelayRealtimeSec : ActionWait
{
	private float seconds;
	private float end;

	public ActionDelayRealtimeSec(float seconds)
	{
		this.seconds = seconds;
	}

	public override void Start()
	{
		end = Time.realtimeSinceStartup + seconds;
		base.Start();
	}

	protected override bool Done()
	{
		return Time.realtimeSinceStartup >= end;
	}
}

/// <summary>
/// Waits until the condition is true.
/// </summary>
public class ActionTrigger : ActionWait
{
	private Func<bool> condition;

	public ActionTrigger(Func<bool> condition)
	{
		this.condition = condition;
	}

	protected override bool Done()
	{
		return condition();
	}
}

/// <summary>
/// Waits for the next frame.
/// </summary>
public class ActionWait1Frame : ActionWait
{
	private int ticks;

	public override void Start()
	{
		ticks = 0;
		base.Start();
	}

	protected override bool Done()
	{
		return ticks++ > 0;
	}
}
