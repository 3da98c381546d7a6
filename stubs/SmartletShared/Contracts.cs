// Stand-in for the host SDK's plug-in contracts: the attribute that marks the entry class,
// the calls the host makes on a smartlet, the controller it hands in and the smartlet's setting.
using System;

namespace Hp.TouchSmart.SmartletShared
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ExtensionsEntryAttribute : Attribute
    {
    }

    public interface IExternalLibrary
    {
        bool Register(IControllerExtension sender, ISmartletSetting config);
        void Unregister();
        void Execute(ref object cmdArgs);
        bool IsActive { get; set; }
    }

    public interface IControllerExtension
    {
        void ExecuteCmd(string cmd, object[] args);
    }

    public interface ISmartletSetting
    {
        string ResFile { get; }
    }
}
