// Stand-in for UnityEngine's Debug and LogType: logs to the console and raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
	public enum LogType
	{
		Error,
		Assert,
		Warning,
		Log,
		Exception
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Write(message, LogType.Log, "");
		}


		public static void LogError(object message)
		{
			Write(message, LogType.Error, "ERROR: ");
		}

		static void Write(object message, LogType type, string prefix)
		{
			// Unity prints a null message as "Null".
			string text = message == null ? "Null" : message.ToString();
			Console.Out.WriteLine(prefix + text);
			Application.RaiseLogMessage(text, "", type);
		}
	}
}
