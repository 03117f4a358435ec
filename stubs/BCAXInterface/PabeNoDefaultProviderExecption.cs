// Stand-in for the platform authenticator interface's error when no default provider is installed.
using System;

namespace BCAXInterface
{
    public class PabeNoDefaultProviderExecption : Exception
    {
    }
}
