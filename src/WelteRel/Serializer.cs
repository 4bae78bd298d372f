/*
 * Static helpers that turn objects into JSON or XML strings and back with the data-contract
 * serializers, passing the text as UTF-8 bytes through a memory stream in each direction. The
 * three deserializers return the default value for null or empty input instead of parsing it.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelteRel
{
    public class Serializer
    {
        /// <summary>
        /// Which members appear is decided by the data-contract rules for T, not by Newtonsoft
        /// settings used elsewhere.
        /// </summary>
        public static string SerializeJson<T>(T data)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));

            var json = string.Empty;
            using (var memoryStream = new MemoryStream())
            {
                
                serializer.WriteObject(memoryStream, data);
            
                // The serializer writes UTF-8, which DeserializeJson encodes back with as well.
                json = Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            return json;
        }

        public static T DeserializeJson<T>(string jsonData)
        {
            // Null or "" gives default(T): null for classes, 0 for an int.
            if (string.IsNullOrEmpty(jsonData))
                return default(T);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(jsonData);

                memoryStream.Write(bytes, 0, bytes.Length);
                // Writing leaves the position at the end; without rewinding, ReadObject would find
                // no data.
                memoryStream.Seek(0, SeekOrigin.Begin);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
              

                return (T)serializer.ReadObject(memoryStream);
            }
        }

        public static string SerializeXML<T>(T data)
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));

            // Indented output, with a line break and indentation for each nested element.
            XmlWriterSettings settings = new XmlWriterSettings()
            {
                Indent = true
            };


            string xmlString = string.Empty;
            using (var memoryStream = new MemoryStream())
            {
                using (XmlWriter writer = XmlWriter.Create(memoryStream, settings))
                {
                    // The inner using closes the writer before ToArray runs, which flushes its
                    // buffered output into the stream; read earlier, the string could be cut
                    // short.
                    serializer.WriteObject(writer, data);
                }
                xmlString = UTF8Encoding.UTF8.GetString(memoryStream.ToArray());
            }
            return xmlString;


        }

        public static T DeserializeXML<T>(string xmlData)
        {
            if (string.IsNullOrEmpty(xmlData))
                return default(T);


            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] bytes = UTF8Encoding.UTF8.GetBytes(xmlData);
                memoryStream.Write(bytes, 0, bytes.Length);
                memoryStream.Seek(0, SeekOrigin.Begin);
                Type type = typeof(T);
                List<Type> knownTypes = new List<Type>();
                // Registering this known type lets XML that holds an APIAircraftState where the
                // declared member type is more general be read back.
                knownTypes.Add(typeof(Fds.IFAPI.APIAircraftState));
                DataContractSerializer serializer = new DataContractSerializer(type, knownTypes);
                // Max quotas lift the reader's default limits on depth, string length and array
                // size, so large documents are not rejected.
                XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(memoryStream, XmlDictionaryReaderQuotas.Max);
                // Passing false skips the check that the root element's name matches T's contract
                // name.
                return (T)serializer.ReadObject(reader, false);
            }
        }

        /// <summary>
        /// Same steps as the generic DeserializeXML, for a type known only at run time and with no
        /// known types added; null or empty input gives null.
        /// </summary>
        internal static object DeserializeXML(string xmlData, System.Type type)
        {
            if (string.IsNullOrEmpty(xmlData))
                return null;

            using (MemoryStream memoryStream = new MemoryStream())
            {
                byte[] bytes = UTF8Encoding.UTF8.GetBytes(xmlData);
                memoryStream.Write(bytes, 0, bytes.Length);
                memoryStream.Seek(0, SeekOrigin.Begin);
                DataContractSerializer serializer = new DataContractSerializer(type);
                XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(memoryStream, XmlDictionaryReaderQuotas.Max);
                return serializer.ReadObject(reader, false);
            }
        }
    }
}
