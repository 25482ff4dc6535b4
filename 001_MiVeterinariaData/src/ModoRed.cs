/*
 * Declares three network modes with the fixed integer values 0, 1 and 2.
 */
namespace MiVeterinaria.Data
{
    public enum ModoRed { Autonoma = 0, Servidor = 1, Caja = 2 }
}
