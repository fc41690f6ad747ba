/*
 * Fixed-message exception thrown when no usable pipe connection exists.
 */
namespace ValriTor.IPC
{
    using NordelixArasCommon;

    [System.Serializable]
    internal class NotConnectedException : NordelixException
    {
        public NotConnectedException() 
            : base("IPC not connected", "")
        {
        }
    }

}
