/*
 * Codes start at 0x40212 and each later member adds one, so SCANRESULT_REPLACEOBJECT is 0x40219.
 */
namespace lanberex.MailServers.Constants
{
    enum ScanResultConstants
    {
        SCANRESULT_NOVIR = 0x40212,
        SCANRESULT_VIRCLEANED,
        SCANRESULT_VIRPRESENT,
        SCANRESULT_DELETEMAIL,
        SCANRESULT_NOTSCANNED,
        SCANRESULT_DELETEOBJECT,
        SCANRESULT_QUAROBJECT,
        SCANRESULT_REPLACEOBJECT
    }
}
