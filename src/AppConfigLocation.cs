/*
 * Plain data holder: a Path and a Label string plus a Service flag, with no behavior.
 */
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Chaos.NaCl;

namespace PrilaVia
{
    internal sealed class AppConfigLocation
    {
        internal string Path;
        internal string Label;
        internal bool Service;
    }
}
