/*
 * Validates promotions before handing them to the repository, and exposes the promotional price
 * currently in effect for a product. Crear and Actualizar share the same checks, while listing and
 * Eliminar pass straight through.
 */
using System;
using System.Collections.Generic;
using MiVeterinaria.Core.Interfaces;
using MiVeterinaria.Core.Models;

namespace MiVeterinaria.Services
{
    public class PromocionService
    {
        private readonly IPromocionRepository _repo;
        public PromocionService(IPromocionRepository repo) { _repo = repo; }

        public List<Promocion> Listar(bool soloActivas = false) => _repo.Listar(soloActivas);
        /// <summary>
        /// Returns null when the repository finds no current promotion; otherwise returns only its
        /// PrecioPromo.
        /// </summary>
        public decimal? PrecioVigente(int productoId) { var p = _repo.ObtenerVigentePorProducto(productoId); return p == null ? (decimal?)null : p.PrecioPromo; }
        public int Crear(Promocion x)
        {
            Validar(x);
            return _repo.Crear(x);
        }
        public void Actualizar(Promocion x)
        {
            Validar(x);
            _repo.Actualizar(x);
        }
        public void Eliminar(int id) => _repo.Eliminar(id);

        private static void Validar(Promocion x)
        {
            if (x == null) throw new ArgumentNullException("x");
            if (string.IsNullOrWhiteSpace(x.Nombre)) throw new ArgumentException("El nombre de la promoción es obligatorio.");
            if (x.ProductoId <= 0) throw new ArgumentException("Debe seleccionar un producto.");
            if (x.PrecioPromo < 0) throw new ArgumentException("El precio de promoción no puede ser negativo.");
            // Dates are compared by day only, so a promotion that starts and ends on the same date
            // with different times is valid. If either bound is missing, the range is not checked.
            if (x.Desde.HasValue && x.Hasta.HasValue && x.Desde.Value.Date > x.Hasta.Value.Date)
                throw new ArgumentException("La fecha de inicio no puede ser posterior a la fecha final.");
        }
    }
}
