using System;


namespace AppBackend.Interfaces
{
    public interface INotification
    {
        NotificationType Type { get; }

        string Code { get; }
        string Message { get; } //Do wyświetlenia użytkownikowi i trafi do logu
        /// <summary>
        /// DevMessage holds debug details and is kept separate from Message.
        /// </summary>
        string DevMessage { get; } //Jakieś szczegóły do ewentualnego debugowania. Oddzielne od Message. 
    }
}
