using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Data;
using MiVeterinaria.Licensing;

namespace MiVeterinaria.Services
{
    /// <summary>Resultado de una sincronización.</summary>
    public class SyncResultado
    {
        public bool Ok { get; set; }
        public int Subidos { get; set; }
        public int Bajados { get; set; }
        public bool SuscripcionVencida { get; set; }   // la sync se rechazó por suscripción vencida
        public string Mensaje { get; set; }
    }

    /// <summary>Estado de la suscripción.</summary>
    public class EstadoSuscripcion
    {
        public bool Ok { get; set; }
        public bool Activa { get; set; }
        public bool Expediente { get; set; }       // trae expediente clínico
        public bool Traspasos { get; set; }        // trae traspasos
        public bool Reportes { get; set; }         // trae reportes
        public bool Catalogo { get; set; }         // trae catálogo compartido
        public DateTime? Vence { get; set; }
        public string Cuenta { get; set; }
        public string Mensaje { get; set; }
    }
}
