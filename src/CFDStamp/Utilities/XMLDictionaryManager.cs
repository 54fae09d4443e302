/*
 * Loads an XML file from the application's base directory and answers XPath lookups on it. The
 * constructor catches the listed load failures and stores a Spanish message in LoadError. It also
 * writes that message to a debug file and leaves the document empty, so later lookups return null.
 * Every lookup prefixes "//", so a section name matches at any depth and may itself be a path with
 * predicates.
 */
using System;
using System.Xml;

namespace CFDStamp.Utilities
{
    public class XMLDictionaryManager
    {
        /// <summary>
        /// Stays an empty document when loading fails, which makes every SelectSingleNode below
        /// return null.
        /// </summary>
        private XmlDocument diccionario = new XmlDocument();
        /// <summary>
        /// An empty string means success; callers compare against "" before using the document.
        /// </summary>
        private String loadError = "";

        public XmlDocument Diccionario
        {
            get
            {
                return diccionario;
            }
            set
            {
                diccionario = value;
            }
        }

        public string LoadError
        {
            get
            {
                return loadError;
            }
            set
            {
                loadError = value;
            }
        }

        public XMLDictionaryManager(String diccURL)
        {
            try
            {
                // A relative name is resolved against the base directory; Path.Combine returns a
                // rooted diccURL unchanged and throws ArgumentNullException for null.
                diccURL = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, diccURL);

                diccionario.Load(diccURL);
            }
            catch (System.Xml.XmlException xmlEx)
            {
                LoadError = "Hay un error de carga o de análisis en el archivo XML. Excepción: " + xmlEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.ArgumentNullException argNEx)
            {
                LoadError = "El valor de filename es null. Excepción: " + argNEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.ArgumentException argEx)
            {
                LoadError = "filename es una cadena de longitud cero que solo contiene espacios en blanco o uno o varios caracteres no válidos definidos por InvalidPathChars. Excepción: " + argEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.IO.PathTooLongException pathEx)
            {
                LoadError = "La ruta de acceso especificada, el nombre de archivo o ambos superan la longitud máxima definida por el sistema.  Excepción: " + pathEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.IO.DirectoryNotFoundException dirNFoundEx)
            {
                LoadError = "La ruta de acceso especificada no es válida. Excepción: " + dirNFoundEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.IO.FileNotFoundException fileNFoundEx)
            {
                LoadError = "No se encontró el archivo especificado. Excepción: " + fileNFoundEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.IO.IOException ioEx)
            {
                LoadError = "Se produjo un error de E/S al abrir el archivo. Excepción: " + ioEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.UnauthorizedAccessException uaEx)
            {
                LoadError = "filename especificó un archivo que es de solo lectura. Excepción: " + uaEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.NotSupportedException nsEx)
            {
                LoadError = "filename está en un formato no válido. Excepción: " + nsEx.Message;
                m_Debug("PACService", LoadError);
            }
            catch (System.Security.SecurityException sEx)
            {
                LoadError = "El llamador no dispone del permiso requerido. Excepción: " + sEx.Message;
                // Each message goes to the same CAC_PACService.txt file, which is overwritten, so
                // only the latest load error survives there.
                m_Debug("PACService", LoadError);
            }
        }

        public XmlNode getSection(String sectionName)
        {
            // Returns the first match in document order, or null when nothing matches.
            XmlNode nodoSeccion = diccionario.SelectSingleNode("//" + sectionName);
            return nodoSeccion;
        }

        public XmlNodeList getSections(String sectionName)
        {
            XmlNodeList nodeSection = diccionario.SelectNodes("//" + sectionName);

            return nodeSection;
        }

        public XmlAttribute getXmlAttribute(String sectionName, String attributeName)
        {
            XmlNode nodoSeccion = diccionario.SelectSingleNode("//" + sectionName);

            if (nodoSeccion != null)
            {
                // The cast holds because the attribute axis returns only XmlAttribute nodes.
                XmlAttribute attrSeccion = (XmlAttribute)nodoSeccion.SelectSingleNode("./@" + attributeName);
                if (attrSeccion != null)
                    return attrSeccion;
            }
            return null;
        }

        /// <summary>
        /// Returns null when either the section or the attribute is missing, and "" only for an
        /// attribute that exists but is empty.
        /// </summary>
        public String getXmlAttributeValue(String sectionName, String attributeName)
        {
            XmlNode nodoSeccion = diccionario.SelectSingleNode("//" + sectionName);

            if (nodoSeccion != null)
            {
                XmlAttribute attrSeccion = (XmlAttribute)nodoSeccion.SelectSingleNode("./@" + attributeName);
                if (attrSeccion != null)
                    return attrSeccion.Value;
            }
            return null;
        }

        /// <summary>
        /// Same behavior as PACServicesURIS.m_Debug: writes only if \cac\ exists, splits on '⌂',
        /// overwrites, and swallows errors.
        /// </summary>
        public void m_Debug(string output_filename, string message)
        {
            try
            {
                if (System.IO.Directory.Exists("\\cac\\"))
                {
                    String[] arrMessageOut = message.Split('⌂');

                    System.IO.File.WriteAllLines("\\cac\\CAC_" + output_filename + ".txt", arrMessageOut);
                }
            }
            catch (Exception) { }
        }
    }
}
