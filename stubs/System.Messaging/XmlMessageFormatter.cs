// Sostituto del formattatore XML di System.Messaging (vedi MessageQueue.cs):
// scrive il corpo con l'XmlSerializer del suo tipo e lo rilegge come quello,
// fra i tipi attesi, che ha la stessa radice XML.
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace System.Messaging {
    public class XmlMessageFormatter {
        private Type[] tipi;

        public XmlMessageFormatter(Type[] targetTypes) {
            tipi = targetTypes;
        }

        internal string Scrivi(object corpo) {
            StringWriter testo = new StringWriter();
            new XmlSerializer(corpo.GetType()).Serialize(testo, corpo);
            return testo.ToString();
        }

        internal object Leggi(string corpo) {
            foreach (Type tipo in tipi) {
                XmlSerializer serializzatore = new XmlSerializer(tipo);
                if (serializzatore.CanDeserialize(XmlReader.Create(new StringReader(corpo))))
                    return serializzatore.Deserialize(new StringReader(corpo));
            }
            throw new InvalidOperationException("Nessuno dei tipi attesi dal formattatore sa leggere il corpo del messaggio");
        }
    }
}
