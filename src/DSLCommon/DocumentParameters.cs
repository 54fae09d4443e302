using System.Collections.Generic;
using System.Linq;

namespace DSLCommon
{
    /// <summary>
    /// Parámetro (sección, llave, valor) de una solicitud de sellado o timbrado.
    /// </summary>
    public class Parameter
    {
        public string Section { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Parámetros de una solicitud sobre un documento del almacén: session (indexname, id), document (id, type, xml,
    /// demo), certificate (id, password), licensing (token), AdditionalInformation y metadataapp.
    /// </summary>
    public class DocumentParameters
    {
        public string Version { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();

        public Parameter GetParameterItem(string section, string key)
        {
            return Parameters.FirstOrDefault(p => p.Section == section && p.Key == key);
        }

        public string GetParameterValue(string section, string key)
        {
            Parameter parameter = GetParameterItem(section, key);
            return parameter == null ? null : parameter.Value;
        }

        public List<Parameter> GetParameterItems(string section)
        {
            return Parameters.Where(p => p.Section == section).ToList();
        }
    }
}
