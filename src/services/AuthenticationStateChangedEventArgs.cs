using System;
using static lannotix.client.windows.services.FirebaseAuthService;

namespace lannotix.client.windows.services
{
    /// <summary>
    /// Event arguments for authentication state changes
    /// </summary>
    public class AuthenticationStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// The new authentication state
        /// </summary>
        public AuthState State { get; }

        /// <summary>
        /// Optional message describing the state change
        /// </summary>
        public string? Message { get; }

        /// <summary>
        /// Timestamp when the state change occurred
        /// </summary>
        public DateTime Timestamp { get; }

        public AuthenticationStateChangedEventArgs(AuthState state, string? message)
        {
            State = state;
            Message = message;
            // Stamped in UTC when the args object is built, not when the event is raised or
            // handled, so any delay before raising is not reflected.
            Timestamp = DateTime.UtcNow;
        }
    }
}
