/*
 * Carries a finished CTAP HID response back toward the driver; building it with a null response
 * throws.
 */
using System;
using Fido.CTAP;

namespace Service.Event
{
    public class ResponseReadyForDriverEventArgs : EventArgs
    {
        public readonly CtapHid Response;

        public ResponseReadyForDriverEventArgs(CtapHid response)
        {
            Response = response ?? throw new ArgumentNullException("Response");
        }
    }
}
