/*
 * Holds a success flag, a message and a shared path as settable properties.
 */
namespace MiVeterinaria.Services
{
    public class ResultadoRed
    {
        public bool Exito { get; set; }
        public string Mensaje { get; set; }
        public string RutaCompartida { get; set; }
    }
}
