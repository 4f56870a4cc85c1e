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

		static readonly object gate = new object();
		static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
		static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>(ReferenceEqualityComparer.Instance);
		static readonly Dictionary<Type, Messages> messagesByType = new Dictionary<Type, Messages>();

		public static bool isPaused { get; private set; }

		public static void RunFrame()
		{
			if (isPaused)
			{
				return;
			}
			Time.BeginFrame();
			MonoBehaviour[] snapshot = Snapshot();
			foreach (MonoBehaviour behaviour in snapshot)
			{
				if (!IsLive(behaviour))
				{
					continue;
				}
				bool first;
				lock (gate)
				{
					first = started.Add(behaviour);
				}
				if (first)
				{
					Call(behaviour, MessagesOf(behaviour.GetType()).start, null);
				}
			}
			foreach (MonoBehaviour behaviour in snapshot)
			{
				if (IsLive(behaviour))
				{
					Call(behaviour, MessagesOf(behaviour.GetType()).update, null);
				}
			}
		}

		public static void SetPaused(bool pause)
		{
			bool resuming = isPaused && !pause;
			isPaused = pause;
			if (resuming)
			{
				Time.Resume();
			}
			object[] arguments = { pause };
			foreach (MonoBehaviour behaviour in Snapshot())
			{
				if (IsLive(behaviour))
				{
					Call(behaviour, MessagesOf(behaviour.GetType()).onApplicationPause, arguments);
				}
			}
		}

		// For tests: forgets every behaviour and puts the loop, Time and Application back to their start state.
		public static void Reset()
		{
			lock (gate)
			{
				live.Clear();
				started.Clear();
			}
			isPaused = false;
			Time.Reset();
			Application.Reset();
		}

		internal static void Register(MonoBehaviour behaviour)
		{
			lock (gate)
			{
				live.Add(behaviour);
			}
		}

		internal static void Unregister(MonoBehaviour behaviour)
		{
			lock (gate)
			{
				int index = live.FindIndex(b => ReferenceEquals(b, behaviour));
				if (index >= 0)
				{
					live.RemoveAt(index);
				}
				started.Remove(behaviour);
			}
		}

		static MonoBehaviour[] Snapshot()
		{
			lock (gate)
			{
				return live.ToArray();
			}
		}

		static bool IsLive(MonoBehaviour behaviour)
		{
			lock (gate)
			{
				return live.Exists(b => ReferenceEquals(b, behaviour));
			}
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
			lock (gate)
			{
				if (!messagesByType.TryGetValue(type, out Messages messages))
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
		}

		// Walks up the hierarchy so private methods of base classes are found too, as Unity does.
		static MethodInfo Find(Type type, string name, Type[] parameters)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				MethodInfo method = t.GetMethod(name, flags, null, parameters, null);
				if (method != null && !method.IsGenericMethodDefinition)
				{
					return method;
				}
			}
			return null;
		}
	}
}
