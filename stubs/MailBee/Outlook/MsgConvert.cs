// Stand-in for MailBee.NET Objects (not served): MailBee.Outlook.MsgConvert, handing the work on to MsgKit.
using System;
using System.IO;

namespace MailBee.Outlook
{
    public class MsgConvert
    {
        public void MsgToEml(string msgFilename, string emlFilename)
        {
            MsgKit.Converter.ConvertMsgToEml(msgFilename, emlFilename);
        }

        // MsgKit writes the priority as its own value (0 non-urgent, 1 normal, 2 urgent) where Outlook's PR_PRIORITY is
        // -1, 0 or 1: the message's property is moved to Outlook's value.
        public void EmlToMsg(string emlFilename, string msgFilename)
        {
            MsgKit.Converter.ConvertEmlToMsg(emlFilename, msgFilename);
            using (OpenMcdf.RootStorage message = OpenMcdf.RootStorage.Open(msgFilename, FileMode.Open))
            using (OpenMcdf.CfbStream properties = message.OpenStream("__properties_version1.0"))
            {
                // After the message's 32-byte header, each property is its tag, flags and an 8-byte value.
                var property = new byte[16];
                properties.Position = 32;
                while (properties.Read(property, 0, 16) == 16)
                    if (BitConverter.ToUInt32(property, 0) == 0x00260003)
                    {
                        properties.Position -= 8;
                        properties.Write(BitConverter.GetBytes(BitConverter.ToInt32(property, 8) - 1), 0, 4);
                        break;
                    }
            }
        }
    }
}
