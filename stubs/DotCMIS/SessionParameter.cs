// Stand-in for DotCMIS (not served): the session parameter names.
namespace DotCMIS
{
    public static class SessionParameter
    {
        public const string User = "org.apache.chemistry.dotcmis.user";
        public const string Password = "org.apache.chemistry.dotcmis.password";
        public const string BindingType = "org.apache.chemistry.dotcmis.binding.spi.type";
        // The "server": a local folder (a path or a file:// URL) that holds server.xml and the repositories.
        public const string AtomPubUrl = "org.apache.chemistry.dotcmis.binding.atompub.url";
    }
}

namespace DotCMIS.Enums
{
    public enum VersioningState
    {
        None,
        CheckedOut,
        Minor,
        Major
    }
}
