// Sostituto di MSMQ e di System.Messaging, scritto per far girare gli esempi
// fuori da Windows: ogni coda e' una cartella sotto la cartella temporanea
// del sistema (msmq/<percorso della coda>) e ogni messaggio un file in essa,
// cosi' che processi diversi condividano le code.
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace System.Messaging {
    public class MessageQueue {
        private static object blocco = new object();
        private static long ultimoIstante;

        internal string percorso;
        private string cartella;

        public XmlMessageFormatter Formatter { get; set; } = new XmlMessageFormatter(new Type[0]);
        public MessagePropertyFilter MessageReadPropertyFilter { get; } = new MessagePropertyFilter();

        public MessageQueue(string path) {
            percorso = path;
            cartella = Cartella(path);
        }

        // Il percorso e' confrontato senza badare a maiuscole e minuscole
        private static string Cartella(string path) {
            string nome = path.TrimStart('.', '\\').ToLowerInvariant().Replace('\\', '_');
            return Path.Combine(Path.GetTempPath(), "msmq", nome);
        }

        public static bool Exists(string path) {
            return Directory.Exists(Cartella(path));
        }

        /// <summary>
        /// Creating a queue that already exists just returns a new handle in this stub, unlike
        /// System.Messaging, where Create throws a MessageQueueException.
        /// </summary>
        public static MessageQueue Create(string path) {
            Directory.CreateDirectory(Cartella(path));
            return new MessageQueue(path);
        }

        public void Send(Message messaggio) {
            if (!Directory.Exists(cartella))
                throw new MessageQueueException("La coda " + percorso + " non esiste");
            messaggio.Id = Guid.NewGuid().ToString();
            XElement file = new XElement("messaggio",
                new XAttribute("id", messaggio.Id),
                new XAttribute("tipo", messaggio.MessageType),
                new XAttribute("conferma", messaggio.Acknowledgment),
                new XAttribute("correlazione", messaggio.CorrelationId ?? ""),
                new XAttribute("conferme", messaggio.AcknowledgeType),
                new XAttribute("amministrazione", messaggio.AdministrationQueue?.percorso ?? ""));
            if (messaggio.Body != null)
                file.Add(new XElement("corpo", Formatter.Scrivi(messaggio.Body)));

            // Il nome del file comincia con l'istante di invio, sempre crescente,
            // cosi' che l'ordine dei nomi sia quello di invio
            long istante;
            lock (blocco)
                istante = ultimoIstante = Math.Max(DateTime.UtcNow.Ticks, ultimoIstante + 1);
            string nome = Path.Combine(cartella, istante.ToString("D20") + "-" + messaggio.Id);
            file.Save(nome + ".tmp");
            File.Move(nome + ".tmp", nome + ".msg");
            if ((messaggio.AcknowledgeType & AcknowledgeTypes.PositiveArrival) != 0)
                Conferma(messaggio, Acknowledgment.ReachQueue);
        }

        // Invia la conferma alla coda di amministrazione del messaggio: se
        // questa non esiste, la conferma va persa
        private static void Conferma(Message messaggio, Acknowledgment conferma) {
            MessageQueue coda = messaggio.AdministrationQueue;
            if (coda != null && Directory.Exists(coda.cartella))
                coda.Send(new Message() { MessageType = MessageType.Acknowledgment, Acknowledgment = conferma, CorrelationId = messaggio.Id });
        }

        public Message Receive() {
            return Receive(Timeout.InfiniteTimeSpan);
        }

        public Message Receive(TimeSpan timeout) {
            DateTime fine = timeout == Timeout.InfiniteTimeSpan ? DateTime.MaxValue : DateTime.UtcNow + timeout;
            while (true) {
                if (!Directory.Exists(cartella))
                    throw new MessageQueueException("La coda " + percorso + " non esiste");
                foreach (string nome in Directory.GetFiles(cartella, "*.msg").OrderBy(n => n, StringComparer.Ordinal)) {
                    // Lo spostamento riesce a un solo ricevitore: gli altri passano oltre
                    try {
                        File.Move(nome, nome + ".preso");
                    } catch (IOException) {
                        continue;
                    }
                    XElement file = XElement.Load(nome + ".preso");
                    File.Delete(nome + ".preso");
                    Message messaggio = Leggi(file);
                    if ((messaggio.AcknowledgeType & AcknowledgeTypes.PositiveReceive) != 0)
                        Conferma(messaggio, Acknowledgment.Receive);
                    return messaggio;
                }
                if (DateTime.UtcNow >= fine)
                    throw new MessageQueueException("Tempo di attesa scaduto: nessun messaggio nella coda " + percorso);
                Thread.Sleep(50);
            }
        }

        private Message Leggi(XElement file) {
            Message messaggio = new Message();
            messaggio.Id = (string)file.Attribute("id");
            messaggio.MessageType = Enum.Parse<MessageType>((string)file.Attribute("tipo"));
            messaggio.Acknowledgment = Enum.Parse<Acknowledgment>((string)file.Attribute("conferma"));
            messaggio.confermaLetta = MessageReadPropertyFilter.Acknowledgment;
            messaggio.CorrelationId = (string)file.Attribute("correlazione");
            messaggio.AcknowledgeType = Enum.Parse<AcknowledgeTypes>((string)file.Attribute("conferme"));
            string amministrazione = (string)file.Attribute("amministrazione");
            if (amministrazione != "")
                messaggio.AdministrationQueue = new MessageQueue(amministrazione);
            messaggio.corpoXml = (string)file.Element("corpo");
            messaggio.formattatore = Formatter;
            return messaggio;
        }
    }

    public class MessagePropertyFilter {
        /// <summary>
        /// This flag is ignored: Leggi always fills CorrelationId. In System.Messaging, reading a
        /// property left out of the read filter throws InvalidOperationException, as this stub does
        /// only for Acknowledgment.
        /// </summary>
        public bool CorrelationId { get; set; }
        public bool Acknowledgment { get; set; }
    }

    public class MessageQueueException : Exception {
        internal MessageQueueException(string messaggio) : base(messaggio) {
        }
    }
}
