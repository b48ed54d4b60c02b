/*
 * Holds one IoT module's settings (station numbers and a list of per-belt parameter sets) and
 * reports which value fields differ from another copy by reflecting over the properties of both
 * objects. Belt values live in a dictionary keyed by property name, so each belt property is a
 * get/set pair routed through one store that raises change notifications.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IoTToolkit
{
    /// <summary>
    /// 一个IoT模块的参数
    /// </summary>
    public class IoTParameter
    {
        public ushort StationNo { get; set; }
        public ushort UpStreamNo { get; set; }
        public ushort DownStreamNo { get; set; }
        public int ConveyorBeltNum { get; set; }
        public List<ConveyorBeltPara> ConveyorBeltParaList { get; set; } = new List<ConveyorBeltPara>();

        /// <summary>
        /// Excluded from JSON so that serializing this object does not try to include its own JSON
        /// text.
        /// </summary>
        [JsonIgnore]
        public string CurrentDataStr => JsonSerializer.Serialize(this);

        /// <summary>
        /// 与另一份参数不同的参数名，相同时为空
        /// </summary>
        public string[] CompareDifferent(IoTParameter other)
        {
            // Only value-type properties of the module itself are compared (StationNo, UpStreamNo,
            // DownStreamNo, ConveyorBeltNum); the belt list and this string property are reference
            // types and are skipped.
            var result = Different(this, other, "");
            if (ConveyorBeltParaList.Count != other.ConveyorBeltParaList.Count)
                result = result.Append(nameof(ConveyorBeltParaList));
            // Zip pairs belts by position and stops at the shorter list, so extra belts on either
            // side show up only through the list-count entry above. Index 0 gets the prefix
            // numbered 1, so a differing FirstSpeedTarget on the first belt yields that prefix
            // followed by FirstSpeedTarget.
            return result.Concat(ConveyorBeltParaList.Zip(other.ConveyorBeltParaList)
                .SelectMany((belts, i) => Different(belts.First, belts.Second, $"皮带{i + 1}."))).ToArray();
        }

        /// <summary>
        /// Boxed values are compared with object.Equals, so two ushorts of equal value match. The
        /// property list is taken from a's type alone.
        /// </summary>
        static IEnumerable<string> Different(object a, object b, string prefix) =>
            a.GetType().GetProperties().Where(p => p.PropertyType.IsValueType && !Equals(p.GetValue(a), p.GetValue(b)))
            .Select(p => prefix + p.Name);
    }

    /// <summary>
    /// 一条皮带的参数
    /// </summary>
    public class ConveyorBeltPara : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        readonly Dictionary<string, ushort> values = new Dictionary<string, ushort>();

        /// <summary>
        /// CallerMemberName supplies the calling property's name as the key, and a property never
        /// set reads as 0.
        /// </summary>
        ushort Get([CallerMemberName] string name = null) => values.GetValueOrDefault(name);
        void Set(ushort value, [CallerMemberName] string name = null)
        {
            values[name] = value;
            // Raised on every set, even when the new value equals the stored one.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public ushort FuncSelectSwitch { get => Get(); set => Set(value); }
        public ushort FirstSpeedTarget { get => Get(); set => Set(value); }
        public ushort SecondSpeedTarget { get => Get(); set => Set(value); }
        public ushort ThirdSpeedTarget { get => Get(); set => Set(value); }
        public ushort FourthSpeedTarget { get => Get(); set => Set(value); }
        public ushort FifthSpeedTarget { get => Get(); set => Set(value); }
        public ushort DormancySpeedTarget { get => Get(); set => Set(value); }
        public ushort FirstSpeedFrequency { get => Get(); set => Set(value); }
        public ushort SecondSpeedFrequency { get => Get(); set => Set(value); }
        public ushort ThirdSpeedFrequency { get => Get(); set => Set(value); }
        public ushort FourthSpeedFrequency { get => Get(); set => Set(value); }
        public ushort FifthSpeedFrequency { get => Get(); set => Set(value); }
        public ushort DormancySpeedFrequency { get => Get(); set => Set(value); }
        public ushort StartDelayTime { get => Get(); set => Set(value); }
        public ushort StopDelayTime { get => Get(); set => Set(value); }
        public ushort BlockCheckTime { get => Get(); set => Set(value); }
        public ushort DormancyCheckTime { get => Get(); set => Set(value); }
    }
}
