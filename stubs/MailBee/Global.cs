// Stand-in for MailBee.NET Objects (not served): MailBee.Global, with the licence key just stored.
namespace MailBee
{
    public static class Global
    {
        public static string LicenseKey { get; set; }
    }
}
