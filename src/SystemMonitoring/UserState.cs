/*
 * The user the agent runs as. The agent is a tray application started in the user's session, so
 * this is the signed-in user.
 */
namespace ValleTra.SystemMonitoring
{
    public class UserState
    {
        /// <summary>
        /// Name of the signed-in user, without the domain; captured once at construction.
        /// </summary>
        public string User { get; } = Environment.UserName;
    }
}
