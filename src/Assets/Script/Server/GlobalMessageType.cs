/*
 * Byte codes for kinds of global message, each value written out.
 */
namespace Room
{
    public enum GlobalMessageType : byte
    {
        MaxPlayers = 0,
        DisconnectPlayer = 1,
        SuccessAccount = 2
    }
}
