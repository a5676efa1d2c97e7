/*
 * Converts objects to and from XML with XmlSerializer, using files, caller-supplied writers and
 * readers, or strings. The string overloads build on one another: SerializeObjectToString calls
 * the out-string overload, which writes into a MemoryStream through the writer overload, and
 * DeSerializeObject from a string wraps it in a reader and hands it to the reader overload.
 * Serialization overloads report failure as false or null unless throwExceptions is set, while the
 * reader-based deserializers let exceptions through.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Westwind.Tools;

namespace Westwind.WebConnection
{
    /// <summary>
    /// This static class serializes objects to XML and deserializes them from XML.
    /// </summary>
    public static class SerializationUtils
    {
        /// <summary>
        /// Creates or overwrites fileName with XML indented by three spaces; any exception,
        /// including a null instance or an unwritable path, becomes a false result rather than a
        /// throw.
        /// </summary>
        public static bool SerializeObject(object instance, string fileName)
        {
            bool lResult = true;
            XmlTextWriter writer = null;
            try
            {
                XmlSerializer serializer = new XmlSerializer( instance.GetType() );
                Stream fs = new FileStream(fileName, FileMode.Create);
                writer = new XmlTextWriter( fs, new UTF8Encoding() );
                writer.Formatting = Formatting.Indented;
                writer.IndentChar = ' ';
                writer.Indentation = 3;
                serializer.Serialize(writer, instance);
            }
            catch(Exception )
            {
                lResult = false;
            }
            finally
            {
                // Closing the writer also closes the FileStream it was built on.
                if (writer != null)
                    writer.Close();
            }

            return lResult;
        }

        /// <summary>
        /// Applies the same three-space indentation to a writer the caller owns and leaves it open;
        /// with throwExceptions the original exception is rethrown, otherwise the result is false.
        /// </summary>
        public static bool SerializeObject(object instance, XmlTextWriter writer, bool throwExceptions)
        {
            bool lResult = true;
            try
            {
                XmlSerializer serializer = new XmlSerializer( instance.GetType() );
                writer.Formatting = Formatting.Indented;
                writer.IndentChar = ' ';
                writer.Indentation = 3;
                serializer.Serialize(writer,instance);
            }
            catch(Exception)
            {
                if (throwExceptions)
                    throw;
                lResult = false;
            }

            return lResult;
        }

        public static bool SerializeObject(object instance, out string xmlResultString)
        {
            return SerializeObject(instance, out xmlResultString, false);
        }

        public static bool SerializeObject(object instance, out string xmlResultString, bool throwExceptions)
        {
            xmlResultString = string.Empty;
            // Serialization goes into memory; on failure the out string stays empty and false is
            // returned.
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            XmlTextWriter writer = new XmlTextWriter(ms,new System.Text.UTF8Encoding());
            if (!SerializeObject(instance,writer,throwExceptions))
            {
                ms.Close();
                return false;
            }
            // The parameterless UTF8Encoding emits no byte order mark, so decoding the whole
            // buffer gives a string that starts with the XML itself rather than a BOM.
            xmlResultString = System.Text.Encoding.UTF8.GetString(ms.ToArray(),0,(int) ms.Length);
            ms.Close();
            writer.Close();

            return true;
        }

        /// <summary>
        /// Returns null, not an empty string, when serialization fails, so callers can tell failure
        /// from output.
        /// </summary>
        public static string SerializeObjectToString(object instance, bool throwExceptions = false)
        {
            string xmlResult = string.Empty;
            if (!SerializeObject(instance,out xmlResult, throwExceptions))
                return null;

            return xmlResult;
        }

        public static object DeSerializeObject(string fileName, Type objectType, bool binarySerialization)
        {
            return DeSerializeObject(fileName, objectType, binarySerialization, false);
        }

        /// <summary>
        /// Only the XML path is supported; passing binarySerialization as true throws
        /// NotSupportedException even when throwExceptions is false, because that throw sits
        /// outside the try.
        /// </summary>
        public static object DeSerializeObject(string fileName, Type objectType, bool binarySerialization, bool throwExceptions)
        {
            object loResult = null;

            if (binarySerialization == false)
            {
                XmlReader reader = null;
                XmlSerializer serializer = null;
                FileStream fileStream = null;

                try
                {
                    serializer = new XmlSerializer(objectType);
                    fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    // A null XmlResolver keeps the reader from fetching external DTDs or entities
                    // that the file references.
                    reader = new XmlTextReader(fileStream) { XmlResolver = null };

                    // ** returns an object not the graph
                    loResult = serializer.Deserialize(reader);
                }
                catch (Exception)
                {
                    if (throwExceptions)
                        throw;

                    // The finally block still runs after this return, closing the stream and the
                    // reader.
                    return null;
                }
                finally
                {
                    if (fileStream != null)
                        fileStream.Close();
                    if (reader != null)
                        reader.Close();
                }
            }
            else
                throw new NotSupportedException("Binary Serialization is no longer supported.");

            return loResult;
        }
        
        /// <summary>
        /// No exceptions are caught here; on success the reader passed in is closed, so the caller
        /// cannot reuse it.
        /// </summary>
        public static object DeSerializeObject(XmlReader reader,  Type objectType)
        {
            XmlSerializer serializer = new XmlSerializer(objectType);

            object loResult = serializer.Deserialize(reader);
            reader.Close();
            return loResult;
        }


        /// <summary>
        /// Deserializes an object from an XML string
        /// </summary>
        /// <param name="xml">Xml string to deserialize from</param>
        /// <param name="objectType">The type  of the object. Use typeof(yourobject class)</param>
        /// <returns>Instance of the deserialized object or null. Cast to your object type</returns>
        public static object DeSerializeObject(string xml, Type objectType)
        {
            // This constructor parses the string itself as document content rather than treating
            // it as a URL.
            XmlTextReader reader = new XmlTextReader(xml,XmlNodeType.Document,null) { XmlResolver = null };
            return DeSerializeObject(reader,objectType);
        }
    }
}
