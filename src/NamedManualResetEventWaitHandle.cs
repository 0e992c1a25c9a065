/*
 * Opens or creates a machine-wide named manual-reset event whose name is derived from a pipe name.
 * GenerateEventName places the name in the Global namespace so every session sees the same kernel
 * object. GetNamedManualResetEventWaitHandle first tries to open that event. If none exists, it
 * creates one, unsignaled, with an ACL granting Modify and Synchronize to built-in users and
 * LocalSystem, and reports through created whether this call made it.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Torritix.UnifiedAgent.RemotePlugin.Common
{
    public static class NamedManualResetEventWaitHandle
    {
        public static string GenerateEventName(string eventName)
        {
            // Example: "AgentPipe" becomes Global\AgentPipe-UAServerAvailabilityEvent.
            return $@"Global\{eventName}-UAServerAvailabilityEvent";
        }

        public static EventWaitHandle GetNamedManualResetEventWaitHandle(string pipeName, out bool created, ILog logger = null)
        {
            // Stays false on the open path; only the create branch can set it to true.
            created = false;
            string eventName = GenerateEventName(pipeName);
            logger?.Trace("Trying to open existing named event: " + eventName);

            EventWaitHandle eventWaitHandle = null;
            // Construct the EventWaitHandle's security settings
            var accessSecurity = new EventWaitHandleSecurity();

            // Gives read/write access to the wait handle
            const EventWaitHandleRights eventWaitHandleRights = EventWaitHandleRights.Modify |
                                                                EventWaitHandleRights.Synchronize;

            // Grant built-in users access to the created event
            EventWaitHandleAccessRule eventWaitHandleAccessRule =
                new EventWaitHandleAccessRule(LocalAccounts.Groups.BuiltinUsersSid, eventWaitHandleRights,
                    AccessControlType.Allow);
            accessSecurity.AddAccessRule(eventWaitHandleAccessRule);

            // Grant LocalSystem the same access
            eventWaitHandleAccessRule = new EventWaitHandleAccessRule(LocalAccounts.Users.LocalSystemSid,
                eventWaitHandleRights, AccessControlType.Allow);
            accessSecurity.AddAccessRule(eventWaitHandleAccessRule);

            // The ACL built above is applied only if the event has to be created; an opened event
            // keeps the ACL set by its creator, and this call requests just Modify and Synchronize
            // on it.
            if (EventWaitHandleAcl.TryOpenExisting(eventName, eventWaitHandleRights, out eventWaitHandle))
            {
                logger?.Trace("An existing named event was found: " + eventName);
            }
            else
            {
                // Initial state false means unsignaled, and ManualReset keeps it signaled for
                // every waiter until reset. If another process creates the same name after the
                // failed open, this call returns that event with created false, which the log
                // message below reflects.
                eventWaitHandle = EventWaitHandleAcl.Create(false, EventResetMode.ManualReset, eventName, out created,
                    accessSecurity);
                logger?.Trace(created
                    ? "An existing named event was not found. Creating a new event: " + eventName
                    : "An existing named event was found: " + eventName);
            }

            return eventWaitHandle;
        }
    }
}
