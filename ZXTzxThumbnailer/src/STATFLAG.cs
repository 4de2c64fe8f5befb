namespace System.Runtime.InteropServices.ComTypes
{
        // STATFLAG is not in the .NET Framework's assemblies. The value is the one in the
        // Windows SDK's wtypes.h.
        internal enum STATFLAG
        {
            STATFLAG_NONAME = 1
        }
}
