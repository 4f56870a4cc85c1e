/*
 * General helpers for collections, text and callbacks; the InvokeEvent overloads let MessageBox,
 * Timer and StatusCheck fire optional handlers without checking for null themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public static class LangUtils
{
	public static void AddCollection<T>(ICollection<T> target, IEnumerable<T> source)
	{
		foreach (T item in source)
		{
			target.Add(item);
		}
	}

	/// <summary>
	/// The upper-case initials of the text's words, e.g. "Could not find file" gives "CNFF".
	/// </summary>
	public static string AsAbbreviature(string text)
	{
		var result = new StringBuilder();
		if (text != null)
		{
			// Empty entries are dropped, so word[0] always exists; a word that starts with a digit
			// or symbol adds nothing, so "3 big cats" gives "BC".
			foreach (string word in text.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (char.IsLetter(word[0]))
				{
					result.Append(char.ToUpperInvariant(word[0]));
				}
			}
		}
		return result.ToString();
	}

	public static void InvokeEvent(Action callback)
	{
		if (callback != null)
		{
			callback();
		}
	}

	public static void InvokeEvent<T>(Action<T> callback, T arg)
	{
		if (callback != null)
		{
			callback(arg);
		}
	}

	public static string JoinToString<T>(IEnumerable<T> items, Func<T, string> toString, string separator)
	{
		return string.Join(separator, items.Select(toString));
	}
}
