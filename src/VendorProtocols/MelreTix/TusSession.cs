using System;
using System.Collections.Generic;
using System.Threading;

namespace ZentaVan.Library.VendorProtocols.MelreTix
{
    /// <summary>
    /// Opzioni per la gestione TUS in TUSm_...SendCommandCJ1939 (timeout e binding della sorgente).
    /// </summary>
    internal sealed class TusOptions
    {
        /// <summary>
        /// Timeout massimo tra un chunk e il successivo. Se scade e non è completo → TIMEOUT (-4003).
        /// </summary>
        public TimeSpan ReceiveTimeout { get; init; } = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Timeout “globale” della transazione (avvio→fine).
        /// </summary>
        public TimeSpan OverallTimeout { get; init; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Se true, quando la sessione TUS è partita con SA specifico,
        /// accetta istruzioni TUS solo da quella SA (consigliato).
        /// </summary>
        public bool StrictSourceBinding { get; init; } = true;
    }

    /// <summary>Esito di una sessione TUS.</summary>
    internal enum TusCompletion
    {
        Completed,
        Failed,
        Aborted,
        Timeout
    }

    /// <summary>
    /// Sessione TUS per una singola risposta multi chunk (SEQSTART/POS/END/RESULT/REASON).
    /// Vive in StandardCommandManager e viene aggiornata nell’handler dedicato.
    /// </summary>
    internal sealed class TusSession
    {
        public Guid CorrelationId { get; } = Guid.NewGuid();

        public byte CommandCode { get; init; }
        public byte? SourceSA { get; init; }      // opzionale: quando la SA del device è nota
        public byte? DestinationDA { get; init; } // la SA del manager
        /// <summary>
        /// Stays null unless the creator sets it; 0x008400 is only the expected value.
        /// </summary>
        public uint? PGN { get; init; }           // 0x008400
        public byte? PF { get; init; }            // 0x84

        /// <summary>Accumulatore byte dell’esito TUS in ordine dei chunk.</summary>
        public List<byte> Accumulator { get; } = new List<byte>(4096);

        /// <summary>Prossimo indice atteso per SEQPOS.</summary>
        public int NextExpectedIndex { get; set; } = 1;

        /// <summary>Numero di chunk totali, se noto al RESULT (SEQEND a volte lo riporta).</summary>
        public int? ExpectedChunks { get; init; }

        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        /// <summary>
        /// Must be refreshed on each chunk, otherwise the per-chunk ReceiveTimeout is measured from
        /// session start.
        /// </summary>
        public DateTime LastActivityUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Copied from TusOptions by the creator; defaults match those of TusOptions.
        /// </summary>
        public TimeSpan ReceiveTimeout { get; init; } = TimeSpan.FromSeconds(3);
        public TimeSpan OverallTimeout { get; init; } = TimeSpan.FromSeconds(30);

        public int ReceivedChunks { get; set; }
        public int BytesReceived { get; set; }

        /// <summary>Segnale di completamento (Completed/Failed/Aborted/Timeout).</summary>
        public ManualResetEventSlim MreCompleted { get; } = new ManualResetEventSlim(false);

        /// <summary>Motivo finale.</summary>
        public TusCompletion CompletionReason { get; set; }

        /// <summary>Codice di REASON inviato dal device (solo Failed).</summary>
        public byte? ReasonCode { get; set; }

        /// <summary>True quando la transazione è stata conclusa (Completed/Failed/Aborted/Timeout).</summary>
        public bool Closed { get; set; }

        /// <summary>Lucchetto di stato per evitare race su Accumulator/Next/Closed.</summary>
        public object Sync { get; } = new object();
    }
}
