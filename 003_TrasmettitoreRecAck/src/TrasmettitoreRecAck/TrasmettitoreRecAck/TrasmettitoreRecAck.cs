/*
 * Sends one recoverable message holding three random numbers to a private queue, then waits on a
 * separate acknowledgment queue for delivery and processing confirmations of that message. Main
 * creates the acknowledgment queue if it is missing and sends the message. It then consumes
 * acknowledgments until two of them carry the sent message's Id as their CorrelationId, or until a
 * 10-second receive times out. Info is the message body, and its ToString formats the numbers for
 * the console.
 */
using System;
using System.Messaging;
using System.Linq;
using System.Text;

namespace TrasmettitoreRecAck
{
    public class TrasmettitoreRecAck
    {

        public static string nomeCoda = ".\\Private$\\Esempio";
        public static string nomeCodaAck = ".\\Private$\\EsempioAck";
        private static void Main(string[] args)
        {
            try
            {
                Console.WriteLine(String.Format("Trasmettitore avviato (coda {0})", nomeCoda));

                // Se la coda degli ACK non esiste, la creo
                if (!MessageQueue.Exists(nomeCodaAck))
                    MessageQueue.Create(nomeCodaAck);

                // The destination queue is not checked or created, so if it is missing, Send
                // throws and the outer catch reports the error.
                MessageQueue myQueue = new MessageQueue(nomeCoda);

                Message messaggio = new Message();

                //Rende persistente il messaggio
                messaggio.Recoverable = true;

                //Indica la coda su cui reperire gli ACK
                messaggio.AdministrationQueue = new MessageQueue(nomeCodaAck);

                //Chiede gli ACK
                messaggio.AcknowledgeType = AcknowledgeTypes.PositiveArrival | AcknowledgeTypes.PositiveReceive | AcknowledgeTypes.NegativeReceive | AcknowledgeTypes.NotAcknowledgeReachQueue;

                Random rndGen = new Random();

                //Compongo il testo del messaggio
                Info info = new Info() { Numeri = new int[] { rndGen.Next(100), rndGen.Next(100), rndGen.Next(100) } };
                messaggio.Body = info;

                //Invio il messaggio
                myQueue.Send(messaggio);

                Console.WriteLine();
                Console.WriteLine("Inviata la sequenza {0}.", info);

                Console.WriteLine();
                // Send assigns the Id, so it is read only after sending; acknowledgments refer
                // back to it through CorrelationId.
                Console.WriteLine(String.Format("Id messaggio: {0}", messaggio.Id));
                Console.WriteLine();

                //Stampo gli ACK ricevuti
                MessageQueue ackQueue = new MessageQueue(nomeCodaAck);
                // These filter flags make received messages carry the two properties the loop
                // below compares.
                ackQueue.MessageReadPropertyFilter.CorrelationId = true;
                ackQueue.MessageReadPropertyFilter.Acknowledgment = true;

                try
                {

                    //Leggo, sulla coda degli ACK, gli ACK per i 2 DESTINATARI che il messaggio dovrebbe avere
                    int count = 2;

                    // One ReachQueue and one Receive acknowledgment for this message bring count
                    // from 2 to 0. Negative acknowledgment types match no case and are not
                    // counted, and acknowledgments for other messages are printed but not counted.
                    while (count > 0)
                    {
                        // If nothing arrives within 10 seconds, Receive throws
                        // MessageQueueException, which ends the wait through the inner catch.
                        Message ack = ackQueue.Receive(new System.TimeSpan(0, 0, 0, 10));

                        // Messages that are not acknowledgments are still removed from the queue
                        // and then ignored.
                        if (ack.MessageType == MessageType.Acknowledgment)
                        {
                            switch (ack.Acknowledgment)
                            {
                                case Acknowledgment.ReachQueue:
                                    Console.WriteLine("Messaggio recapitato con successo: {0}", ack.CorrelationId);

                                    // conto solo quelli del mio messaggio
                                    if (ack.CorrelationId == messaggio.Id) count--;

                                    break;

                                case Acknowledgment.Receive:
                                    Console.WriteLine("Messaggio elaborato dal destinatario: {0}", ack.CorrelationId);

                                    // conto solo quelli del mio messaggio
                                    if (ack.CorrelationId == messaggio.Id) count--;

                                    break;
                            }
                        }
                    }
                    Console.WriteLine();
                }
                catch (MessageQueueException e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            catch (Exception e)
            {
                // This catches failures outside the acknowledgment loop, such as creating the
                // queue or sending.
                Console.Error.WriteLine("Errore: {0}", e.Message);
            }
        }

        /// <summary>
        /// The queue's formatter serializes an instance as the message body through its public
        /// Numeri property.
        /// </summary>
        public class Info
        {
            private int[] _numeri;
            public int[] Numeri
            {
                get { return _numeri; }
                set { _numeri = value; }
            }

            public override string ToString()
            {
                // A null or empty array yields an empty string, which also protects the Numeri[0]
                // access below.
                if (Numeri == null || Numeri.Count() == 0) return String.Empty;

                StringBuilder sb = new StringBuilder();

                int idx = 1;
                // The first number is written without a separator and each later one with ", ", so
                // {3, 41, 7} becomes "3, 41, 7".
                sb.Append(Numeri[0]);
                while (idx < Numeri.Count())
                {
                    sb.Append(", " + Numeri[idx++]);
                }

                return sb.ToString();
            }
        }
    }
}
