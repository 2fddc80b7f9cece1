namespace Pegasus.Client.Modules.AppBase
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    using Pegasus.Client.Core.Resources.Localization;

    /// <summary>
    /// Error manager.
    /// </summary>
    public static class ErrorManager
    {
        #region Static Fields

        /// <summary>
        /// The error code list.
        /// </summary>
        private static Dictionary<string, string> dicError = new Dictionary<string, string>();

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Read the error code and message mapping from the 'ErrorMapping.xml" file which is an embedding recourse file in this module.
        /// </summary>
        public static void LoadErrorMaping()
        {
            try
            {
                // The map is cleared first, so a failed reload leaves it empty or partly filled
                // rather than holding the old entries.
                dicError.Clear();
                // Takes the first embedded resource whose name contains "ErrorMapping". If none
                // exists, indexing [0] throws and the catch below leaves the map empty.
                var errorMappingFilePath = typeof(ErrorManager).Assembly.GetManifestResourceNames().Where(x => x.Contains("ErrorMapping")).ToList()[0];
                XDocument xml;
                using (var stream = typeof(ErrorManager).Assembly.GetManifestResourceStream(errorMappingFilePath))
                {
                    xml = XDocument.Load(stream);
                }
                foreach (var item in xml.Descendants("Error"))
                {
                    // The first attribute of each Error element is the code and the last is the
                    // resource key. Attribute order in the XML matters. An element with a single
                    // attribute maps the value to itself.
                    var code = item.FirstAttribute.Value;
                    var resourceKey = item.LastAttribute.Value;
                    // A duplicate code throws and ends the load at that point. Entries read before
                    // it stay in the map.
                    dicError.Add(code, resourceKey);
                }
            }
            catch
            {
                // do nothing here
            }
        }

        /// <summary>
        /// Return the error string based on the given error code.
        /// </summary>
        /// <param name="errorCode">Error code</param>
        /// <returns>Return the error string based on the given error code.</returns>
        public static string GetErrorStringByCode(string errorCode)
        {
            try
            {
                // An unknown code throws KeyNotFoundException and yields an empty string. A known
                // code whose resource key is missing yields null from GetString.
                return Strings.ResourceManager.GetString(dicError[errorCode]);
            }
            catch
            {
                return string.Empty;
            }
        }

        #endregion
    }
}
