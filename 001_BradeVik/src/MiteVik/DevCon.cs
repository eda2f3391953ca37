/*
 * Runs a persistent in-game developer console that records Unity log output and developer messages
 * in a capped history and runs typed text commands. Commands come from two places: static methods
 * marked with DevCommandAttribute, found by reflection during Awake, and handlers passed to
 * AddHandler. Each alias of a command is lowercased and used as a key in a shared handler table.
 * ExecuteCommand splits the typed text into a name and a parameter. Every command registered under
 * that name then parses the parameter for its own handler type and applies its CastErrorType when
 * parsing fails.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MiteVik
{
	public class DevCon : MonoBehaviour
	{
		/// <summary>
		/// Filled by the Instance getter, which creates a new GameObject with this component the
		/// first time it is read and returns that same instance after that.
		/// </summary>
		static DevCon _instance = null;
		
		/// <summary>
		/// Maps each lowercased, trimmed alias to every command registered under it, so one alias
		/// can trigger several commands and one command appears under each of its aliases.
		/// </summary>
		private Dictionary<string, List<DevConBaseCommand>> _handlers = new Dictionary<string, List<DevConBaseCommand>>();

		public const string DEVCON_TYPE = "DevCon";

		public static DevCon Instance
		{
			get
			{
				if(_instance == null)
				{
					// The name includes the time since startup. Adding the component runs Awake at
					// once, which registers commands and writes the help text before the getter
					// returns.
					_instance = new GameObject("_DevCon: " + Time.realtimeSinceStartup).AddComponent<DevCon>();
                }

				return _instance;
			}
		}

        /// <summary>
        /// Holds the newest entries first-in first-out. Log removes the oldest entry once the count
        /// passes 200, so the list peaks at 201 entries.
        /// </summary>
        private List<DevConEntry>   _history = new List<DevConEntry>();
        public  List<DevConEntry>   History { get { return _history; } }

        /// <summary>
        /// Known entry types, seeded in Awake and extended by Log with each new type it sees.
        /// </summary>
        List<String>                _usedTypes = new List<string>();
        public  List<String>        UsedTypes { get { return _usedTypes; } }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable means Unity log messages reach the
        /// history only while this component is enabled. Messages logged during Awake, which Unity
        /// runs before OnEnable, are not captured.
        /// </summary>
        void OnEnable()
        {
            Application.logMessageReceived += HandleLog;
        }

        void OnDisable()
        {
            Application.logMessageReceived -= HandleLog;
        }

        void HandleLog(string logString, string stackTrace, LogType type)
        {
            Log(logString, type.ToString(), stackTrace);
        }

        public void Log(string message, string type, string stack, Color color)
        {
            // Exception and Assert are filed under Error for filtering. The colour has already
            // been chosen by the caller, so the overload below still gives these entries red.
            if (type == "Exception" || type == "Assert")
                type = "Error";

            // The check runs before the add, so at 201 entries one is dropped and one is added,
            // and the count stays at 201.
            if (History.Count > 200)
            {
                History.RemoveAt(0);
            }

            History.Add(new DevConEntry(message, type, stack, color));
            _usedTypes.AddUnique(type);
        }


        /// <summary>
        /// Picks the colour from the raw type before the other overload renames Exception or
        /// Assert, so both types still map to red in TypeToColor.
        /// </summary>
        public void Log(string message, string type = "Log", string stack = null)
        {
            Log(message, type, stack, TypeToColor(type));
        }

        /// <summary>
        /// Any type not listed, including "Log" and "DevCon", is drawn white.
        /// </summary>
        static Color TypeToColor(string type)
        {
            switch (type)
            {
                case "Exception":
                case "Assert":
                case "Error":
                    return Color.red;
                case "Warning":
                    return Color.yellow;
                default: return Color.white;
            }
        }

        /// <summary>
        /// Always files the entry under DEVCON_TYPE. The LogType only chooses the colour, and only
        /// when no explicit colour is given, for example Warning gives yellow.
        /// </summary>
        public void LogDev(string message, LogType type = LogType.Log, Color? usedColor = null)
        {
            Log(message, DEVCON_TYPE, null, usedColor.HasValue ? usedColor.Value : TypeToColor(type.ToString()));
        }

        /// <summary>
        /// Goes through Instance, so calling it before the console exists creates it.
        /// </summary>
        public static void LogDevCon(string message, LogType type = LogType.Log)
        {
            Instance.LogDev(message, type);
        }

        void Awake()
        {
            // Keeps the console and its history alive across scene loads.
            DontDestroyOnLoad(gameObject);

            //Setup default filters
            _usedTypes.Add(DEVCON_TYPE);
            _usedTypes.Add("Log");
            _usedTypes.Add("Warning");
            _usedTypes.Add("Error");

            // Attribute commands are registered before the built-in help and clear commands. The
            // Help call at the end of Awake therefore lists all of them.
            InitAttributes();

            AddHandler( new DevConBasicCommand("help", "Display a verbose list of available commands.", CastErrorType.CallAnyway, Help ));
            AddHandler(new DevConStringCommand("cls,clear", "Clears the history. If you provide a string parameter it will only clear that filter - useful for freeing memory. No parameter only clears DevCon, 'all' clears everything", CastErrorType.CallAnyway, ClearHistory ));

            Help();
        }

        /// <summary>
        /// Returns each command list once, under its primary name. A key is kept only when it
        /// equals the first alias of the first command in its list. For "cls,clear", the list is
        /// stored under both "cls" and "clear", but only "cls" passes. The kept lists are then
        /// ordered by key.
        /// </summary>
        IEnumerable<List<DevConBaseCommand>> GetSortedCommands()
        {
            Func<KeyValuePair<string, List<DevConBaseCommand>>, bool> func = (kvp) =>
            {
                if (!kvp.Value.IsNullOrEmpty() &&
                kvp.Value[0].Commands[0].ToLower().Trim() == kvp.Key.ToLower().Trim())
                    return true;
                return false;
            };

            // Distinct compares the lists by reference, so it drops only duplicates of the same
            // list object.
            return _handlers.Where(func).OrderBy(kvp => kvp.Key).Select(kvp => kvp.Value).Distinct().ToList();
        }

        void ClearHistory(string filter)
        {
            // A null, empty or whitespace parameter becomes "all", so a bare cls or clear empties
            // the whole history.
            if (filter.IsNullOrWhitespace())
                filter = "all";
            
            if (!filter.IsNullOrWhitespace())
                filter = filter.ToLower().Trim();

            // Iterates over a copy because entries are removed from History during the loop.
            List<DevConEntry> list = new List<DevConEntry>(History);
            foreach (DevConEntry entry in list)
            {
                // Matches on entry type without regard to case, so "cls warning" removes only
                // entries whose type is Warning.
                if (filter == "all" || entry.Type.ToLower().Trim() == filter)
                    History.RemoveSafe(entry);
            }
        }

        /// <summary>
        /// Help output goes in as DevCon entries in green through LogDev. It prints each command's
        /// full alias string and help text in the order given by GetSortedCommands.
        /// </summary>
        void Help()
        {
            LogDev("----- DevCon Help -------------------------------------", LogType.Log, Color.green);
            LogDev("Available Commands (aliases are separated by commans)\r\n", LogType.Log, Color.green);
            foreach(List<DevConBaseCommand> commands in GetSortedCommands())
            {
                foreach (DevConBaseCommand cmd in commands)
                {
                    LogDev("- " + cmd.SourceCommand + " - " + cmd.Help, LogType.Log, Color.green);
                }
            }
            LogDev("----------------------------------------------------------------", LogType.Log, Color.green);
        }

        #region Commands
        /// <summary>
        /// Splits at the first space. For "TimeScale 0.5", the name is "timescale" and the
        /// parameter is " 0.5". The leading space is trimmed later in ExecuteSpecificCommand.
        /// </summary>
        public void ExecuteCommand(string command)
        {
            if (command.IsNullOrWhitespace())
                return;

            command = command.Trim();
            if (command.Contains(' '))
            {
                //Has parameter
                string userCommand = command.Substring(0, command.IndexOf(' ')).ToLower().Trim();
                string param = command.Substring(command.IndexOf(' '));

                ExecuteSpecificCommand(userCommand, param);
            }
            else
            {
                // Text with no space is passed whole with no parameter, and ExecuteSpecificCommand
                // lowercases it.
                ExecuteSpecificCommand(command, null);
            }
        }

        public void ExecuteSpecificCommand(string command, string parameter = null)
        {
            // Keys in _handlers were lowercased and trimmed in AddHandler, so the lookup is
            // case-insensitive.
            command = command.ToLower().Trim();
            if (parameter != null)
            {
                parameter = parameter.Trim();
                // A parameter that trims to empty becomes null, so typed commands pass each
                // handler either non-blank text or null.
                if (parameter.IsNullOrWhitespace())
                    parameter = null;
            }

            if (_handlers.ContainsKey(command))
            {
                List<DevConBaseCommand> commands = _handlers[command];
                // Runs every command registered under the alias, in the order they were added.
                // Each one parses the same parameter on its own.
                foreach (var cmd in commands)
                {
                    cmd.Execute(parameter);
                }
            }
            else
            {
                // Unknown names are reported as a DevCon entry, not through Debug.LogError.
                LogDevCon("Unknown DevCommand " + command, LogType.Error);
            }
        }

        #endregion Commands

        #region Command Handlers
        /// <summary>
        /// Controls what a command does when its parameter is missing or cannot be parsed.
        /// FailSilently skips the handler without a message, FailWithError skips it and logs an
        /// error, and CallAnyway still invokes it.
        /// </summary>
        public enum CastErrorType
        {
            FailSilently,
            FailWithError,
            CallAnyway,
        }

        public delegate void DevConBasicHandler();

        public delegate void DevConBoolHandler(bool param);

        public delegate void DevConFloatHandler(float param);

        public delegate void DevConIntHandler(int param);

        public delegate void DevConStringArrayHandler(string[] param);

        public delegate void DevConStringHandler(string param);

        /// <summary>
        /// Parses the comma-separated alias string and keeps it whole as SourceCommand for help
        /// display. Subclasses turn the raw parameter into their handler's argument type.
        /// </summary>
        public abstract class DevConBaseCommand
        {
            public abstract void Execute(string commandParameter);

            List<String> _commands = new List<string>();
            string _sourceCommand;
            protected string _help;
            CastErrorType _errorType;

            protected DevConBaseCommand(string command, string help, CastErrorType errorType)
            {
                _sourceCommand = command;
                // For "cls, clear,", this yields the aliases "cls" and "clear". Empty pieces are
                // dropped, and the original case is kept.
                string[] commands = command.Split(',');
                foreach (string sc in commands)
                {
                    string trimmedCommand = sc.Trim();
                    if (!trimmedCommand.IsNullOrWhitespace())
                        _commands.Add(trimmedCommand);
                }
                
                _help = help;
                _errorType = errorType;
            }

            /// <summary>
            /// Compares without regard to case or surrounding whitespace against each stored alias.
            /// </summary>
            public bool IsCommand(string command)
            {
                command = command.ToLower().Trim();

                foreach (var c in _commands)
                {
                    if (command == c.Trim().ToLower())
                        return true;
                }
                return false;
            }

            public List<string> Commands { get { return _commands; } }
            public string Help { get { return _help; } }
            public CastErrorType ErrorType { get { return _errorType; } }
            public string SourceCommand { get { return _sourceCommand; } }
        }


        public class DevConBasicCommand : DevConBaseCommand
        {
            DevConBasicHandler _delegate;

            public DevConBasicCommand(string command, string help, CastErrorType errorType, DevConBasicHandler del) : base(command, help, errorType)
            {
                _delegate = del;
            }

            public DevConBasicHandler Delegate { get { return _delegate; } }

            public override void Execute(string commandParameter)
            {
                // Any parameter is ignored, and the error type has no effect here.
                _delegate.Invoke();
            }
        }

        public class DevConStringCommand : DevConBaseCommand
        {
            DevConStringHandler _delegate;

            public DevConStringCommand(string command, string help, CastErrorType errorType, DevConStringHandler del) : base(command, help, errorType)
            {
                _delegate = del;
            }

            public DevConStringHandler Delegate { get { return _delegate; } }
            public override void Execute(string commandParameter)
            {
                // With CallAnyway, the handler may receive null or blank text. Otherwise it runs
                // only for non-blank text.
                if (ErrorType == CastErrorType.CallAnyway || !commandParameter.IsNullOrWhitespace())
                {
                    _delegate.Invoke(commandParameter);
                }
                else
                {
                    if (ErrorType == CastErrorType.FailWithError)
                    {
                        LogDevCon("Invalid parameter given for string command " + SourceCommand + ", null or whitespace", LogType.Error);
                    }
                }
            }
        }

        public class DevConStringArrayCommand : DevConBaseCommand
        {
            DevConStringArrayHandler _delegate;

            public DevConStringArrayCommand(string command, string help, CastErrorType errorType, DevConStringArrayHandler del) : base(command, help, errorType)
            {
                _delegate = del;
            }

            public DevConStringArrayHandler Delegate { get { return _delegate; } }
            public override void Execute(string commandParameter)
            {
                if (ErrorType == CastErrorType.CallAnyway || !commandParameter.IsNullOrWhitespace())
                {
                    // CreateStringArray returns null for blank input, so a CallAnyway handler can
                    // receive a null array.
                    _delegate.Invoke(CreateStringArray(commandParameter));
                }
                else
                {
                    if (ErrorType == CastErrorType.FailWithError)
                    {
                        LogDevCon("Invalid parameter given for string command " + SourceCommand + ", null or whitespace", LogType.Error);
                    }
                }
            }
        }

        public class DevConIntCommand : DevConBaseCommand
        {
            DevConIntHandler _delegate;

            public DevConIntCommand(string command, string help, CastErrorType errorType, DevConIntHandler del) : base(command, help, errorType)
            {
                _delegate = del;
            }

            public DevConIntHandler Delegate { get { return _delegate; } }
            public override void Execute(string commandParameter)
            {
                int param = 0;
                // With CallAnyway, a failed parse still invokes the handler. TryParse sets the
                // output to its default on failure, so the handler gets 0 in that case.
                if (int.TryParse(commandParameter, out param) || ErrorType == CastErrorType.CallAnyway)
                {
                    _delegate.Invoke(param);
                }
                else
                {
                    if (ErrorType == CastErrorType.FailWithError)
                    {
                        LogDevCon("Invalid parameter given for int command " + SourceCommand + ", " + commandParameter, LogType.Error);
                    }
                }
            }
        }

        public class DevConFloatCommand : DevConBaseCommand
        {
            DevConFloatHandler _delegate;

            public DevConFloatCommand(string command, string help, CastErrorType errorType, DevConFloatHandler del) : base(command, help, errorType)
            {
                _delegate = del;
            }

            public DevConFloatHandler Delegate { get { return _delegate; } }
            public override void Execute(string commandParameter)
            {
                float param = 0;
                // The parse uses the current culture's number format. With CallAnyway, a failed
                // parse passes 0.
                if (float.TryParse(commandParameter, out param) || ErrorType == CastErrorType.CallAnyway)
                {
                    _delegate.Invoke(param);
                }
                else
                {
                    if (ErrorType == CastErrorType.FailWithError)
                    {
                        LogDevCon("Invalid parameter given for float command " + SourceCommand + ", " + commandParameter, LogType.Error);
                    }
                }
            }
        }

        public class DevConBoolCommand : DevConBaseCommand
        {
            DevConBoolHandler _delegate;

            public DevConBoolCommand(string command, string help, CastErrorType errorType, DevConBoolHandler del) : base(command, help, errorType)
            {
                _delegate = del;
            }

            public DevConBoolHandler Delegate { get { return _delegate; } }
            public override void Execute(string commandParameter)
            {
                bool param = false;
                // bool.TryParse accepts only "true" or "false" in any case, so "1" or "yes" fail.
                // With CallAnyway, a failure passes false.
                if (bool.TryParse(commandParameter, out param) || ErrorType == CastErrorType.CallAnyway)
                {
                    _delegate.Invoke(param);
                }
                else
                {
                    if (ErrorType == CastErrorType.FailWithError)
                    {
                        LogDevCon("Invalid parameter given for bool command " + SourceCommand + ", " + commandParameter, LogType.Error);
                    }
                }
            }
        }

        #endregion Command Handlers

        /// <summary>
        /// Registers the same command object under each of its aliases, lowercased. Adding a second
        /// command with an existing alias extends that alias's list instead of replacing it.
        /// </summary>
        public void AddHandler(DevConBaseCommand command)
        {
            foreach (string key in command.Commands)
            {
                string trimmedCommand = key.ToLower().Trim();

                if (!_handlers.ContainsKey(trimmedCommand))
                {
                    _handlers.Add(trimmedCommand, new List<DevConBaseCommand>());
                }

                _handlers[trimmedCommand].AddUnique(command);
            }
        }

        void InitAttributes()
        {
            // Scans every type in the assembly reported as the caller of this method, which is
            // reached from Awake. Only static methods, public or not, are checked for the
            // attribute.
            Type[] types = Assembly.GetCallingAssembly().GetTypes();
            foreach(Type t in types)
            {
                BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                MethodInfo[] methods = t.GetMethods(flags);
                foreach(MethodInfo method in methods)
                {
                    DevCommandAttribute cmdAttr = Attribute.GetCustomAttribute(method, typeof(DevCommandAttribute)) as DevCommandAttribute;
                    if(cmdAttr != null)
                    {
                        //Has DevCommandAttribute!
                        string[] cmds = cmdAttr.Command.Split(',');
                        // Each alias in the attribute string becomes its own command object
                        // holding just that alias. Help therefore lists such aliases as separate
                        // entries.
                        foreach(string c in cmds)
                        {
                            ParameterInfo[] parameters = method.GetParameters();
                            if (parameters == null || parameters.Length == 0)
                            {
                                //No parameters!
                                DevConBasicHandler cmdDelegate = Delegate.CreateDelegate(typeof(DevConBasicHandler), method) as DevConBasicHandler;
                                AddHandler(new DevConBasicCommand(c, cmdAttr.Help, cmdAttr.ErrorType, cmdDelegate));
                            }
                            else  if (parameters.Length == 1)
                            {
                                if ( parameters[0].ParameterType == typeof(string) )
                                {
                                    DevConStringHandler cmdDelegate = Delegate.CreateDelegate(typeof(DevConStringHandler), method) as DevConStringHandler;
                                    // The parameter type is prefixed to the help text, so the help
                                    // listing shows how the argument will be parsed.
                                    AddHandler(new DevConStringCommand(c, "string - " + cmdAttr.Help, cmdAttr.ErrorType, cmdDelegate));
                                }
                                else if (parameters[0].ParameterType == typeof(string[]) )
                                {
                                    DevConStringArrayHandler cmdDelegate = Delegate.CreateDelegate(typeof(DevConStringArrayHandler), method) as DevConStringArrayHandler;
                                    AddHandler(new DevConStringArrayCommand(c, "string[] - " + cmdAttr.Help, cmdAttr.ErrorType, cmdDelegate));
                                }
                                else if(parameters[0].ParameterType == typeof(int))
                                {
                                    DevConIntHandler cmdDelegate = Delegate.CreateDelegate(typeof(DevConIntHandler), method) as DevConIntHandler;
                                    AddHandler(new DevConIntCommand(c, "int - " + cmdAttr.Help, cmdAttr.ErrorType, cmdDelegate));
                                }
                                else if(parameters[0].ParameterType == typeof(float))
                                {
                                    DevConFloatHandler cmdDelegate = Delegate.CreateDelegate(typeof(DevConFloatHandler), method) as DevConFloatHandler;
                                    AddHandler(new DevConFloatCommand(c, "float - " + cmdAttr.Help, cmdAttr.ErrorType, cmdDelegate));
                                }
                                else if (parameters[0].ParameterType == typeof(bool))
                                {
                                    DevConBoolHandler cmdDelegate = Delegate.CreateDelegate(typeof(DevConBoolHandler), method) as DevConBoolHandler;
                                    AddHandler(new DevConBoolCommand(c, "bool - " + cmdAttr.Help, cmdAttr.ErrorType, cmdDelegate));
                                }
                                else
                                {
                                    // Methods with unsupported parameter types are reported and
                                    // skipped. The scan goes on with the remaining methods.
                                    Debug.LogError("DevCon parameter type " + parameters[0].ParameterType + " is not supported.");
                                }
                            }
                            else
                                Debug.LogError("DevCon parameter length " + parameters.Length + " is not supported.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits on single spaces and drops empty pieces, so " a  b " yields ["a", "b"]. Blank or
        /// null input yields null, not an empty array.
        /// </summary>
        public static string[] CreateStringArray(string param)
        {
            if (param.IsNullOrWhitespace())
                return null;

            List<string> args = new List<string>();
            string[] sargs = param.Split(' ');
            foreach (string s in sargs)
            {
                string ts = s.Trim();
                if (!ts.IsNullOrWhitespace())
                {
                    args.Add(ts);
                }
            }
            return args.ToArray();
        }

        /// <summary>
        /// Has no body. A call made through Instance still creates the console, because the getter
        /// builds it on first access.
        /// </summary>
        public void Init()
        {
        }
    }
}
