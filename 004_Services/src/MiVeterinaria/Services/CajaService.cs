using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Dtos;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class CajaService
    {
        private readonly ICajaRepository _repo;
        public CajaService(ICajaRepository repo) { _repo = repo; }

        /// <summary>Null when the user has no open register.</summary>
        public CajaSesion ObtenerAbiertaDeUsuario(int usuarioId) => _repo.ObtenerAbiertaPorUsuario(usuarioId);

        public List<CajaSesion> ListarAbiertas() => _repo.ListarAbiertas();

        /// <summary>
        /// Zero is a valid opening amount. The repository refuses a second open register for the
        /// same user.
        /// </summary>
        public CajaSesion AbrirCaja(int usuarioId, decimal monto)
        {
            if (monto < 0) throw new ArgumentException("El monto inicial no puede ser negativo.");
            return _repo.ObtenerPorId(_repo.AbrirCaja(usuarioId, monto));
        }

        public void RegistrarEntrada(int cajaId, decimal monto, string motivo, int usuarioId)
            => RegistrarMovimiento(cajaId, "entrada", monto, motivo, usuarioId);

        public void RegistrarSalida(int cajaId, decimal monto, string motivo, int usuarioId)
            => RegistrarMovimiento(cajaId, "salida", monto, motivo, usuarioId);

        public List<MovimientoCaja> ListarMovimientos(int cajaId) => _repo.ListarMovimientos(cajaId);

        public ResumenCorte CalcularResumen(int cajaSesionId) => _repo.CalcularResumen(cajaSesionId);

        /// <summary>
        /// Diferencia = efectivoReal - EfectivoEsperado, so a shortage is negative. Only the owner
        /// of an open register can close it (checked by the repository).
        /// </summary>
        public CorteCaja CerrarCaja(int cajaSesionId, decimal efectivoReal, int usuarioId)
        {
            if (efectivoReal < 0) throw new ArgumentException("El efectivo contado no puede ser negativo.");
            return _repo.CerrarCaja(cajaSesionId, efectivoReal, usuarioId);
        }

        /// <summary>Cuts from the start of desde's day to the end of hasta's day.</summary>
        public List<CorteCaja> ListarCortes(DateTime desde, DateTime hasta)
            => _repo.ListarCortes(desde.Date, hasta.Date.AddDays(1).AddTicks(-1));

        private void RegistrarMovimiento(int cajaId, string tipo, decimal monto, string motivo, int usuarioId)
        {
            if (monto <= 0) throw new ArgumentException("El monto debe ser mayor a cero.");
            if (string.IsNullOrWhiteSpace(motivo)) throw new ArgumentException("El motivo es obligatorio.");
            _repo.RegistrarMovimiento(new MovimientoCaja
            {
                CajaSesionId = cajaId, Tipo = tipo, Monto = monto, Motivo = motivo.Trim(),
                UsuarioId = usuarioId, Fecha = DateTime.Now
            });
        }
    }
}
