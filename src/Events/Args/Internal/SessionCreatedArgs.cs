/*
 * Adds an icon and a Store app id to a session update.
 */
namespace Core.Events.Args.Internal
{
    public class SessionCreatedArgs : SessionUpdatedArgs
    {
        public string Icon { get; set; }
        public string StoreAppId { get; set; }
    }
}
