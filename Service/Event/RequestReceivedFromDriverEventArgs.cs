/*
 * Carries a CTAP HID request from the driver, together with the security key it is addressed to; a
 * null request is rejected when the object is built.
 */
using System;
using Fido.CTAP;
using static Service.Constants;

namespace Service.Event
{
    public class RequestReceivedFromDriverEventArgs : EventArgs
    {
        public readonly CtapHid Packet;
        public readonly SecurityKeyNames DestinationID;

        public RequestReceivedFromDriverEventArgs(CtapHid request, SecurityKeyNames destinationID)
        {
            Packet = request ?? throw new ArgumentNullException("request");
            DestinationID = destinationID;
        }
    }
}
