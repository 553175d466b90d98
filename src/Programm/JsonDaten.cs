using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>JSON-Dateien des Programms über die Datenverträge der Klassen.</summary>
    internal static class JsonDaten
    {
        /// <summary>Liest ein Objekt; kaputtes JSON gibt InvalidDataException.</summary>
        public static T Lesen<T>(string json) where T : class
        {
            try
            {
                using (var s = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    // "null" is valid JSON but no object, so it counts as unreadable too.
                    return new DataContractJsonSerializer(typeof(T)).ReadObject(s) as T
                        ?? throw new InvalidDataException("JSON enthält kein " + typeof(T).Name);
                }
            }
            // Mono reports a value of the wrong type as XmlException inside TargetInvocationException.
            catch (System.Exception e) when (e is SerializationException || e is XmlException
                                             || e is TargetInvocationException && e.InnerException is XmlException)
            {
                throw new InvalidDataException("JSON unlesbar: " + e.Message, e);
            }
        }

        public static string Schreiben<T>(T wert)
        {
            using (var s = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(s, wert);
                return Encoding.UTF8.GetString(s.ToArray());
            }
        }
    }
}
