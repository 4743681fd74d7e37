/*
 * Lists the states a device can be reported in.
 */
using System.Management;

namespace SolriTor
{
    public enum DEVICE_STATUS
    {
        ENABLED,
        DISABLED,
        UNKNOWN,
        NONE,
    }
}
