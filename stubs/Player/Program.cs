// Stand-in for the Unity player: creates the Loading scene object, runs frames at about 30 a second and reads input lines between frames.
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

public static class Program
{
	public static void Main(string[] args)
	{
		// Unity does not allow a MonoBehaviour such as Loading to be created with new; there it is
		// added to a GameObject in the scene.
		var loading = new Loading();
		if (args.Length > 0 && args[0] == "offline")
		{
			loading.settingsResource = "settings_offline";
		}

		var input = new ConcurrentQueue<string>();
		var reader = new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				input.Enqueue(line.Trim());
			}
		});
		reader.IsBackground = true;
		reader.Start();

		while (!Application.isQuitting)
		{
			string line;
			while (input.TryDequeue(out line))
			{
				try
				{
					if (line.Length > 0)
					{
						Handle(line);
					}
				}
				catch (Exception e)
				{
					// As in Unity, an exception in a script's callback is logged and the player goes on.
					Debug.LogError(e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace);
				}
			}
			PlayerLoop.RunFrame();
			Thread.Sleep(33);
		}
	}

	private static void Handle(string line)
	{
		string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		switch (line)
		{
			case "pause": PlayerLoop.SetPaused(true); return;
			case "resume": PlayerLoop.SetPaused(false); return;
			// In Unity Application.internetReachability is read-only and reports the device's
			// network; here the command sets it.
			case "network off": Application.internetReachability = NetworkReachability.NotReachable; return;
			case "network on": Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork; return;
			case "quit": Application.Quit(); return;
			case "show pvp_main": GUIManager.Instance.PVPMainScreen.Show(); return;
			case "show pvp_prerace": GUIManager.Instance.PVPPreraceScreen.Show(); return;
			case "show pvp_consumables": GUIManager.Instance.PVPConsumablesScreen.Show(); return;
			case "race start": RaceEvents.RaceStarted(); return;
			case "race finish-line": RaceEvents.CrossedFinishLine(); return;
		}
		Game.UIElement element;
		if (words.Length == 2 && words[0] == "press" && Enum.TryParse(words[1], out element))
		{
			GUIManager.Instance.PressUIElement(element);
		}
		else if (words.Length >= 3 && words[0] == "race" && words[1] == "end")
		{
			var type = words[2] == "pvp" ? Game.EventProfile.Type.PVP : Game.EventProfile.Type.PVE;
			object currency = type == Game.EventProfile.Type.PVP ? new GameplayPVPResult { NewTierUnlocked = words.Length > 3 && words[3] == "newtier" } : null;
			RaceEvents.RaceFinished(type, new GameplayResultData { CurrencyData = currency });
		}
		else if (words.Length == 2 && words[0] == "equip")
		{
			GUIManager.Instance.PVPConsumablesScreen.EquipBikeBoost(Env.play.reference.Get<Game.VehicleSocketItemRef>(words[1]));
		}
		else if (UIMessages.Top == null || !UIMessages.Top.Press(line))
		{
			Console.WriteLine("(no dialog button or command \"" + line + "\")");
		}
	}
}
