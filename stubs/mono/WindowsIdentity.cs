// Mono stand-in for System.Security.Principal.WindowsIdentity, compiled only outside Windows:
// Mono's WindowsIdentity.User throws NotImplementedException, and SingleInstance needs one stable
// value per user to name its mutex. Only what SingleInstance calls.
using System;

namespace Garlavex
{
    sealed class WindowsIdentity : IDisposable
    {
        internal sealed class Identifier
        {
            internal string Value { get; set; }
        }

        internal Identifier User { get; private set; }

        internal static WindowsIdentity GetCurrent()
        {
            return new WindowsIdentity { User = new Identifier { Value = "S-1-22-1-" + Environment.UserName } };
        }

        public void Dispose()
        {
        }
    }
}
