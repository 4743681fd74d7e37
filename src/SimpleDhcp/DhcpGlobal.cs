/*
 * Defines the numeric codes for the simple DHCP server: BOOTP operations, option tags, DHCP
 * message types, and the internal states of a pool address.
 */
using loggers;

namespace SolriTor.SimpleDhcp
{
    public enum BootOpType
    {
        REQUEST = 1,
        REPLY = 2,
    }

    public enum OptionType : byte
    {
        PAD = 0,
        SUBNET_MASK = 1,
        ROUTER = 3,
        DNS = 6,
        REQUEST_IP_ADDRESS = 50,
        IP_ADDRESS_LEASE_TIME = 51,
        DHCP_MESSAGE_TYPE = 53,
        SERVER_IDENTIFIER = 54,
        END = 255,
    }

    public enum DhcpMessageType
    {
        DISCOVER = 1,
        OFFER = 2,
        REQUEST = 3,
        DECLINE = 4,
        ACK = 5,
        NAK = 6,
        RELEASE = 7,
    }

    internal enum IPState
    {
        FREE,
        OFFERING,
        ALLOCATED,
    }
}
