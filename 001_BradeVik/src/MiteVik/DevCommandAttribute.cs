using System;

namespace MiteVik
{
    /// <summary>
    /// Marks a method as a developer console command, giving its name, help text and how a failed
    /// argument cast is handled.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class DevCommandAttribute : Attribute
    {
        // All commands must have a name, and preferably a help string.
        // How to deal with "casting error?" A)Exception full stop, B)Just a message, C)Nothing
        private string _command;
        private string _help;
        private DevCon.CastErrorType _errorType;

        /// <summary>
        /// By default a failed argument cast is reported as an error.
        /// </summary>
        public DevCommandAttribute(string command, string help, DevCon.CastErrorType errorType = DevCon.CastErrorType.FailWithError)
        {
            _command = command;
            _help = help;
            _errorType = errorType;
        }

        public string Command => _command;
        public string Help => _help;
        public DevCon.CastErrorType ErrorType => _errorType;
    }
}
