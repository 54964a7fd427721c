using System;
using System.Linq;
using System.Text;
using System.Messaging;


namespace Ricevitore {
    // Questo applicativo utilizza le code private (quindi il path deve contenere
    // l'identificativo della macchina
    public class Ricevitore {
        /// <summary>
        /// The leading dot means the local machine, so the queue is checked and created on this
        /// computer.
        /// </summary>
        private static string nomeCoda = @".\Private$\Esempio";

        // Classe contenente le informazioni da ricevere
        // (deve coincidere con quella del Trasmettitore)
        public class Info {
            private int[] numeri;

            /// <summary>
            /// XmlMessageFormatter fills only public read/write members, so Numeri needs both
            /// accessors to be received.
            /// </summary>
            public int[] Numeri {
                get { return numeri; }
                set { numeri = value; }
            }
            
            public override string ToString() {
                // Se non c'e' alcun valore da stampare, non stampo nulla
                if (Numeri == null || Numeri.Count() == 0)
                    return string.Empty;
                StringBuilder s = new StringBuilder();
                int i = 1;
                // The first value goes in without a separator and each later one with ", " before
                // it: {1, 2, 3} gives "1, 2, 3".
                s.Append(Numeri[0]);
                for (; i < Numeri.Count(); ++i)
                    s.Append(", " + Numeri[i]);
                return s.ToString();
            }
        }

        private static void Main(string[] args) {
            Console.WriteLine("Ricevitore avviato (coda {0})", nomeCoda);
            
            MessageQueue queue;
            Message msg;
            
            // Se la coda locale non esiste, la creo
            if (!MessageQueue.Exists(nomeCoda))
                MessageQueue.Create(nomeCoda);
            
            // Inizializzo la coda con il suo nome
            queue = new MessageQueue(nomeCoda);

            // Imposto il particolare tipo di formato da utilizzare, in
            // questo caso uno XML: il costruttore richiede un vettore di
            // oggetti Type con i tipi di messaggi che potrebbero essere
            // utilizzati
            queue.Formatter = new XmlMessageFormatter(new Type[1]{ typeof(Info) });

            // The try wraps the whole loop, so a single MessageQueueException stops reception and
            // ends the program.
            try {
                // Leggo i messaggi nella coda indefinitamente
                while (true) {
                    // Prendi il prossimo messaggio dalla coda
                    msg = queue.Receive();
                    // Invoco la procedura che elabora il messaggio ricevuto
                    Info inf = (Info)msg.Body; // Recupero il contenuto utile del messaggio
                    Elabora(inf);
                }
            } catch (MessageQueueException e) {
                Console.Error.WriteLine("Errore: {0}", e.Message);
            }
        }
        
        private static void Elabora(Info inf) {
            // Addition is unchecked by default, so a total past int.MaxValue wraps instead of
            // throwing.
            int somma = 0;
            
            // A message with no numbers gives a sum of 0 and prints an empty list.
            if (inf.Numeri != null)
                foreach (int numero in inf.Numeri)
                    somma += numero;
            
            Console.WriteLine("La somma di {0} e' pari a {1}", inf, somma);
        }
    }
}
