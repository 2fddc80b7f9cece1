using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DataVectorInterfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pegasus.Common.Utilities
{
    /// <summary>
    /// Hands out the client's loggers, from the factory the host configures (none by default).
    /// </summary>
    public static class CommonLogger
    {
        public static ILoggerFactory LoggerFactory { get; set; } = NullLoggerFactory.Instance;

        public static ILogger GetCurrent(string name)
        {
            return LoggerFactory.CreateLogger(name);
        }

        public static ILogger GetCurrent(Type type)
        {
            return GetCurrent(type.FullName);
        }
    }

    public static class SerializationExtension
    {
        /// <summary>
        /// Reads a data vector written as XML of typed axes, e.g.
        /// &lt;DataVector&gt;&lt;Axis Type="Concentration"&gt;0 1.5 3&lt;/Axis&gt;&lt;/DataVector&gt;,
        /// the values separated by blanks in the invariant culture. Null for a string that is not
        /// such a vector.
        /// </summary>
        public static IDataVector DeserializeDVFromString(string serialized)
        {
            try
            {
                var root = XElement.Parse(serialized);
                if (root.Name != "DataVector")
                {
                    return null;
                }

                var vector = new DataVector();
                foreach (var axis in root.Elements("Axis"))
                {
                    var type = (DimensionTypes)Enum.Parse(typeof(DimensionTypes), (string)axis.Attribute("Type"));
                    var values = axis.Value.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(v => double.Parse(v, CultureInfo.InvariantCulture))
                        .ToArray();
                    vector.Axes.Add(new Axis(type, values));
                }

                return vector;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
