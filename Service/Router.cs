/*
 * Routes packets from the driver to the one security key this service runs and passes that key's
 * answers back to the driver. Init must run before RequestReceived, because the table is null
 * until then. Each request gets a task ID from a shared counter. Answers come in through
 * ResponseReady and leave through OnDataReady.
 */
using System;
using System.Collections.Generic;
using Fido.CTAP;
using Service.Event;
using Service.SecurityKeys;

namespace Service
{
    /// <summary>Hands driver requests to the security key they are for, and their answers back to the driver.</summary>
    public static class Router
    {
        private static readonly object s_lock = new object();
        private static Dictionary<Constants.SecurityKeyNames, FidoSecurityKey> s_securityKeys;
        /// <summary>
        /// The counter is incremented before use, so the first request gets 1. After 65535 it wraps
        /// to 0.
        /// </summary>
        private static ushort s_lastTaskID;

        public static event EventHandler<ResponseReadyForDriverEventArgs> OnDataReady;

        /// <summary>Creates the security key the service runs; later calls do nothing.</summary>
        public static void Init()
        {
            lock (s_lock)
            {
                if (s_securityKeys != null)
                    return;
                s_securityKeys = new Dictionary<Constants.SecurityKeyNames, FidoSecurityKey>();
                // Only one entry is created: AccessKey when the service is named AccessKey,
                // otherwise SmartPhone. A request addressed to the other name therefore throws
                // KeyNotFoundException.
                if (ServiceManager.Service.Name == Constants.SecurityKeyNames.AccessKey)
                    s_securityKeys[Constants.SecurityKeyNames.AccessKey] = new AccessKeySecurityKey(ServiceManager.Service.AccesskeyMode);
                else
                    s_securityKeys[Constants.SecurityKeyNames.SmartPhone] = new SmartPhoneSecurityKey();
            }
        }

        public static void RequestReceived(object sender, RequestReceivedFromDriverEventArgs args)
        {
            ushort taskID;
            // The lock keeps two concurrent requests from getting the same ID. The dispatch that
            // follows runs outside the lock.
            lock (s_lock)
                taskID = ++s_lastTaskID;
            s_securityKeys[args.DestinationID].OnFidoRequestReceived(args.Packet, taskID);
        }

        public static void ResponseReady(object sender, CtapHid response, ushort taskID)
        {
            // The event args carry only the response, and the original sender is passed through.
            OnDataReady?.Invoke(sender, new ResponseReadyForDriverEventArgs(response));
        }
    }
}
