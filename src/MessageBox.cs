using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// A dialog: caption, text (or a status label) and buttons. What a player would see of it is
/// written to the log as it opens and closes.
/// </summary>
public class MessageBox
{
	public class Button
	{
		public string label;
		public Action action;
	}

	public string caption;
	public string text;
	public UILabel label;
	public List<Button> buttons = new List<Button>();
	public bool closeAllDialogsOnButton = true;
	public bool CloseButtonEnable { get; set; } = true;

	public bool IsOpen
	{
		get { return UIMessages.openDialogs.Contains(this); }
	}

	public void Open()
	{
		if (IsOpen)
		{
			return;
		}
		UIMessages.openDialogs.Add(this);
		string shownText = label != null ? label.text : text;
		Debug.Log("[DIALOG] " + caption + ": " + shownText + string.Concat(buttons.Select(b => " [" + b.label + "]")) + (CloseButtonEnable ? " [x]" : ""));
	}

	public void Close()
	{
		if (UIMessages.openDialogs.Remove(this))
		{
			Debug.Log("[DIALOG CLOSED] " + caption);
		}
	}

	/// <summary>
	/// Closes this box, or every open box when closeAllDialogsOnButton is set, then runs the
	/// button's action. A label the box does not have does nothing and gives false.
	/// </summary>
	public bool Press(string buttonLabel)
	{
		Button button = buttons.Find(b => b.label == buttonLabel);
		if (button == null && buttonLabel == "x" && CloseButtonEnable)
		{
			Close();
			return true;
		}
		if (button == null)
		{
			return false;
		}
		if (closeAllDialogsOnButton)
		{
			UIMessages.CloseAll();
		}
		else
		{
			Close();
		}
		LangUtils.InvokeEvent(button.action);
		return true;
	}
}

/// <summary>
/// The stack of open dialogs and the game's dialog kinds.
/// </summary>
public static class UIMessages
{
	public static readonly List<MessageBox> openDialogs = new List<MessageBox>();

	public static MessageBox Top
	{
		get { return openDialogs.Count > 0 ? openDialogs[openDialogs.Count - 1] : null; }
	}

	public static void CloseAll()
	{
		foreach (MessageBox box in openDialogs.ToList())
		{
			box.Close();
		}
	}

	public static void AddMessageBoxOnTopOfStack(MessageBox box)
	{
		box.Close();
		box.Open();
	}

	/// <summary>
	/// A blocking box with a status label the caller writes to.
	/// </summary>
	public static MessageBox CreateTimeBlockMessage(out UILabel label)
	{
		label = new UILabel();
		var box = new MessageBox { caption = "Please wait", label = label, CloseButtonEnable = false };
		box.Open();
		return box;
	}

	public static MessageBox CreateTimeBlockMessage(string message)
	{
		var box = new MessageBox { caption = "Please wait", text = message, CloseButtonEnable = false };
		box.Open();
		return box;
	}

	public static void CreateTutorialMechanicMessage(string text, Action onClose)
	{
		var box = new MessageBox { caption = "Tutorial", text = text, CloseButtonEnable = false, closeAllDialogsOnButton = false };
		box.buttons.Add(new MessageBox.Button { label = "OK", action = onClose });
		box.Open();
	}

	/// <summary>
	/// An error dialog with one or two buttons and, with a memo handler, a Details button. It opens
	/// when it is added on top of the stack.
	/// </summary>
	public static MessageBox CreateErrorWithDetailsMessage(string message, string caption, string button1, Action action1, string button2, Action action2, Action memoHandler, bool closeAllDialogsOnButton)
	{
		var box = new MessageBox { caption = caption, text = message, closeAllDialogsOnButton = closeAllDialogsOnButton };
		box.buttons.Add(new MessageBox.Button { label = button1, action = action1 });
		if (button2 != null)
		{
			box.buttons.Add(new MessageBox.Button { label = button2, action = action2 });
		}
		if (memoHandler != null)
		{
			box.buttons.Add(new MessageBox.Button { label = "Details", action = memoHandler });
		}
		return box;
	}
}

public static class MemoContent
{
	public static MessageBox Show(string text, string caption, string button, Action onButton)
	{
		var box = new MessageBox { caption = caption, text = text, closeAllDialogsOnButton = false };
		box.buttons.Add(new MessageBox.Button { label = button, action = onButton });
		box.Open();
		return box;
	}
}
