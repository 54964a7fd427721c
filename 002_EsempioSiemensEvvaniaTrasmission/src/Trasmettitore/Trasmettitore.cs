/*
 * Sends one message to a local private message queue, whose body is an Info holding two random
 * integers, then prints the numbers that were sent; any exception is written to standard error.
 */
using System;
using System.Messaging;
using System.Linq;
using System.Text;

namespace Trasmettitore
{
    public class Trasmettitore
    {
        public static string nomeCoda = @".\Private$\Esempio";

        /// <summary>
        /// Struttura contenente i dati (classe resa pubblica).
        /// </summary>
        public class Info
        {
            private int[] numeri;

            public int[] Numeri
            {
                get { return numeri; }
                set { numeri = value; }
            }

            /// <summary>
            /// Joins the numbers with ", ", so {7, 42} gives "7, 42"; a null or empty array gives
            /// an empty string.
            /// </summary>
            public override string ToString()
            {
                if (Numeri == null || Numeri.Count() == 0)
                    return String.Empty;

                StringBuilder sb = new StringBuilder();
                int i = 1;
                sb.Append(Numeri[0]);

                while (i < Numeri.Count())
                {
                    sb.Append(", " + Numeri[i++]);
                }
                return sb.ToString();
            }
        }

        private static void Main(string[] args)
        {
            try
            {
                Console.WriteLine($"Trasmettitore avviato (coda {nomeCoda})");
                MessageQueue coda = new MessageQueue(nomeCoda);
                Message messaggio = new Message();

                Random rnd = new Random();
                // Next(100) returns a value from 0 to 99, so both numbers fall in that range.
                Info info = new Info() { Numeri = new int[] { rnd.Next(100), rnd.Next(100) } };
                messaggio.Body = info;

                // send the message
                coda.Send(messaggio);

                // The format call uses the Info ToString override to print the joined numbers.
                Console.WriteLine("Inviata la sequenza {0}.", info);
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, so the stack trace is lost.
                Console.Error.WriteLine("Errore: {0}", ex.Message);
            }
        }
    }
}
