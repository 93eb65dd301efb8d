using MessagePack;

namespace lannotix.client.windows.Models
{
    /// <summary>
    /// Representa uma entrada de registro de atividade para envio ao backend
    /// </summary>
    [MessagePackObject]
    public class ActivityRecord
    {
        /// <summary>
        /// MessagePack keys are wire positions; renumbering or reusing one breaks reading of
        /// records written with the old layout.
        /// </summary>
        [Key(0)]
        public string? Source { get; set; }

        [Key(1)]
        public string? Subtype { get; set; }

        [Key(2)]
        public long Begin { get; set; }

        [Key(3)]
        public long End { get; set; }

        /// <summary>
        /// Keys 2 and 3 are a pair, and any new field must take an unused key (6 or above).
        /// </summary>
        [Key(4)]
        public double WorkingIntensity { get; set; }

        [Key(5)]
        public int UserTimezone { get; set; }
    }

    /// <summary>
    /// Resposta do backend após enviar registros de atividade
    /// </summary>
    public class ApiResponse
    {
        /// <summary>
        /// Indica se o envio foi bem-sucedido
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Número de registros persistidos no backend
        /// </summary>
        public int RecordsPersisted { get; set; }

        /// <summary>
        /// Mensagem de resposta do servidor
        /// </summary>
        public string? Message { get; set; }
    }
}
