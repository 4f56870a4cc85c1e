// Stand-in for the NGUI label (UILabel): keeps its text and shows each change on the console.
using UnityEngine;

public class UILabel
{
	private string current;

	public string text
	{
		get
		{
			return current;
		}
		set
		{
			if (string.Equals(current, value))
			{
				return;
			}
			current = value;
			Debug.Log("  | " + value);
		}
	}
}
