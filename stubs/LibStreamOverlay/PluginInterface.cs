// Stand-in for the host program's plug-in interface: only what the NowPlaying plug-in uses.
using System;

namespace LibStreamOverlay.PluginInterface
{
    public interface IPlugin
    {
        bool Init(IApplicationInterface Interface);
        bool Enable();
        void Disable();
        void Start();
        void Stop();
    }

    public interface IApplicationInterface
    {
        Logger Logger { get; }
        Socket Socket { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Path { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AuthorAttribute : Attribute
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Webpage { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class InfoAttribute : Attribute
    {
        public enum EncodingType { UTF8 }
        public enum FileType { Html }

        public InfoAttribute(string title, string resource)
        {
            Title = title;
            Resource = resource;
        }

        public string Title { get; }
        public string Resource { get; }
        public EncodingType Encoding { get; set; }
        public FileType Type { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingAttribute : Attribute
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class LinkedSettingAttribute : Attribute
    {
        public LinkedSettingAttribute(string setting) { Setting = setting; }

        public string Setting { get; }
        public object Value { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class SettingCallbackAttribute : Attribute
    {
    }
}
