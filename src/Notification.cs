/*
 * Immutable notification record holding a NotificationType, a code, a Message and a separate
 * DevMessage, all set once in the constructor and exposed through get-only properties.
 */
using AppBackend.Interfaces;
using System;

namespace AppBackend
{
    public class Notification : INotification
    {
        public Notification(NotificationType type, string code, string message, string devMessage)
        {
            Type = type;
            Code = code;
            Message = message;
            DevMessage = devMessage;
        }
        public NotificationType Type { get; }
        public string Code { get; }
        public string Message { get; }
        public string DevMessage { get; }
    }
}
