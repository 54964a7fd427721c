using System;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Test {
    // Avvia i programmi attraverso il loro Main, in questo processo: il Ricevitore
    // resta in ascolto per tutto il tempo, come nella sua finestra
    public class ProgrammiTest {
        private static StringWriter uscita = new StringWriter();
        private static StringWriter errori = new StringWriter();

        static ProgrammiTest() {
            // Code tutte nuove, lontane da quelle di chi usa i programmi
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateTempSubdirectory().FullName);
            // Redirect before the Ricevitore starts, so that its output is captured too.
            Console.SetOut(uscita);
            Console.SetError(errori);
            // (senza passare da Avvia, che attenderebbe la fine di questo costruttore)
            new Thread(() => typeof(Ricevitore.Ricevitore).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
            // Wait until the Ricevitore has created its queue, or the first test could send to a
            // queue that does not exist. After 20 s the constructor goes on anyway.
            Attendi(() => MessageQueue.Exists(@".\Private$\Esempio"));
        }

        private static void Avvia(Type programma) {
            programma.Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        }

        // Quanto scritto finora: Console scrive sotto il blocco del suo scrittore
        private static string Testo(StringWriter scrittore) {
            lock (scrittore == uscita ? Console.Out : Console.Error)
                return scrittore.ToString();
        }

        // Attende al massimo 20 s che la condizione sia vera
        private static bool Attendi(Func<bool> condizione) {
            // 400 waits of 50 ms give 20 s. The condition is checked once more after the loop, so
            // a last-moment success still counts.
            for (int i = 0; i < 400 && !condizione(); i++)
                Thread.Sleep(50);
            return condizione();
        }

        // La riga che il Ricevitore deve stampare per la sequenza che il trasmettitore dice inviata
        private static string SommaAttesa(string testo) {
            // For example, "Inviata la sequenza 1, 2, 3." expects "La somma di 1, 2, 3 e' pari a
            // 6". Without a match the sequence is empty, and int.Parse of "" throws
            // FormatException.
            string sequenza = Regex.Match(testo, @"Inviata la sequenza ([\d, ]+)\.").Groups[1].Value;
            return $"La somma di {sequenza} e' pari a {sequenza.Split(", ").Sum(int.Parse)}" + Environment.NewLine;
        }

        [Fact]
        public void RicevitoreStampaLaSommaDeiNumeriDelTrasmettitore() {
            // The output is shared with the Ricevitore thread and the other tests. Only text after
            // this offset belongs to this test.
            int da = Testo(uscita).Length;
            Avvia(typeof(Trasmettitore.Trasmettitore));

            // Main returns only after the Trasmettitore has printed its sequence. The Ricevitore's
            // line arrives later, hence the wait below.
            string atteso = SommaAttesa(Testo(uscita).Substring(da));
            Assert.True(Attendi(() => Testo(uscita).Substring(da).Contains(atteso)));
        }

        [Fact]
        public void TrasmettitoreRecAckStampaLeDueConfermeDelSuoMessaggio() {
            int da = Testo(uscita).Length;
            Avvia(typeof(TrasmettitoreRecAck.TrasmettitoreRecAck));

            string testo = Testo(uscita).Substring(da);
            string id = Regex.Match(testo, @"Id messaggio: (\S+)").Groups[1].Value;
            Assert.Contains("Messaggio recapitato con successo: " + id + Environment.NewLine, testo);
            Assert.Contains("Messaggio elaborato dal destinatario: " + id + Environment.NewLine, testo);
            string atteso = SommaAttesa(testo);
            Assert.True(Attendi(() => Testo(uscita).Substring(da).Contains(atteso)));
        }

        [Fact]
        public void RicevitoreSommaZeroSenzaNumeriEContinuaARicevere() {
            int da = Testo(uscita).Length;
            MessageQueue coda = new MessageQueue(@".\Private$\Esempio");
            coda.Send(new Message() { Body = new Ricevitore.Ricevitore.Info() });
            coda.Send(new Message() { Body = new Ricevitore.Ricevitore.Info() { Numeri = new int[] { 2, 3 } } });

            // The two lines must appear next to each other and in this order. This shows that the
            // empty message was handled and that reception went on.
            string atteso = "La somma di  e' pari a 0" + Environment.NewLine + "La somma di 2, 3 e' pari a 5" + Environment.NewLine;
            Assert.True(Attendi(() => Testo(uscita).Substring(da).Contains(atteso)));
        }

        [Fact]
        public void TrasmettitoreSegnalaLaCodaCheNonEsiste() {
            int da = Testo(errori).Length;
            // The queue name is static, so it is restored in finally and later tests use Esempio
            // again even if Main throws.
            Trasmettitore.Trasmettitore.nomeCoda = @".\Private$\Inesistente";
            try {
                Avvia(typeof(Trasmettitore.Trasmettitore));
            } finally {
                Trasmettitore.Trasmettitore.nomeCoda = @".\Private$\Esempio";
            }
            Assert.StartsWith("Errore: ", Testo(errori).Substring(da));
        }
    }
}
