/*
 * Holds the fixed message texts for the two USB connection classes: four per class for a Begin
 * method whose request could not be queued, one for a failed WinUSB transfer, and a prefix for a
 * failed WinUSB callback.
 */
namespace RALMEDEX.DASLib.DASResource
{
    /// <summary>
    /// Messages that the connections throw or show.
    /// </summary>
    internal static class Strings
    {
        /// <summary>
        /// Each of these messages starts with its class and method name, so the text alone shows
        /// where it came from.
        /// </summary>
        internal const string CDCUSBConnection_BeginConnect_Err1 = "CDCUSBConnection.BeginConnect: the connect request could not be queued.";
        internal const string CDCUSBConnection_BeginSend_Err1 = "CDCUSBConnection.BeginSend: the send request could not be queued.";
        internal const string CDCUSBConnection_BeginReceive_Err1 = "CDCUSBConnection.BeginReceive: the receive request could not be queued.";
        internal const string CDCUSBConnection_BeginDisconnect_Err1 = "CDCUSBConnection.BeginDisconnect: the disconnect request could not be queued.";
        internal const string WINUSBConnection_BeginConnect_Err1 = "WINUSBConnection.BeginConnect: the connect request could not be queued.";
        internal const string WINUSBConnection_BeginSend_Err1 = "WINUSBConnection.BeginSend: the send request could not be queued.";
        internal const string WINUSBConnection_BeginReceive_Err1 = "WINUSBConnection.BeginReceive: the receive request could not be queued.";
        internal const string WINUSBConnection_BeginDisconnect_Err1 = "WINUSBConnection.BeginDisconnect: the disconnect request could not be queued.";
        internal const string WINUSBConnection_EndSend_Err1 = "WINUSBConnection.EndSend: the USB transfer failed.";
        /// <summary>
        /// The message ends in a colon and a space, so text appended to it reads as the failure
        /// detail.
        /// </summary>
        internal const string Communication_WinUSBConnectionCallbackFailed = "The WinUSB connection callback failed: ";
    }
}
