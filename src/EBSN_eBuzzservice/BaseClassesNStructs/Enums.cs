/*
 * Broadcast's value 9 is the channel id that broadcast recommendations carry.
 */
namespace eBuzz.BaseClassesNStructs
{
    public enum eBuzzChannels
    {
        Broadcast = 9
    }

    public enum MessageNotifyCode
    {
        OnValidationErr
    }
}
