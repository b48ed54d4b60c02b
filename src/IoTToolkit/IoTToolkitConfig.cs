/*
 * Application settings persisted as XML: two socket endpoints, a reply timeout, a state-clearing
 * flag and the automation options. The file-based constructor either loads an existing file over
 * the defaults or, when asked, writes the defaults to a new file. Save rewrites that same file.
 * Automation settings can be listed and changed through reflection, so that each such change
 * raises a notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace IoTToolkit
{
    /// <summary>
    /// 工具的配置，保存在XML文件中
    /// </summary>
    public class IoTToolkitConfig
    {
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(IoTToolkitConfig));
        /// <summary>
        /// This is a private field, so XmlSerializer neither writes nor reads it. It only tells
        /// Save where to write.
        /// </summary>
        string fileName;

        /// <summary>
        /// Default ports 8000 here and 8001 below stay in effect whenever no file is loaded.
        /// </summary>
        public SocketConfig SocketConfig { get; set; } = new SocketConfig { Port = 8000 };
        public SocketConfig PLCSocketConfig { get; set; } = new SocketConfig { Port = 8001 };
        /// <summary>
        /// 等待IoT模块回复的时间（毫秒）
        /// </summary>
        public int DefaultTimeout { get; set; } = 1000;
        public bool ClearPreviousState { get; set; }
        public AutomationConfig Automation { get; set; } = new AutomationConfig();

        public IoTToolkitConfig() { }

        public IoTToolkitConfig(string fileName, bool createIfNotExist)
        {
            this.fileName = fileName;
            if (File.Exists(fileName))
            {
                using var stream = File.OpenRead(fileName);
                // The deserializer builds a separate instance. Its five settings are copied onto
                // this one so that fileName is kept.
                var saved = (IoTToolkitConfig)serializer.Deserialize(stream);
                (SocketConfig, PLCSocketConfig, DefaultTimeout, ClearPreviousState, Automation) =
                    (saved.SocketConfig, saved.PLCSocketConfig, saved.DefaultTimeout, saved.ClearPreviousState, saved.Automation);
            }
            else if (createIfNotExist)
                Save();
        }

        public void Save()
        {
            // File.Create truncates an existing file, so the whole file is replaced by the current
            // settings.
            using var stream = File.Create(fileName);
            serializer.Serialize(stream, this);
        }
    }

    public class SocketConfig
    {
        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; }
    }

    /// <summary>
    /// 自动化功能的设置
    /// </summary>
    public class AutomationConfig : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public ushort ReferencedID { get; set; } = 1;
        public int ReferencedConveyorID { get; set; } = 1;
        public bool SetFunctionSwitch { get; set; }
        public bool SetSpeed { get; set; }
        public bool SetFrequency { get; set; }
        public bool SetStartStopDelay { get; set; }
        public bool SetBlockCheckTime { get; set; }
        public bool SetDormancyCheckTime { get; set; }
        public string IDRelations { get; set; } = "";
        public ushort HeadersID { get; set; }

        [XmlIgnore]
        public Dictionary<PropertyInfo, object> ConfigNodes =>
            GetType().GetProperties().Where(p => p.CanWrite).ToDictionary(p => p, p => p.GetValue(this));

        public void SetValue(PropertyInfo property, object value)
        {
            // The value must be assignable to the property's type, or reflection throws. Setting a
            // property directly raises no notification; only this path does.
            property.SetValue(this, value);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property.Name));
        }
    }
}
