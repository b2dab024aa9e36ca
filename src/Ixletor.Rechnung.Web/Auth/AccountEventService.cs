/*
 * Publishes successful logins to subscribers: code that holds this service raises LoginSuceeded
 * with the user id and session id of the login.
 */
namespace Ixletor.Rechnung.Web.Auth
{
    public class LoginEventArgs : EventArgs
    {
        public int UserId { get; set; } = default!;
        public string SessionId { get; set; } = string.Empty;
    }

    public class AccountEventService()
    {
        public event LoginEventHandler LoginSuceeded = default!;

        public delegate Task LoginEventHandler(object sender, LoginEventArgs args);

        public Task RaiseEventAsync(LoginEventArgs args)
        {
            // Calls every attached handler with this service as sender and does nothing when none
            // is attached; the method always returns an already completed task.
            LoginSuceeded?.Invoke(this, args);
            return Task.CompletedTask;
        }
    }
}
