using System;
using System.Collections.Generic;
using UnityEngine;

namespace MiteVik
{
	/// <summary>
	/// The developer console's window, opened and closed with the console key. Like DevCon it is
	/// created on first use and lives across scenes. While it is open, debug keys and the menus
	/// leave the input to it: it collects the typed line, runs it as a DevCon command on Return and
	/// shows the history's entries that are new since it last showed them. Nothing is drawn here:
	/// the line and the entries are written to the standard output.
	/// </summary>
	public class DevConView : MonoBehaviour
	{
		static DevConView _instance = null;

		public static DevConView Instance
		{
			get
			{
				if(_instance == null)
				{
					_instance = new GameObject("_DevConView").AddComponent<DevConView>();
				}

				return _instance;
			}
		}

		public bool IsOpen { get; private set; }

		string _line = "";

		DevConEntry _lastShown;

		void Awake()
		{
			DontDestroyOnLoad(gameObject);
			// The console this window shows, created on first use.
			DevCon.Instance.Init();
		}

		void Update()
		{
			if (!IsOpen)
				return;

			// The console key opens and closes the window, and types nothing.
			foreach (char c in Input.inputString)
			{
				if (c == '\b')
				{
					_line = _line.Length > 0 ? _line.Substring(0, _line.Length - 1) : _line;
				}
				else if (c == '\n' || c == '\r')
				{
					Console.WriteLine("> " + _line);
					DevCon.Instance.ExecuteCommand(_line);
					_line = "";
				}
				else if (c != '`')
				{
					_line += c;
				}
			}

			// After the last entry shown, or all of them once it is gone (the history was cleared).
			List<DevConEntry> history = DevCon.Instance.History;
			for (int i = history.IndexOf(_lastShown) + 1; i < history.Count; i++)
			{
				Console.WriteLine(history[i].Type + ": " + history[i].Entry);
				_lastShown = history[i];
			}
		}

		public static void Toggle()
		{
			Instance.IsOpen = !Instance.IsOpen;
		}
	}
}
