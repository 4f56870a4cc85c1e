using UnityEngine;

/// <summary>
/// One logger per type T; messages go to the Unity log under the logger's name.
/// </summary>
public class LoggerSingleton<T> where T : LoggerSingleton<T>, new()
{
	private static T instance;
	private string loggerName = typeof(T).Name;

	private static T Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new T();
			}
			return instance;
		}
	}

	protected void SetLoggerName(string name)
	{
		loggerName = name;
	}

	public static void Info(string message)
	{
		Debug.Log(Instance.loggerName + ": " + message);
	}

	public static void Error(string message)
	{
		Debug.LogError(Instance.loggerName + ": " + message);
	}
}

public class GlobalLogger : LoggerSingleton<GlobalLogger>
{
	public GlobalLogger()
	{
		SetLoggerName("GlobalLogger");
	}
}
