// Stand-in for the host SDK's path helpers: the host's smartlet folder and full paths against a base.
using System;
using System.IO;

namespace Hp.TouchSmart.SmartletShared
{
    public enum ReturnType
    {
        FilePath
    }

    public static class TsUtility
    {
        public static string SmartletPath()
        {
            return Environment.ExpandEnvironmentVariables(@"%localAppData%\MellaDor\TouchSmart\SmartCenter\SmartLets");
        }

        public static string ConvertToFullPath(string basePath, string path, ReturnType returnType)
        {
            return Path.GetFullPath(Path.Combine(basePath, path));
        }
    }
}
