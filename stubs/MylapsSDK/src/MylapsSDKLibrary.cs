// Stand-in for the X2 SDK's library enums (MylapsSDK.MylapsSDKLibrary): the values the timing
// engine names.
namespace MylapsSDK.MylapsSDKLibrary
{
    public enum SYNCMETHOD
    {
        NOSYNC,
        RTC,
        MTA,
        SM_NONE,
        SM_NTP,
        SM_GPS,
    }

    public enum CONNECTIONSTATE
    {
        CS_NOTCONNECTED,
        CS_CONNECTED,
        CS_SYNCDONE,
        CS_ALREADYCONNECTED,
        CS_NOSPAREOBJECT,
        CS_CONNECTIONCLOSED,
        CONNECTIONSTATEINITIAL,
        CONNECTIONSTATECONNECTING,
        CONNECTIONSTATECONNECTFAILED,
        CONNECTIONSTATEAUTHENTICATING,
        CONNECTIONSTATEAUTHENTICATIONFAILED,
        CONNECTIONSTATESTREAMING,
        CONNECTIONSTATESTOPPEDSTREAMING,
        CONNECTIONSTATEAUTORECONNECT,
        CONNECTIONSTATEFORCEDISCONNECT,
    }

    public enum MDP_NOTIFY_TYPE
    {
    }

    public enum MTAEVENTDATA
    {
        PASSING,
        IOEVENT,
        PASSINGTRIGGER,
        LOOPTRIGGER,
        MTADEVICESTATUS,
        MDATASTATUS,
    }

    public enum MTAOBJECTDATA
    {
        LOOP,
        DEVICE,
    }
}
