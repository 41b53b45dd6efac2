// Stand-in for MailBee.NET Objects (not served): MailBee.Outlook.MsgConvert, handing the work on to MsgKit.
namespace MailBee.Outlook
{
    public class MsgConvert
    {
        public void MsgToEml(string msgFilename, string emlFilename)
        {
            MsgKit.Converter.ConvertMsgToEml(msgFilename, emlFilename);
        }

        public void EmlToMsg(string emlFilename, string msgFilename)
        {
            MsgKit.Converter.ConvertEmlToMsg(emlFilename, msgFilename);
        }
    }
}
