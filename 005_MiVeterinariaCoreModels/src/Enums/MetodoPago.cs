/*
 * Payment methods, each pinned to an explicit numeric value.
 */
namespace MiVeterinaria.Core.Enums
{
    public enum MetodoPago
    {
        Efectivo = 0,
        Tarjeta = 1,
        Transferencia = 2,
        Credito = 3
    }
}
