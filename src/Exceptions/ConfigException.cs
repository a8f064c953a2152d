/*
 * Defines four exception types with the same shape, used to report configuration problems. Each
 * carries an application error Code and a DevMessage for logs, alongside the user-facing Message.
 */
using System;

namespace AppBackend.Exceptions
{
    /// <summary>
    /// Thrown by the readers when an element exists but its text is empty, unparsable or not one of
    /// the allowed values.
    /// </summary>
    public class ConfigValidateException : Exception
    {
        /**
          * Code of application error.
          */
        public string Code { get; set; }

        /**
          * Techical description of the error, for logs.
          */
        public string DevMessage { get; set; }

        /// <summary>
        /// The parameterless and message-only constructors leave Code and DevMessage null, so a
        /// handler reading them must allow for that.
        /// </summary>
        public ConfigValidateException() { }

        public ConfigValidateException(string message) : base(message) { }

        /// <summary>
        /// message becomes Exception.Message through the base constructor; code and devMessage are
        /// stored as given, without checks.
        /// </summary>
        public ConfigValidateException(string code, string message, string devMessage)
            : base(message)
        {
            this.Code = code;
            this.DevMessage = devMessage;
        }
    }

    /// <summary>
    /// Thrown when a required element is missing, that is when SelectSingleNode returned null for
    /// it.
    /// </summary>
    public class ConfigNodeNotFoundException : Exception
    {
        /**
         * Code of application error.
         */
        public string Code { get; set; }
        /**
        * Techical description of the error, for logs.
        */
        public string DevMessage { get; set; }

        public ConfigNodeNotFoundException() { }

        public ConfigNodeNotFoundException(string message) : base(message) { }

        public ConfigNodeNotFoundException(string code, string message, string devMessage)
            : base(message)
        {
            this.Code = code;
            this.DevMessage = devMessage;
        }
    }

    public class ConfigAttribNotFoundException : Exception
    {
        /**
         * Code of application error.
         */
        public string Code { get; set; }
        /**
        * Techical description of the error, for logs.
        */
        public string DevMessage { get; set; }

        public ConfigAttribNotFoundException() { }

        public ConfigAttribNotFoundException(string message) : base(message) { }

        public ConfigAttribNotFoundException(string code, string message, string devMessage)
            : base(message)
        {
            this.Code = code;
            this.DevMessage = devMessage;
        }
    }

    /// <summary>
    /// Thrown by Config.LoadConfig when the configuration file itself is not found.
    /// </summary>
    public class ConfigNotFoundException : Exception
    {
        /**
         * Code of application error.
         */
        public string Code { get; set; }
        /**
        * Techical description of the error, for logs.
        */
        public string DevMessage { get; set; }
        public ConfigNotFoundException() { }

        public ConfigNotFoundException(string message) : base(message) { }

        public ConfigNotFoundException(string code, string message, string devMessage)
            : base(message)
        {
            this.Code = code;
            this.DevMessage = devMessage;
        }
    }
}
