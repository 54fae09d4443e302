using SaciReferences.ConfigurationServices;
namespace CFDStamp.Implement.Validation {
    public static class ValidationRecepConfig {
        /// <summary>
        /// One client is shared by every call to this static class.
        /// </summary>
        static ConfigurationClient ser = new ConfigurationClient();

        /// <summary>
        /// Con el parámetro key indicamos de cual nodo vamos a leer su valor.
        /// </summary>
        /// <param name="key">Key de la llave que vamos a buscar su valor en la configuración</param>
        /// <returns>Devolvemos el valor de la key en formato booleano, por default será FALSE</returns>
        public static bool getValueKey(string key) {
            // bool.Parse throws FormatException for any value other than true or false. Only a
            // missing entry yields false.
            entry value = ser.GetEntryValue("Fiscal", "AppSettingsDescriptionManager", key);
            if (value != null && value != null)
                return bool.Parse(value.valueField);
            else
                return false;                
        }

        /// <summary>
        /// Returns null for a missing key. Concatenating or formatting that null gives an empty
        /// string.
        /// </summary>
        public static string getDescriptionKey(string key) {
            entry value = ser.GetEntryValue("Fiscal", "AppSettingsDescriptionManager", key);
            if (value != null && value != null)
                return value.descriptionField;
            else
                return null;
        }
    }
}
