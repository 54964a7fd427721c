// Sostituto del messaggio di System.Messaging (vedi MessageQueue.cs): il corpo
// ricevuto e' letto con il formattatore della coda che lo ha ricevuto.

namespace System.Messaging {
    public class Message {
        private object corpo;
        internal string corpoXml;
        internal XmlMessageFormatter formattatore;

        public object Body {
            get {
                if (corpo == null && corpoXml != null)
                    corpo = formattatore.Leggi(corpoXml);
                return corpo;
            }
            set { corpo = value; }
        }

        public bool Recoverable { get; set; }
        public MessageQueue AdministrationQueue { get; set; }
        public AcknowledgeTypes AcknowledgeType { get; set; }
        public string Id { get; internal set; }
        public string CorrelationId { get; set; }
        public MessageType MessageType { get; internal set; }
        private Acknowledgment conferma;
        internal bool confermaLetta = true;

        // Come in MSMQ, la conferma di un messaggio ricevuto si legge solo se la
        // coda la chiede nel MessageReadPropertyFilter
        public Acknowledgment Acknowledgment {
            get { return confermaLetta ? conferma : throw new InvalidOperationException("Acknowledgment non letta: manca nel MessageReadPropertyFilter"); }
            internal set { conferma = value; }
        }
    }

    [Flags]
    public enum AcknowledgeTypes {
        PositiveArrival = 1,
        PositiveReceive = 2,
        NegativeReceive = 4,
        NotAcknowledgeReachQueue = 8
    }

    public enum MessageType {
        Normal,
        Acknowledgment
    }

    public enum Acknowledgment {
        None,
        ReachQueue,
        Receive
    }
}
