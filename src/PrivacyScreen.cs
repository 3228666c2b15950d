using System;

// A shell until its issue lands: only the members callers use.
namespace Brivaza
{
    static class PrivacyScreen
    {
        public static string PolicyKind, PolicyUrl, PolicyText, Server;
    }
}
