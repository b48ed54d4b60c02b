// Stand-in for the maker's Utilities library (not served here): shows an enum value by its "<EnumType>_<Value>"
// string from the added resource managers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Windows.Data;

namespace Utilities.Model
{
    /// <summary>
    /// Asks each added ResourceManager in turn
    /// </summary>
    public class CascadingResourceManager : ResourceManager
    {
        readonly List<ResourceManager> managers = new List<ResourceManager>();

        public void Add(ResourceManager manager) => managers.Add(manager);

        public override string GetString(string name, CultureInfo culture) =>
            managers.Select(m => m.GetString(name, culture)).FirstOrDefault(s => s != null);
    }
}

namespace Utilities.Converters
{
    public class EnumStringConverter : IValueConverter
    {
        public static EnumStringConverter Default { get; } = new EnumStringConverter();

        public ResourceManager ResourceManager { get; set; } = new Model.CascadingResourceManager();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value == null ? null : ResourceManager.GetString($"{value.GetType().Name}_{value}", culture) ?? value.ToString();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
