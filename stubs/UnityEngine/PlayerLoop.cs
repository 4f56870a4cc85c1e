// Stand-in for Unity's player loop (not a Unity API): the host program calls RunFrame to run Start/Update on live MonoBehaviours.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public static class PlayerLoop
	{
		// The message methods a behaviour type declares, or null where it has none.
		sealed class Messages
		{
			public MethodInfo start;
			public MethodInfo update;
			public MethodInfo onApplicationPause;
		}

		static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
		static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
		static readonly Dictionary<Type, Messages> messagesByType = new Dictionary<Type, Messages>();

		public static bool isPaused { get; private set; }

		// Every new behaviour's Start runs once before any Update of the frame; one created during
		// the frame starts in the next, and one destroyed during it is skipped.
		public static void RunFrame()
		{
			if (isPaused)
			{
				return;
			}
			Time.BeginFrame();
			MonoBehaviour[] snapshot = live.ToArray();
			foreach (MonoBehaviour behaviour in snapshot)
			{
				if (live.Contains(behaviour) && started.Add(behaviour))
				{
					Call(behaviour, MessagesOf(behaviour.GetType()).start, null);
				}
			}
			foreach (MonoBehaviour behaviour in snapshot)
			{
				if (live.Contains(behaviour))
				{
					Call(behaviour, MessagesOf(behaviour.GetType()).update, null);
				}
			}
		}

		public static void SetPaused(bool pause)
		{
			if (isPaused && !pause)
			{
				Time.Resume();
			}
			isPaused = pause;
			object[] arguments = { pause };
			foreach (MonoBehaviour behaviour in live.ToArray())
			{
				Call(behaviour, MessagesOf(behaviour.GetType()).onApplicationPause, arguments);
			}
		}

		internal static void Register(MonoBehaviour behaviour)
		{
			live.Add(behaviour);
		}

		internal static void Unregister(MonoBehaviour behaviour)
		{
			live.Remove(behaviour);
			started.Remove(behaviour);
		}

		static void Call(MonoBehaviour behaviour, MethodInfo method, object[] arguments)
		{
			if (method == null)
			{
				return;
			}
			try
			{
				method.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, arguments, null);
			}
			catch (Exception e)
			{
				// As in Unity, one failing behaviour does not stop the frame.
				Debug.LogError(e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace);
			}
		}

		static Messages MessagesOf(Type type)
		{
			Messages messages;
			if (!messagesByType.TryGetValue(type, out messages))
			{
				messages = new Messages
				{
					start = Find(type, "Start", Type.EmptyTypes),
					update = Find(type, "Update", Type.EmptyTypes),
					onApplicationPause = Find(type, "OnApplicationPause", new[] { typeof(bool) })
				};
				messagesByType[type] = messages;
			}
			return messages;
		}

		// Walks up the hierarchy so private methods of base classes are found too, as Unity does.
		static MethodInfo Find(Type type, string name, Type[] parameters)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo method = t.GetMethod(name, flags, null, parameters, null);
				if (method != null)
				{
					return method;
				}
			}
			return null;
		}
	}
}
