using MessagePack;

namespace lannotix.client.windows.Models;

/// <summary>
/// Estados del reporte de coaching para mostrar avisos visuales en Layer3Card.
/// Razón: debe ser explícito al usuario cuando los datos están desactualizados.
/// </summary>
public enum CoachAdviceState
{
    /// <summary>Aviso oculto</summary>
    Hidden,
    /// <summary>Cargando datos del backend</summary>
    Loading,
    /// <summary>Datos visibles con posible aviso de staleness</summary>
    Visible
}
